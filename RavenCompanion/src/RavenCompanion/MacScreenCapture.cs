/*
 * Captures a screen region on macOS for a screenshot request. The bounds string from Raven is
 * parsed as four comma-separated invariant-culture numbers (x, y, width and height) and checked
 * before the native capture function is called. That function returns a CoreFoundation data
 * object. Its bytes are copied into a managed array, and the object is released in the finally
 * block once a capture has succeeded.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using CybeBex;

namespace RavenCompanion;

static class MacScreenCapture
{
	const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
	[DllImport("libraven_microphone.dylib", EntryPoint = "raven_screen_capture")]
	static extern nint CaptureNative(double x, double y, double width, double height, out int status);
	[DllImport(CoreFoundation)] static extern nint CFDataGetLength(nint data);
	[DllImport(CoreFoundation)] static extern nint CFDataGetBytePtr(nint data);
	[DllImport(CoreFoundation)] static extern void CFRelease(nint value);

	internal static byte[] Capture(string bounds)
	{
		string[] parts = bounds.Split(',');
		double[] values = new double[4];
		if (parts.Length != 4) throw new InvalidDataException("Invalid screenshot bounds.");
		for (int index = 0; index < parts.Length; index++)
			if (!double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out values[index]) || !double.IsFinite(values[index]) || Math.Abs(values[index]) > 32768) throw new InvalidDataException("Invalid screenshot bounds.");
		// Width and height must each be at least 1 and their product at most 16,777,216 pixels.
		// For example, 4096 by 4096 fits exactly.
		if (values[2] < 1 || values[3] < 1 || values[2] * values[3] > 16777216) throw new InvalidDataException("Invalid screenshot bounds: capture a smaller visible region.");
		if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Companion screen capture requires macOS.");
		nint data = CaptureNative(values[0], values[1], values[2], values[3], out int status);
		// A null result means no data was returned. Status 1 is reported as a missing
		// screen-recording permission, and any other status as a general failure.
		if (data == 0) throw new InvalidOperationException(status == 1
			? "Screen recording permission is required. In macOS System Settings > Privacy & Security > Screen & System Audio Recording (Screen Recording on older macOS), enable Raven, then retry the screenshot."
			: "Raven could not capture the screen. Keep Live Script visible and retry.");
		try
		{
			nint length = CFDataGetLength(data);
			// The same size range that RavenSpeechProtocol.WriteImage enforces is checked here,
			// before copying.
			if (length is < 8 or > RavenSpeechProtocol.MaximumImageBytes) throw new InvalidDataException("Raven screenshot is too large; capture a smaller region.");
			byte[] image = new byte[(int)length];
			Marshal.Copy(CFDataGetBytePtr(data), image, 0, image.Length);
			return image;
		}
		finally { CFRelease(data); }
	}
}
