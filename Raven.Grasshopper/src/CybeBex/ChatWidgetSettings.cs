using System;
using System.Reflection;
using Grasshopper;

namespace CybeBex
{
    /// <summary>
    /// Manages widget settings that need to be reset on new plugin installation.
    /// </summary>
    internal static class ChatWidgetSettings
    {
        /// <summary>
        /// Persisted key; renaming it makes every existing install read as empty and count as new.
        /// </summary>
        private const string KeyLastVersion = "Raven.ChatWidget.LastInstalledVersion";
        private const string KeyWidgetVisible = "Widgets.Raven UI.Visible";

        /// <summary>
        /// Compares the current version against the last installed version.
        /// Resets widget visibility to default (true) on a new install/upgrade.
        /// </summary>
        public static void ResetVisibilityOnNewInstall()
        {
            Version currentAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            string currentVersionRaw = currentAssemblyVersion?.ToString() ?? "0.0.0.0";
            
            // Get the previously installed version from the GH_Settings (stored on disk)
            string lastInstalledVersionRaw = Instances.Settings.GetValue(KeyLastVersion, string.Empty);

            bool isNewInstall = false;

            // A missing record comes back as an empty string, which TryParse rejects, so first
            // install takes this branch.
            if (!Version.TryParse(lastInstalledVersionRaw, out Version lastInstalled) ||
                !Version.TryParse(currentVersionRaw, out Version current))
            {
                // If the version is unreadable, or if this is a completely new installation
                isNewInstall = true;
            }
            else
            {
                // If the major or minor version has changed, it is a new major release.
                if (lastInstalled.Major != current.Major || lastInstalled.Minor != current.Minor)
                {
                    isNewInstall = true;
                }
            }

            if (isNewInstall)
            {
                // We only save the visibility state on a new install.
                Instances.Settings.SetValue(KeyWidgetVisible, true);
            }

            // Always update the last installed version so we track patches.
            if (lastInstalledVersionRaw != currentVersionRaw)
            {
                // Written only when the raw strings differ, so patch bumps are still recorded even
                // though they never reset visibility.
                Instances.Settings.SetValue(KeyLastVersion, currentVersionRaw);
            }
        }
    }
}
