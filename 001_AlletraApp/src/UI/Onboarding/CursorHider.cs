using System.Runtime.InteropServices;
namespace Alletra.App.UI.Onboarding;
/// <summary>Hides and shows the mouse pointer; never hides it in UI tests.</summary>
internal static class CursorHider {

	private static bool hidden;

	public static void Hide() {
		// ShowCursor keeps a display counter, so the flag makes sure each hide is matched by
		// exactly one show and repeated calls don't stack.
		if (hidden || UiTest.Active) return;
		hidden = true;
		ShowCursor(false);
	}

	public static void Show() {
		if (!hidden) return;
		hidden = false;
		ShowCursor(true);
	}

	[DllImport("user32.dll")] private static extern int ShowCursor(bool show);

	public static bool Hidden => hidden;
}
