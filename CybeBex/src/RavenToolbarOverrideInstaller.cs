/*
 * Puts a button for this plug-in onto Rhino's standard toolbar, next to the Grasshopper item, in
 * every UI scheme folder under Rhino's settings directory, and removes it again. Install finds the
 * settings root, then for each "Scheme__*" folder registers the assembly's sibling .rui file in
 * containers.xml and adds the button to the scheme's override XML for the default RUI file.
 * Uninstall walks the same folders and removes both kinds of entry. Install keeps a one-time
 * ".cybebex.bak" copy of each file before changing it, and Uninstall deletes those copies. Errors
 * are caught and written to CybeBexDiagnostics rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace CybeBex;

/// <summary>
/// Adds R4V3N next to Grasshopper on Rhino's standard toolbar by registering the
/// plug-in's .rui file in each scheme and writing a small override of the default
/// RUI file that places the Raven button on the standard toolbar.
/// </summary>
internal static class RavenToolbarOverrideInstaller
{
    /// <summary>
    /// HasAttribute matches these GUIDs case-insensitively after trimming. They link the plug-in
    /// registration in containers.xml, the macro and toolbar item in the plug-in's .rui file, and
    /// Rhino's default RUI file, standard toolbar and Grasshopper item.
    /// </summary>
    private const string RavenPluginId = "5f3a9e39-931e-4200-8555-0dd7b15d6d42";
    private const string RavenRuiFileId = "7ff9e0c0-370b-47a0-91b9-a7bdc46ca6bc";
    private const string RavenMacroId = "fd9ce5d9-7fb1-4dd7-8a7c-9fae7878b34f";
    private const string RavenToolbarItemId = "4b7aeef5-a4b9-4b18-8bc8-7a8f9a842c18";
    private const string DefaultRuiFileId = "c7da84fc-2991-4824-832a-4f2509bd0ede";
    private const string StandardToolbarId = "4bb9c817-d19f-45fd-8af2-39e9805f3e9f";
    private const string GrasshopperToolbarItemId = "e1769652-07b4-40f9-9b08-6b9679c6e479";

    public static void Install()
    {
        try
        {
            // The .rui file must sit beside the assembly with the same base name, for example
            // CybeBex.dll beside CybeBex.rui. Without it, nothing is installed in any scheme.
            var sourceRuiPath = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".rui");
            if (!File.Exists(sourceRuiPath))
            {
                return;
            }

            var root = ResolveSettingsRoot();
            if (root is null)
            {
                return;
            }

            var installed = false;
            // The flag records whether any scheme changed, so the restart hint is written once at
            // most.
            foreach (var schemeDir in Directory.GetDirectories(root, "Scheme__*", SearchOption.TopDirectoryOnly))
            {
                // The code uses |= rather than || so both steps run for every scheme, even when
                // registration already changed something.
                installed |= RegisterRuiSourceFile(schemeDir, sourceRuiPath);
                installed |= InstallStandardToolbarButton(schemeDir);
            }

            if (installed)
            {
                CybeBexDiagnostics.WriteLine("Raven toolbar button installed next to Grasshopper. Restart Rhino if it is not visible yet.");
            }
        }
        catch (Exception ex)
        {
            CybeBexDiagnostics.WriteLine($"Raven toolbar button install skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the number of XML elements removed across all schemes (registrations plus toolbar
    /// items), not a number of files. If an exception occurs partway, it returns whatever was
    /// counted before it.
    /// </summary>
    public static int Uninstall()
    {
        var removed = 0;
        try
        {
            var root = ResolveSettingsRoot();
            if (root is null)
            {
                return 0;
            }

            foreach (var schemeDir in Directory.GetDirectories(root, "Scheme__*", SearchOption.TopDirectoryOnly))
            {
                var containersPath = Path.Combine(schemeDir, "containers.xml");
                if (File.Exists(containersPath))
                {
                    var document = XDocument.Load(containersPath);
                    var fileNames = document.Root?
                        .Element("plug_in_files")?
                        .Elements("file_name")
                        .Where(e => HasAttribute(e, "plug_in_guid", RavenPluginId))
                        .ToArray() ?? Array.Empty<XElement>();
                    if (fileNames.Length > 0)
                    {
                        foreach (var fileName in fileNames)
                        {
                            fileName.Remove();
                        }

                        document.Save(containersPath);
                        removed += fileNames.Length;
                    }
                    // The backup is deleted whether or not any registration was found in this
                    // scheme.
                    TryDelete(containersPath + ".cybebex.bak");
                }

                var overridePath = Path.Combine(schemeDir, $"Rhino.UI.Resources.rui.default_{DefaultRuiFileId}.xml");
                if (!File.Exists(overridePath))
                {
                    continue;
                }

                var overrideDoc = XDocument.Load(overridePath);
                // Uses the same test as HasRavenToolbarItem: an item matches by its fixed guid or
                // by a left macro that points at the plug-in's macro and .rui file. Default items
                // that Install seeded onto the bar are not matched and stay in place.
                var items = overrideDoc.Descendants("tool_bar_item")
                    .Where(e => HasAttribute(e, "guid", RavenToolbarItemId) ||
                                e.Elements("left_macro").Any(m =>
                                    HasAttribute(m, "source_guid", RavenMacroId) &&
                                    HasAttribute(m, "source_file_guid", RavenRuiFileId)))
                    .ToArray();
                if (items.Length != 0)
                {
                    foreach (var item in items)
                    {
                        item.Remove();
                    }

                    overrideDoc.Save(overridePath);
                    removed += items.Length;
                }

                TryDelete(overridePath + ".cybebex.bak");
            }
        }
        catch (Exception ex)
        {
            CybeBexDiagnostics.WriteLine($"Raven toolbar cleanup warning: {ex.Message}");
        }

        return removed;
    }

    /// <summary>
    /// The first candidate that exists on disk wins: Rhino's own data folder first, then the
    /// platform path.
    /// </summary>
    private static string? ResolveSettingsRoot()
    {
        foreach (var root in SettingsRootCandidates())
        {
            if (Directory.Exists(root))
            {
                return root;
            }
        }

        return null;
    }

    /// <summary>
    /// Null and blank candidates are dropped here. Cast&lt;string&gt; only changes the static type
    /// after that filter.
    /// </summary>
    private static string[] SettingsRootCandidates() => new[]
    {
        TryGetRhinoDataSettingsFolder(),
        TryGetPlatformSettingsFolder(),
    }.Where(p => !string.IsNullOrWhiteSpace(p)).Cast<string>().ToArray();

    private static string? TryGetRhinoDataSettingsFolder()
    {
        try
        {
            // Any exception from the Rhino API returns null, so the caller falls back to the
            // platform path.
            var dataRoot = Rhino.ApplicationSettings.FileSettings.GetDataFolder(true);
            return string.IsNullOrWhiteSpace(dataRoot) ? null : Path.Combine(dataRoot, "settings");
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetPlatformSettingsFolder()
    {
        // The folder name uses only the major version, so version 8 gives
        // ".../Rhinoceros/8.0/settings".
        var major = Rhino.RhinoApp.Version.Major;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, "Library", "Application Support", "McNeel", "Rhinoceros",
                $"{major}.0", "settings");
        }

        // Every platform other than macOS uses the roaming application-data folder.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return string.IsNullOrWhiteSpace(appData)
            ? null
            : Path.Combine(appData, "McNeel", "Rhinoceros", $"{major}.0", "settings");
    }

    private static bool RegisterRuiSourceFile(string schemeDir, string sourceRuiPath)
    {
        var containersPath = Path.Combine(schemeDir, "containers.xml");
        if (!File.Exists(containersPath))
        {
            return false;
        }

        var document = XDocument.Load(containersPath);
        var root = document.Root;
        if (root is null)
        {
            return false;
        }

        // A missing plug_in_files element is created and placed right after <name>, or as the
        // root's first child when there is no <name>.
        var pluginFiles = root.Element("plug_in_files");
        if (pluginFiles is null)
        {
            pluginFiles = new XElement("plug_in_files");
            var nameElement = root.Element("name");
            if (nameElement is not null)
            {
                nameElement.AddAfterSelf(pluginFiles);
            }
            else
            {
                root.AddFirst(pluginFiles);
            }
        }

        // Only the first matching entry is considered. If it already holds the same path, the
        // method returns false and nothing is written. If the path differs, for example because
        // the plug-in moved, the value is overwritten in place.
        var existing = pluginFiles.Elements("file_name")
            .FirstOrDefault(e => HasAttribute(e, "plug_in_guid", RavenPluginId));
        if (existing is not null)
        {
            if (PathEquals(existing.Value.Trim(), sourceRuiPath))
            {
                return false;
            }

            existing.Value = sourceRuiPath;
        }
        else
        {
            pluginFiles.Add(new XElement("file_name",
                new XAttribute("plug_in_guid", RavenPluginId),
                sourceRuiPath));
        }

        SaveWithBackup(document, containersPath);
        return true;
    }

    private static bool InstallStandardToolbarButton(string schemeDir)
    {
        var overridePath = Path.Combine(schemeDir, $"Rhino.UI.Resources.rui.default_{DefaultRuiFileId}.xml");
        // When the scheme has no override yet, the method starts from an empty skeleton that
        // carries the default RUI guid.
        var document = File.Exists(overridePath)
            ? XDocument.Load(overridePath)
            : CreateToolbarOverrideDocument();

        // This exception leaves the scheme loop, and Install's catch skips all remaining schemes.
        // The containers.xml change for this scheme may already be saved.
        var root = document.Root ?? throw new InvalidDataException("Toolbar override has no root element.");
        var toolBars = EnsureChild(root, "tool_bars");
        // The override identifies the toolbar by source_guid. The default RUI file read in
        // ReadDefaultStandardToolbarItemIds uses a guid attribute instead.
        var toolBar = toolBars.Elements("tool_bar")
            .FirstOrDefault(e => HasAttribute(e, "source_guid", StandardToolbarId));
        if (toolBar is null)
        {
            toolBar = new XElement("tool_bar",
                new XAttribute("source_guid", StandardToolbarId),
                new XAttribute("modified", "True"));
            toolBars.AddFirst(toolBar);
        }
        else
        {
            toolBar.SetAttributeValue("modified", "True");
        }

        var items = EnsureChild(toolBar, "tool_bar_items");
        // Returning early keeps repeated installs from adding a duplicate button. Nothing is saved
        // in that case, including the modified flag set just above.
        if (HasRavenToolbarItem(items))
        {
            return false;
        }

        // An override holding only our button would replace the whole standard bar,
        // so seed an empty bar with the default standard toolbar items first.
        if (!items.Elements("tool_bar_item").Any() && !SeedDefaultStandardToolbarItems(items))
        {
            // With no defaults to seed, the document is left unsaved. The scheme keeps its current
            // bar and gets no button.
            return false;
        }

        // The button carries only a left macro that refers by guid to the macro in the plug-in's
        // .rui file. That file is the one RegisterRuiSourceFile lists in containers.xml.
        var button = new XElement("tool_bar_item",
            new XAttribute("guid", RavenToolbarItemId),
            new XAttribute("modified", "True"),
            new XElement("left_macro",
                new XAttribute("source_guid", RavenMacroId),
                new XAttribute("source_file_guid", RavenRuiFileId)));

        // The Grasshopper item is matched by either attribute, because seeded items carry
        // source_guid and others may carry guid. If no such item exists, the button goes at the
        // end of the bar.
        var grasshopper = items.Elements("tool_bar_item")
            .FirstOrDefault(e => HasAttribute(e, "source_guid", GrasshopperToolbarItemId) ||
                                 HasAttribute(e, "guid", GrasshopperToolbarItemId));
        if (grasshopper is not null)
        {
            grasshopper.AddAfterSelf(button);
        }
        else
        {
            items.Add(button);
        }

        // SaveWithBackup copies the file as it was before the first change only.
        SaveWithBackup(document, overridePath);
        return true;
    }

    /// <summary>
    /// Builds a minimal RhinoUI document whose guid is the default RUI file's, with empty menu,
    /// toolbar and macro sections for InstallStandardToolbarButton to fill.
    /// </summary>
    private static XDocument CreateToolbarOverrideDocument() => new(
        new XDeclaration("1.0", "utf-8", null),
        new XComment("This file was generated by Raven and contains modified RUI file content"),
        new XElement("RhinoUI",
            new XAttribute("major_ver", "1"),
            new XAttribute("minor_ver", "0"),
            new XAttribute("guid", DefaultRuiFileId),
            new XElement("extend_rhino_menus"),
            new XElement("menus"),
            new XElement("tool_bars"),
            new XElement("macros")));

    /// <summary>
    /// Writes Rhino's built-in default <tool_bar_items> entries for the standard
    /// toolbar so an override containing only our new button doesn't drop the rest.
    /// </summary>
    private static bool SeedDefaultStandardToolbarItems(XElement items)
    {
        // An empty list returns false, which stops the button from being installed. Otherwise each
        // default id becomes a bare tool_bar_item with source_guid, in the same order as the
        // default bar.
        var defaults = ReadDefaultStandardToolbarItemIds();
        if (defaults.Length == 0)
        {
            return false;
        }

        foreach (var id in defaults)
        {
            items.Add(new XElement("tool_bar_item", new XAttribute("source_guid", id)));
        }

        return true;
    }

    /// <summary>
    /// Reads the default RUI file from the path found by ResolveDefaultRuiPath, or else from a
    /// resource in Rhino's UI assembly whose name ends in ".Resources.rui.default.rui". A missing
    /// source, missing bar or any exception returns an empty array.
    /// </summary>
    private static string[] ReadDefaultStandardToolbarItemIds()
    {
        try
        {
            XDocument? defaults = null;
            var externalPath = ResolveDefaultRuiPath();
            if (externalPath is not null)
            {
                defaults = XDocument.Load(externalPath);
            }
            else
            {
                var rhinoUiAssembly = typeof(Rhino.UI.Panels).Assembly;
                var resourceName = rhinoUiAssembly.GetManifestResourceNames()
                    .FirstOrDefault(name => name.EndsWith(".Resources.rui.default.rui", StringComparison.OrdinalIgnoreCase));
                if (resourceName is null)
                {
                    return Array.Empty<string>();
                }

                using var stream = rhinoUiAssembly.GetManifestResourceStream(resourceName);
                if (stream is null)
                {
                    return Array.Empty<string>();
                }

                defaults = XDocument.Load(stream);
            }

            var standardBar = defaults.Root?
                .Element("tool_bars")?
                .Elements("tool_bar")
                .FirstOrDefault(e => HasAttribute(e, "guid", StandardToolbarId));
            if (standardBar is null)
            {
                return Array.Empty<string>();
            }

            // Items without a guid attribute are skipped, and the values are trimmed.
            var ids = standardBar.Elements("tool_bar_item")
                .Select(e => e.Attribute("guid")?.Value.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Cast<string>()
                .ToArray();

            // The default standard bar normally includes the Grasshopper item; if it's missing,
            // the anchor we plan to insert after won't be there either, so bail.
            return ids.Contains(GrasshopperToolbarItemId, StringComparer.OrdinalIgnoreCase) ? ids : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static string? ResolveDefaultRuiPath()
    {
        try
        {
            // Exceptions from the settings lookup are swallowed, and the method falls through to
            // the macOS bundle check.
            var path = Rhino.ApplicationSettings.FileSettings.DefaultRuiFile;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                return path;
            }
        }
        catch
        {
        }

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return null;
        }

        // Only the standard application folder is checked, with the name taken from the major
        // version, for example "/Applications/Rhino 8.app".
        var bundlePath = Path.Combine("/Applications", $"Rhino {Rhino.RhinoApp.Version.Major}.app", "Contents",
            "Frameworks", "RhMaterialEditor.framework", "Versions", "A", "Resources", "assets", "default.rui");
        return File.Exists(bundlePath) ? bundlePath : null;
    }

    /// <summary>
    /// Uses the same match as Uninstall: the fixed item guid, or a left macro with both the plug-in
    /// macro guid and the .rui file guid.
    /// </summary>
    private static bool HasRavenToolbarItem(XElement items) => items.Elements("tool_bar_item").Any(e =>
        HasAttribute(e, "guid", RavenToolbarItemId) ||
        e.Elements("left_macro").Any(m =>
            HasAttribute(m, "source_guid", RavenMacroId) &&
            HasAttribute(m, "source_file_guid", RavenRuiFileId)));

    /// <summary>
    /// Returns the first child with this name, or appends a new empty one. The new child stays in
    /// the document even if the caller later returns without saving.
    /// </summary>
    private static XElement EnsureChild(XElement parent, string name)
    {
        var existing = parent.Element(name);
        if (existing is not null)
        {
            return existing;
        }

        existing = new XElement(name);
        parent.Add(existing);
        return existing;
    }

    /// <summary>
    /// A missing attribute compares null with the value, which gives false. Present values are
    /// trimmed and compared case-insensitively.
    /// </summary>
    private static bool HasAttribute(XElement element, string name, string value) =>
        string.Equals(element.Attribute(name)?.Value.Trim(), value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both paths are made absolute before comparing, so relative segments do not cause a mismatch.
    /// Case is ignored only on Windows.
    /// </summary>
    private static bool PathEquals(string left, string right) =>
        string.Equals(
            Path.GetFullPath(left),
            Path.GetFullPath(right),
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// The directory is created so a new override file can be written. The backup is taken only
    /// when the target exists and no backup exists yet, so it keeps the earliest state across
    /// repeated installs.
    /// </summary>
    private static void SaveWithBackup(XDocument document, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        var backup = path + ".cybebex.bak";
        if (File.Exists(path) && !File.Exists(backup))
        {
            File.Copy(path, backup);
        }

        document.Save(path);
    }

    /// <summary>
    /// Delete errors are ignored, so cleanup continues for the other files.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
