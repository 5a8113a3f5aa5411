using System.Diagnostics;
using Rhino;

namespace CybeBex.LiveScript;

/// <summary>
/// Yields briefly for Rhino's message pump during long synchronous plugin work.
/// Rhino's main-thread event helpers are not reliably entered on this Mac host,
/// so LiveScript uses the public Rhino 8 host-pump call directly.
/// </summary>
internal static class LiveScriptUiPump
{
    /// <summary>
    /// One stopwatch per thread, so pumping on one thread does not reset another thread's interval.
    /// </summary>
    [ThreadStatic] private static Stopwatch? _sinceLastPump;

    internal static void PumpIfDue()
    {
        var stopwatch = _sinceLastPump ??= Stopwatch.StartNew();
        // Pumps at most once every 75 ms; the first call on a thread only starts the timer.
        if (stopwatch.ElapsedMilliseconds < 75L)
            return;

        // Stopping before the wait and restarting in finally excludes the pump's own time from the
        // next interval, even if the wait throws.
        stopwatch.Reset();
        try
        {
            RhinoApp.Wait();
        }
        finally
        {
            stopwatch.Start();
        }
    }
}
