/*
 * Gives each AudioKind a display title, a short label and a symbol name; Music and Voice get their
 * own values, and every other kind falls to the sound-effect choices.
 */
namespace Alletra.Core;

public static class AudioKindInfo
{
    public static string Title(this AudioKind k) => k switch
    {
        AudioKind.Music => "Music",
        AudioKind.Voice => "Voiceover",
        _ => "Sound effect",
    };
    public static string Short(this AudioKind k) => k == AudioKind.Effect ? "Effect" : k.Title();
    public static string Symbol(this AudioKind k) => k switch
    {
        AudioKind.Music => "music.note",
        AudioKind.Voice => "mic.fill",
        _ => "speaker.wave.2.fill",
    };
}
