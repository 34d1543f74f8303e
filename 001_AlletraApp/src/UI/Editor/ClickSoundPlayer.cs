using NAudio.CoreAudioApi;
using NAudio.Wave;
using Alletra.Core;

// Click sound preview for the editor.
namespace Alletra.App.UI.Editor;

/// <summary>Plays a click sound once.</summary>
internal static class ClickSoundPlayer
{
    public static void Play(ClickSound sound, double volume)
    {
        if (sound == ClickSound.None) return;
        byte[] pcm = Synthesize(sound);
        // Playback runs off the caller's thread because it blocks for the sleep below.
        Task.Run(() =>
        {
            try
            {
                using RawSourceWaveStream stream = new RawSourceWaveStream(new MemoryStream(pcm), new WaveFormat(48_000, 16, 1));
                using WasapiOut output = new WasapiOut(AudioClientShareMode.Shared, 40);
                output.Init(stream);
                // Volume is clamped to 0–1 before it reaches the device.
                output.Volume = (float)Math.Clamp(volume, 0, 1);
                output.Play();
                // The stream and output are disposed when this block ends, so the sleep keeps them
                // alive long enough for the short click to play.
                Thread.Sleep(250);
            }
            catch (Exception)
            {
            }
        });
    }

    public static byte[] Synthesize(ClickSound sound)
    {
        float[] wave = ClickSounds.Synthesize(sound);
        byte[] pcm = new byte[wave.Length * 2];
        for (int i = 0; i < wave.Length; i++)
        {
            // Samples are clamped to −1..1 and scaled to 16-bit, e.g. 0.5 becomes 16384 after
            // rounding.
            short s = (short)Math.Round(Math.Clamp(wave[i], -1f, 1f) * 32767f);
            // Low byte first: 16-bit little-endian PCM, matching the 48 kHz mono format used for
            // playback.
            pcm[i * 2] = (byte)s;
            pcm[i * 2 + 1] = (byte)(s >> 8);
        }
        return pcm;
    }
}
