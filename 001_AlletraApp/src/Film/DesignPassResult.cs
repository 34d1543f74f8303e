namespace Alletra.App.Film;

/// <summary>
/// What a design pass returns to the UI.
/// </summary>
public sealed record DesignPassResult(string BoardList, int Boards, double Seconds);
