namespace CybeBex
{
    /// <summary>
    /// The update check run on each launch. The plug-in names no source of updates, so there is
    /// nothing to check and no notice is shown.
    /// </summary>
    internal static class RavenUpdateNotice
    {
        internal static void CheckInBackground()
        {
        }
    }
}
