/*
 * Runs the AlletraDenoise tool as a child process on raw float files and checks its exit code, the
 * progress lines on standard output and the message on standard error. Each test gets its own
 * temporary folder, which Dispose deletes.
 */
using System.Diagnostics;

namespace Alletra.Denoise.Tests;

public class DenoiseTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("denoise").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    static (int code, string output, string error) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AlletraDenoise.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        // Standard error is read in the background while standard output is read to the end, so
        // neither pipe fills up and blocks the tool.
        var error = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, error.Result);
    }

    [Fact]
    public void Denoises_a_file_longer_than_one_chunk()
    {
        string model = Path.Combine(dir, "model.onnx"), input = Path.Combine(dir, "in.f32"), output = Path.Combine(dir, "out.f32");
        File.WriteAllBytes(model, [0]);
        // 31 s at 48 kHz: one 30 s chunk and a short second one.
        var samples = new float[48000 * 31];
        for (int i = 0; i < samples.Length; i++) samples[i] = 0.3f * MathF.Sin(i * 0.05f);
        // The samples are written as raw floats in the machine's byte order, with no header.
        File.WriteAllBytes(input, samples.SelectMany(BitConverter.GetBytes).ToArray());

        var (code, text, _) = Run(model, input, output);

        Assert.Equal(0, code);
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // 0.968 is 30 ÷ 31, reported after the first 30 s chunk. The short second chunk brings
        // progress to 1.000, and "done" follows.
        Assert.Equal(["progress 0.968", "progress 1.000", "done"], lines);
        // The output is expected to hold the same number of floats as the input.
        Assert.Equal(new FileInfo(input).Length, new FileInfo(output).Length);
        // No .partial file may be left next to the finished output.
        Assert.False(File.Exists(output + ".partial"));
    }

    [Fact]
    public void Wrong_argument_count_is_usage()
    {
        // Two arguments instead of three is a usage error, and the tool exits with 2.
        Assert.Equal(2, Run("model.onnx", "in.f32").code);
    }

    [Fact]
    public void Missing_input_fails_with_a_message()
    {
        string model = Path.Combine(dir, "model.onnx");
        File.WriteAllBytes(model, [0]);

        var (code, _, error) = Run(model, Path.Combine(dir, "none.f32"), Path.Combine(dir, "out.f32"));

        Assert.Equal(1, code);
        // The error text is expected to name the missing input file.
        Assert.Contains("none.f32", error);
    }
}
