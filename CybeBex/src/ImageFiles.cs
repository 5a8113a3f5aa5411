/*
 * Validates image attachment paths inside a workspace and loads sketches saved over them. Resolve
 * checks a relative path against the upload pattern and refuses linked segments. DrawingPath maps
 * a drawing Guid to a JSON file under .raven/image-sketches. Load reads that file, bounds-checks
 * its strokes and points, and passes the sketch's Original through Resolve so an invalid path
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CybeBex
{
    internal sealed record SketchPoint(float X, float Y);
    internal sealed record ImageStroke(string Color, List<SketchPoint> Points);
    internal sealed record ImageSketch(int Version, string Original, List<ImageStroke> Strokes);

    internal static class ImageFiles
    {
        /// <summary>
        /// Requires files/uploads/, a six-character segment, then one file name free of slashes,
        /// backslashes, control characters and &lt;&gt;:"|?*; files/uploads/images/shot.png
        /// matches.
        /// </summary>
        static readonly Regex UploadPath = new("^files/uploads/[A-Za-z0-9_-]{6}/[^/\\\\\\x00-\\x1f<>:\"|?*]+$", RegexOptions.CultureInvariant);
        public static readonly string[] Colors = { "#e53935", "#ffffff", "#202020" };
        public static bool Supported(string filename) =>
            Path.GetExtension(filename).Equals(".png", StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(filename).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(filename).Equals(".jpeg", StringComparison.OrdinalIgnoreCase);

        public static string Resolve(string workspace, string relative)
        {
            // Segments equal to "." or "..", or ending in a dot or space, are refused beyond what
            // the pattern already excludes.
            if (!UploadPath.IsMatch(relative) || !Supported(relative) || relative.Split('/').Any(s => s is "." or ".." || s.EndsWith(".") || s.EndsWith(" ")))
                throw new InvalidDataException("Choose a PNG or JPEG image attachment.");
            var full = Path.GetFullPath(workspace);
            foreach (var s in relative.Split('/'))
            {
                full = Path.Combine(full, s);
                // Each existing prefix is checked, so a reparse point at any depth causes
                // rejection, while segments not yet on disk pass.
                if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked image paths are not supported.");
            }
            return full;
        }

        public static string NewPath(string prefix) => $"files/uploads/images/{prefix}-{Guid.NewGuid():N}.png";

        public static string DrawingPath(string workspace, string id)
        {
            if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid drawing identifier.");
            // Creates the sketch directory as a side effect, even when the caller only reads.
            var dir = Path.Combine(workspace, ".raven", "image-sketches"); Directory.CreateDirectory(dir); return Path.Combine(dir, id + ".json");
        }

        public static ImageSketch Load(string workspace, string original, string drawing)
        {
            if (drawing == null) return new ImageSketch(1, original, new());
            var path = DrawingPath(workspace, drawing);
            if (new FileInfo(path).Length > 8_388_608) throw new InvalidDataException("Drawing is too large.");
            var sketch = JsonSerializer.Deserialize<ImageSketch>(File.ReadAllText(path));
            // Accepts only version 1, at most 10,000 strokes of at most 100,000 points, palette
            // colors, and coordinates from 0 to 1 that are not NaN.
            if (sketch is null || sketch.Version != 1 || sketch.Strokes is null || sketch.Strokes.Count > 10_000 || sketch.Strokes.Any(s => s is null || s.Points is null || s.Points.Count > 100_000 || !Colors.Contains(s.Color) || s.Points.Any(p => p is null || float.IsNaN(p.X) || float.IsNaN(p.Y) || p.X < 0 || p.Y < 0 || p.X > 1 || p.Y > 1))) throw new InvalidDataException("Invalid drawing data.");
            Resolve(workspace, sketch.Original);
            return sketch;
        }
    }
}
