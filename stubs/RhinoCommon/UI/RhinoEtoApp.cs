// Stand-in for Rhino's RhinoCommon SDK: the host's windows and drawing helpers. The stand-in host
// has no window (no Eto platform runs here) and no SVG renderer.
namespace Rhino.UI;

public static partial class RhinoEtoApp
{
	/// <summary>The host's main window; the stand-in host has none.</summary>
	public static Eto.Forms.Window MainWindow => null;

	public static Eto.Forms.Window MainWindowForDocument(RhinoDoc doc) => null;
}

public static partial class DrawingUtilities
{
	/// <summary>Renders SVG text; null because the stand-in has no SVG renderer.</summary>
	public static System.Drawing.Bitmap BitmapFromSvg(string svg, int width, int height, bool adjustForDarkMode) => null;

	/// <summary>Renders SVG text to RGBA bytes; null because the stand-in has no SVG renderer.</summary>
	public static byte[] PixelsFromSvg(string svg, int width, int height, bool adjustForDarkMode, System.Drawing.Color backgroundColor) => null;
}
