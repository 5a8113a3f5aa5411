/*
 * Loads SVG images embedded in the assembly and renders them with Rhino's DrawingUtilities into
 * multi-resolution Eto icons, cached by resource name. Load checks the cache under a lock and
 * calls LoadCore on a miss. LoadCore reads the resource as text and builds frames at scales 1,
 * 1.5, 2, 3 and 4 of an 18-unit logical size. A missing resource or any rendering failure yields a
 * blank 18×18 icon, which is cached too, so a failing name is not retried.
 */
using System.IO;
using Eto.Drawing;
using Rhino.UI;

namespace CybeBex.LiveScript;

/// <summary>
/// Raven toolbar SVG resources, rendered by Rhino and cached as platform icons.
/// </summary>
internal static class LiveScriptToolbarIcons
{
    /// <summary>
    /// Each constant is a manifest resource name to pass to Load.
    /// </summary>
    internal const string Controls = "CybeBex.Resources.HorizontalSliders.svg";
    internal const string Entries = "CybeBex.Resources.LiveScriptEntries.svg";
    internal const string Reload = "CybeBex.Resources.LiveScriptReload.svg";
    internal const string Pause = "CybeBex.Resources.LiveScriptPause.svg";
    internal const string Play = "CybeBex.Resources.LiveScriptPlay.svg";
    internal const string Speed = "CybeBex.Resources.LiveScriptSpeed.svg";
    internal const string SpeedOn = "CybeBex.Resources.LiveScriptSpeedOn.svg";
    internal const string Eye = "CybeBex.Resources.LiveScriptEye.svg";
    internal const string EyeOff = "CybeBex.Resources.LiveScriptEyeOff.svg";
    internal const string Bake = "CybeBex.Resources.LiveScriptBake.svg";

    private const int LogicalSize = 18;
    /// <summary>
    /// The dictionary also serves as the lock object for every read and write.
    /// </summary>
    private static readonly Dictionary<string, Icon> Cache = new(StringComparer.Ordinal);

    internal static Icon Load(string resourceName)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(resourceName, out Icon? existing))
                return existing;

            // Rendering runs inside the lock, so each name is rendered at most once, and
            // concurrent loads of different names wait for each other.
            Icon icon = LoadCore(resourceName);
            Cache[resourceName] = icon;
            return icon;
        }
    }

    private static Icon LoadCore(string resourceName)
    {
        try
        {
            using Stream? stream = typeof(LiveScriptToolbarIcons).Assembly.GetManifestResourceStream(resourceName);
            // A missing resource gives a blank icon instead of an error.
            if (stream is null)
                return Blank();

            using var reader = new StreamReader(stream);
            string svg = reader.ReadToEnd();

            // Rhino's renderer is point-based rather than scale-multiplied, so
            // generate discrete frames for each supported display scale.
            return new Icon(new[]
            {
                Frame(svg, 1f),
                Frame(svg, 1.5f),
                Frame(svg, 2f),
                Frame(svg, 3f),
                Frame(svg, 4f)
            });
        }
        catch
        {
            // Any exception, including the one Frame throws for a bad render, falls back to a
            // blank icon.
            return Blank();
        }
    }

    private static IconFrame Frame(string svg, float scale)
    {
        // 18 × 1.5 gives 27 pixels and 18 × 4 gives 72; the cast truncates toward zero.
        int pixelSize = (int)(LogicalSize * scale);
        byte[] pixels = DrawingUtilities.PixelsFromSvg(svg, pixelSize, pixelSize, false, System.Drawing.Color.Empty);
        // Expects four bytes per pixel, so at 27 pixels that is 27 × 27 × 4 = 2916 bytes.
        if (pixels is null || pixels.Length != pixelSize * pixelSize * 4)
            throw new InvalidOperationException("Rhino could not render the toolbar SVG.");

        var colours = new Color[pixelSize * pixelSize];
        for (int i = 0; i < colours.Length; i++)
        {
            int offset = i * 4;
            // Each group of four bytes becomes one colour, passed to FromArgb in the order the
            // bytes are stored.
            colours[i] = Color.FromArgb(pixels[offset], pixels[offset + 1], pixels[offset + 2], pixels[offset + 3]);
        }
        // Each frame is tagged with its scale, so the platform can pick the frame that matches the
        // display.
        return new IconFrame(scale, new Bitmap(pixelSize, pixelSize, PixelFormat.Format32bppRgba, colours));
    }

    /// <summary>
    /// The blank icon has a single frame at scale 1 and a bitmap whose pixels are never set.
    /// </summary>
    private static Icon Blank() => new(1f, new Bitmap(LogicalSize, LogicalSize, PixelFormat.Format32bppRgba));
}
