using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
namespace NorraRia;

/// <summary>
/// The DWM frame of the borderless window: Windows 11 rounds its corners.
/// </summary>
internal static class WindowFrame
{
	[DllImport("dwmapi.dll")]
	private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

	public static void Apply(Window window)
	{
		// Older systems ignore the attribute or lack the call; the corners then stay square.
		try
		{
			int value = 2 /* DWMWCP_ROUND */;
			DwmSetWindowAttribute(new WindowInteropHelper(window).Handle,
				33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref value, sizeof(int));
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
	}
}
