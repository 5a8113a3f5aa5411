/*
 * Keeps one process-wide set of object ids to highlight in a single Grasshopper document until a
 * deadline. Set replaces the document, ids and deadline and restarts a Windows Forms timer. Active
 * returns the ids only while the document matches and the deadline has not passed. The timer tick
 * only refreshes the active canvas, so the redraw after expiry drops the highlight.
 */
using System.Linq;
using Grasshopper.GUI.Canvas;
using Rhino;
using Rhino.UI;

namespace Raven.Core.Services
{
  public static class CanvasFocusHighlight
  {
    private static readonly object Sync = new();
    /// <summary>
    /// A weak reference, so a stored highlight does not by itself keep the document reachable.
    /// </summary>
    private static System.WeakReference<Grasshopper.Kernel.GH_Document> _document;
    private static System.Collections.Generic.HashSet<System.Guid> _guids = new();
    private static System.DateTime _until = System.DateTime.MinValue;
    private static System.Windows.Forms.Timer _expiry;

    public static void Set(Grasshopper.Kernel.GH_Document document, System.Collections.Generic.IEnumerable<System.Guid> guids, double seconds = 8.0)
    {
      lock (Sync)
      {
        _document = new(document);
        _guids = new(guids);
        _expiry?.Stop();
        _expiry?.Dispose();
        // For the default 8 seconds the interval is 8001 ms, one past the deadline, so the refresh
        // runs after Active starts returning empty; Max keeps zero or negative seconds at 1 ms.
        var timer = new System.Windows.Forms.Timer { Interval = System.Math.Max(1, (int)(seconds * 1000.0) + 1) };
        _expiry = timer;
        timer.Tick += (_, _) =>
        {
          timer.Stop();
          timer.Dispose();
          // A later Set may already have installed a newer timer, which must not be cleared.
          if (_expiry == timer) _expiry = null;
          Grasshopper.Instances.ActiveCanvas?.Refresh();
        };
        timer.Start();
        _until = System.DateTime.UtcNow.AddSeconds(seconds);
      }
    }

    public static System.Collections.Generic.IReadOnlyCollection<System.Guid> Active(Grasshopper.Kernel.GH_Document document)
    {
      lock (Sync)
        return _document != null && _document.TryGetTarget(out var current) && current == document && System.DateTime.UtcNow <= _until
          ? _guids.ToArray()
          : System.Array.Empty<System.Guid>();
    }
  }
}
