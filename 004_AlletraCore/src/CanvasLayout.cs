/*
 * Fits the recorded area inside an output canvas of the chosen aspect with padding. Frame is
 * stored with both axes normalised to 0..1 (x is divided by Aspect). CanvasPoint maps area pixels
 * into that frame, and PixelSize derives even pixel dimensions.
 */
namespace Alletra.Core;

public sealed class CanvasLayout
{
	public double Aspect { get; }
	public Rect Frame { get; }
	public Size AreaSize { get; }

	public CanvasLayout(StyleConfig style, Size areaSize)
	{
		AreaSize = areaSize;
		Aspect = OutputAspectInfo.Ratio(style.Aspect, areaSize);
		var inner = new Size(Aspect, 1);
		// Padding is a fraction of the canvas's shorter side.
		double pad = style.PaddingRatio * Math.Min(inner.Width, inner.Height);
		var available = new Size(inner.Width - 2 * pad, inner.Height - 2 * pad);
		double imgAspect = areaSize.Width / Math.Max(areaSize.Height, 1);
		// The image is fitted by width first, then refitted by height if it comes out too tall.
		var s = new Size(available.Width, available.Width / imgAspect);
		if (s.Height > available.Height) s = new Size(available.Height * imgAspect, available.Height);
		var origin = new Point((inner.Width - s.Width) / 2, (inner.Height - s.Height) / 2);
		Frame = new Rect(origin.X / Aspect, origin.Y, s.Width / Aspect, s.Height);
	}

	public Point CanvasPoint(Point p) => new(Frame.MinX + p.X / AreaSize.Width * Frame.Width, Frame.MinY + p.Y / AreaSize.Height * Frame.Height);

	public (int W, int H) PixelSize(int tier)
	{
		// Rounds, then forces an even number of at least 2: 1079.6 gives 1080, and 1081 gives
		// 1082.
		static int E(double v) => Math.Max(2, (int)Math.Round(v) + 1) / 2 * 2;
		// Tier sets the shorter side of the output.
		return Aspect < 1 ? (E(tier), E(tier / Aspect)) : (E(tier * Aspect), E(tier));
	}
}
