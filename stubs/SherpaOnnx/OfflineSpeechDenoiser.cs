// Stand-in for sherpa-onnx's offline speech denoiser (org.k2fsa.sherpa.onnx), a neural model
// runner no served package replaces. It loads no model and gives back the samples it is given.
namespace SherpaOnnx;

public class OfflineSpeechDenoiserDpdfNetModelConfig
{
    public string Model { get; set; } = "";
}

public class OfflineSpeechDenoiserModelConfig
{
    public OfflineSpeechDenoiserDpdfNetModelConfig Dpdfnet { get; } = new();
    public string Provider { get; set; } = "cpu";
    public int NumThreads { get; set; } = 1;
    public int Debug { get; set; }
}

public class OfflineSpeechDenoiserConfig
{
    public OfflineSpeechDenoiserModelConfig Model { get; } = new();
}

public sealed class DenoisedAudio : IDisposable
{
    internal DenoisedAudio(float[] samples) => Samples = samples;

    public float[] Samples { get; }

    public void Dispose() { }
}

public sealed class OfflineSpeechDenoiser : IDisposable
{
    public OfflineSpeechDenoiser(OfflineSpeechDenoiserConfig config)
    {
        // Fails as the real loader does when the model file is not there.
        if (!File.Exists(config.Model.Dpdfnet.Model))
            throw new FileNotFoundException("model file not found: " + config.Model.Dpdfnet.Model, config.Model.Dpdfnet.Model);
    }

    /// <summary>The rate of the DPDFNet models, 48 kHz.</summary>
    public int SampleRate => 48000;

    public DenoisedAudio Run(float[] samples, int sampleRate) => new((float[])samples.Clone());

    public void Dispose() { }
}
