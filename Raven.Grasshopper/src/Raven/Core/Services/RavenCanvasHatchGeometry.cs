using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Raven.Core.Services
{
    /// <summary>
    /// Plain geometry for the locked-zone hatch: diagonal hatch segments, and the parts of the view
    /// that lie outside a set of areas. All values are canvas coordinates.
    /// </summary>
    internal static class RavenCanvasHatchGeometry
    {
        /// <summary>Gap between hatch lines in screen pixels, whatever the zoom.</summary>
        private const float SpacingPixels = 10f;

        /// <summary>
        /// Diagonal lines x + y = k·spacing clipped to the area. The lines sit on a fixed grid of
        /// the canvas, so the hatch doesn't shift when the view pans.
        /// </summary>
        internal static IEnumerable<(PointF, PointF)> Lines(RectangleF area, float zoom)
        {
            if (area.Width <= 0 || area.Height <= 0) yield break;
            float spacing = SpacingPixels / Math.Max(zoom, 0.01f);
            double first = Math.Ceiling((area.Left + area.Top) / spacing);
            for (double k = first; k * spacing <= area.Right + area.Bottom; k++)
            {
                float c = (float)(k * spacing);
                float xStart = Math.Max(area.Left, c - area.Bottom);
                float xEnd = Math.Min(area.Right, c - area.Top);
                if (xStart > xEnd) continue;
                yield return (new PointF(xStart, c - xStart), new PointF(xEnd, c - xEnd));
            }
        }

        /// <summary>
        /// Rectangles that together cover the visible rectangle less the union of the areas. The
        /// view is cut along every area edge; cells outside all areas are kept, and neighbouring
        /// cells of one row are joined.
        /// </summary>
        internal static IEnumerable<RectangleF> Outside(RectangleF visible, List<RectangleF> areas)
        {
            if (visible.Width <= 0 || visible.Height <= 0) yield break;
            List<RectangleF> clipped = areas.Select(a => RectangleF.Intersect(a, visible)).Where(a => a.Width > 0 && a.Height > 0).ToList();
            List<float> xs = Cuts(visible.Left, visible.Right, clipped.SelectMany(a => new[] { a.Left, a.Right }));
            List<float> ys = Cuts(visible.Top, visible.Bottom, clipped.SelectMany(a => new[] { a.Top, a.Bottom }));
            for (int row = 0; row + 1 < ys.Count; row++)
            {
                float top = ys[row], bottom = ys[row + 1];
                float? runStart = null;
                for (int col = 0; col + 1 < xs.Count; col++)
                {
                    var centre = new PointF((xs[col] + xs[col + 1]) / 2f, (top + bottom) / 2f);
                    bool covered = clipped.Any(a => a.Contains(centre));
                    if (!covered && runStart == null) runStart = xs[col];
                    if (covered && runStart != null)
                    {
                        yield return RectangleF.FromLTRB(runStart.Value, top, xs[col], bottom);
                        runStart = null;
                    }
                }
                if (runStart != null) yield return RectangleF.FromLTRB(runStart.Value, top, xs[xs.Count - 1], bottom);
            }
        }

        private static List<float> Cuts(float low, float high, IEnumerable<float> edges) =>
            new[] { low, high }.Concat(edges.Where(e => e > low && e < high)).Distinct().OrderBy(e => e).ToList();
    }
}
