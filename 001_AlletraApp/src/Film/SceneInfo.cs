using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.App.Film;

/// <summary>
/// One scene, its span in seconds, the transition into it, its light (<see cref="Bg"/>, "none" to
/// miss a turn), its stage <see cref="Stage"/> and its <see cref="Signature"/> (both empty by
/// default), and its <see cref="Showpiece"/> ("" for none): a built canvas the page runs THROUGH
/// as the focus.
/// </summary>
internal sealed record SceneInfo(
    string Id,
    double Start,
    double Dur,
    string Transition,
    string Bg = "none",
    string Stage = "",
    string Signature = "",
    bool Board = false,
    string Showpiece = "");
