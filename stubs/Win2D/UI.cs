// Stand-in for Win2D's Microsoft.Graphics.Canvas.UI.Xaml and .UI.Composition namespaces (XAML controls that host
// Win2D drawing, and composition interop): Win2D is not served by NuGet here. The controls are plain WinUI
// controls that keep their settings and never raise Draw.
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
	public sealed partial class CanvasControl : Microsoft.UI.Xaml.Controls.UserControl, ICanvasResourceCreator
	{
		public CanvasDevice Device => CanvasDevice.GetSharedDevice();
		public Color ClearColor { get; set; }
		public bool UseSharedDevice { get; set; }

		/// <summary>Never raised: nothing draws here.</summary>
		public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw { add { } remove { } }

		public void Invalidate() { }

		public void RemoveFromVisualTree() { }
	}

	public sealed class CanvasDrawEventArgs(CanvasDrawingSession drawingSession)
	{
		public CanvasDrawingSession DrawingSession { get; } = drawingSession;
	}

	public sealed partial class CanvasSwapChainPanel : Microsoft.UI.Xaml.Controls.Grid
	{
		public CanvasSwapChain? SwapChain { get; set; }
	}
}

namespace Microsoft.Graphics.Canvas.UI.Composition
{
	/// <summary>Win2D's composition interop; the App only names the namespace.</summary>
	public static class CanvasComposition { }
}
