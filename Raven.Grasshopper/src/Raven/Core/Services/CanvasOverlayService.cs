using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Rhino;

namespace Raven.Core.Services
{
    /// <summary>
    /// Per-document diff state for visual highlighting on the GH canvas.
    /// Default state is "no overlay" — the canvas paints exactly as it always has.
    /// Cleared on document close, diff approval, or explicit canvas clean-up.
    /// </summary>
    public sealed class CanvasDiffOverlay
    {
        public HashSet<Guid> Created { get; } = new HashSet<Guid>();
        public HashSet<Guid> Edited { get; } = new HashSet<Guid>();
        public HashSet<Guid> Moved { get; } = new HashSet<Guid>();

        public bool IsEmpty => Created.Count == 0 && Edited.Count == 0 && Moved.Count == 0;

        public bool Contains(Guid id) => Created.Contains(id) || Edited.Contains(id) || Moved.Contains(id);
    }

    public static class CanvasOverlayService
    {
        private static readonly ConcurrentDictionary<Guid, CanvasDiffOverlay> Overlays =
            new ConcurrentDictionary<Guid, CanvasDiffOverlay>();

        public static bool IsEmpty => Overlays.IsEmpty;

        /// <summary>
        /// Replaces the overlay for a document with a new diff.
        /// An empty overlay clears any prior highlight — i.e. the canvas is 100% visually identical to pre-Raven.
        /// </summary>
        public static void SetDiff(Guid documentId,
                                   IEnumerable<Guid> added,
                                   IEnumerable<Guid> changed,
                                   IEnumerable<Guid> movedOnly = null)
        {
            // The overlay is fully built and deduplicated before it is published, so readers never
            // see a half-filled set; the new overlay replaces the old one wholesale rather than
            // merging.
            var overlay = new CanvasDiffOverlay();
            foreach (var id in added ?? Enumerable.Empty<Guid>()) overlay.Created.Add(id);
            foreach (var id in changed ?? Enumerable.Empty<Guid>()) overlay.Edited.Add(id);
            foreach (var id in movedOnly ?? Enumerable.Empty<Guid>()) overlay.Moved.Add(id);

            // "Changed" wins over "Moved" when both classifications apply.
            overlay.Edited.ExceptWith(overlay.Created);
            // Created also outranks both other sets, so each id lands in exactly one set; an id
            // passed as added, changed and moved ends up only in Created.
            overlay.Moved.ExceptWith(overlay.Created);
            overlay.Moved.ExceptWith(overlay.Edited);

            // Empty diffs remove the entry rather than storing an empty overlay, so the
            // service-level IsEmpty is true only when no document has any highlight.
            if (overlay.IsEmpty)
            {
                Overlays.TryRemove(documentId, out _);
            }
            else
            {
                Overlays[documentId] = overlay;
            }
            TriggerRepaint();
        }

        public static void Clear(Guid documentId)
        {
            Overlays.TryRemove(documentId, out _);
            TriggerRepaint();
        }

        public static void ClearAll()
        {
            Overlays.Clear();
            TriggerRepaint();
        }

        public static bool TryGet(Guid documentId, out CanvasDiffOverlay overlay)
        {
            var found = Overlays.TryGetValue(documentId, out var existing);
            // Never hands back null: a miss yields a fresh empty overlay that is not stored, so
            // edits to it are lost; check the return value.
            overlay = existing ?? new CanvasDiffOverlay();
            return found;
        }

        private static void TriggerRepaint()
        {
            try
            {
                // Canvas calls must run on the UI thread, since SetDiff and the clear methods may
                // be called from any thread. Repaint failures are swallowed so the stored
                // highlight state stands either way.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    var canvas = Grasshopper.Instances.ActiveCanvas;
                    if (canvas == null) return;
                    try { canvas.ScheduleRegen(0); } catch { }
                    try { canvas.Refresh(); } catch { }
                }));
            }
            catch { }
        }
    }
}
