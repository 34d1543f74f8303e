using System.IO;
using System.Linq;

namespace Alletra.App.Transcription;

/// <summary>
/// A Whisper speech-recognition model the user can add from inside Alletra: a precise
/// one and a quicker, smaller one.
/// </summary>
internal sealed record SpeechModel(string Id, string Title, string Detail, string File, string Url, long Bytes, bool Precise)
{
    private static string Hf(string file) => "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/" + file;

    /// <summary>
    /// Bytes is the expected file size. IsInstalled and the download both accept 90% of it as a
    /// floor, with integer division, e.g. 190_085_487 * 9 / 10 = 171_076_938 bytes for the small
    /// model.
    /// </summary>
    public static readonly IReadOnlyList<SpeechModel> Catalog =
    [
        new("whisper-turbo", "Precise", "Whisper turbo · 90+ languages, the most accurate words and timing", "ggml-large-v3-turbo-q5_0.bin", Hf("ggml-large-v3-turbo-q5_0.bin"), 574_041_195, true),
        new("whisper-small", "Standard", "Whisper small · quick on any PC, good for clear speech", "ggml-small-q5_1.bin", Hf("ggml-small-q5_1.bin"), 190_085_487, false),
    ];

    /// <summary>
    /// First throws when no entry matches, so the catalog must keep one precise and one non-precise
    /// model.
    /// </summary>
    public static SpeechModel For(bool precise) => Catalog.First(m => m.Precise == precise);

    /// <summary>Where users keep models: their own Alletra folder. The ALLETRA_MODELS
    /// variable wins, for keeping them elsewhere.</summary>
    public static string Folder => Environment.GetEnvironmentVariable("ALLETRA_MODELS")
        is { Length: > 0 } env ? env
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "Models");

    /// <summary>
    /// Folder reads the variable on every access, so changing ALLETRA_MODELS moves this path too.
    /// </summary>
    public string FilePath => Path.Combine(Folder, File);

    /// <summary>Installed when the file is there and near full size (a cut-off
    /// download leaves a smaller one, which must not pass for a model).</summary>
    public bool IsInstalled => System.IO.File.Exists(FilePath) && new FileInfo(FilePath).Length >= Bytes * 9 / 10;
}
