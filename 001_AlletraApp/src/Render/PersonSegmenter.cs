using System.IO;
using Microsoft.Graphics.Canvas;
using Microsoft.ML.OnnxRuntime;
using Windows.Foundation;
using Rect = Windows.Foundation.Rect;
using Windows.Graphics.DirectX;
using Alletra.Core;

namespace Alletra.App.Render;

/// <summary>
/// Background removal: a selfie segmentation model run through ONNX Runtime on a
/// downscaled copy of the frame, giving a low-resolution alpha matte of the person for
/// the compositor to scale up.
/// </summary>
internal sealed class PersonSegmenter : IDisposable
{
    private const int W = 256, H = 144;   // the model's input size

    private readonly InferenceSession session;
    private readonly string input, output;
    private readonly bool channelsFirst;
    private readonly CanvasDevice device;
    private readonly CanvasRenderTarget small;
    private CanvasBitmap? matte;
    private readonly float[] tensor = new float[W * H * 3];

    private PersonSegmenter(InferenceSession session, CanvasDevice device)
    {
        this.session = session;
        this.device = device;
        input = session.InputMetadata.Keys.First();
        output = session.OutputMetadata.Keys.First();
        // Exports differ in layout: three channels in the second place means NCHW, otherwise NHWC.
        var shape = session.InputMetadata[input].Dimensions;
        // A shape of [1, 3, 144, 256] reads as NCHW and [1, 144, 256, 3] as NHWC; anything not
        // four-dimensional is assumed NCHW.
        channelsFirst = shape.Length != 4 || shape[1] == 3;
        small = new CanvasRenderTarget(device, W, H, 96);
    }

    /// <summary>Null when the model isn't installed, can't load, or won't run — never fatal.</summary>
    public static PersonSegmenter? TryCreate(CanvasDevice device)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Models", "selfie_segmentation.onnx");
            var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, IntraOpNumThreads = 2 };
            return new PersonSegmenter(new InferenceSession(path, options), device);
        }
        catch (Exception error)
        {
            CrashLog.Write("person segmentation", error);
            return null;
        }
    }

    /// <summary>The person's alpha for this frame at the model's size, 1 where they are.</summary>
    public CanvasBitmap Matte(CanvasBitmap frame)
    {
        using (var target = small.CreateDrawingSession())
            target.DrawImage(frame, new Rect(0, 0, W, H), frame.Bounds, 1, CanvasImageInterpolation.Linear);
        var pixels = small.GetPixelBytes();

        // The target's pixels are BGRA; the model takes RGB from 0 to 1.
        for (int i = 0; i < W * H; i++)
        {
            float b = pixels[i * 4] * (1 / 255f), g = pixels[i * 4 + 1] * (1 / 255f), r = pixels[i * 4 + 2] * (1 / 255f);
            // NCHW lays out three whole planes, R then G then B, each W×H = 36,864 floats; NHWC
            // interleaves them per pixel.
            if (channelsFirst) { tensor[i] = r; tensor[W * H + i] = g; tensor[W * H * 2 + i] = b; }
            else { tensor[i * 3] = r; tensor[i * 3 + 1] = g; tensor[i * 3 + 2] = b; }
        }

        int[] shape = channelsFirst ? new[] { 1, 3, H, W } : new[] { 1, H, W, 3 };
        using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(input, new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(tensor, shape)) });
        // The output is read as W×H alpha values in row order; model values outside 0 to 1 are
        // clamped below.
        float[] alpha = results.First(r => r.Name == output).AsEnumerable<float>().ToArray();

        // The matte carries alpha only; its colour stays zero.
        var alphaBytes = new byte[W * H * 4];
        for (int i = 0; i < W * H; i++)
        {
            byte a = (byte)Math.Round(Math.Clamp(alpha[i], 0f, 1f) * 255);
            alphaBytes[i * 4 + 3] = a;
        }
        // The matte bitmap is made once and refilled for later frames, so every call returns the
        // same object, overwritten by the next call.
        if (matte is null)
            matte = CanvasBitmap.CreateFromBytes(device, alphaBytes, W, H, DirectXPixelFormat.B8G8R8A8UIntNormalized);
        else
            matte.SetPixelBytes(alphaBytes);
        return matte;
    }

    public void Dispose()
    {
        matte?.Dispose();
        small.Dispose();
        session.Dispose();
    }
}
