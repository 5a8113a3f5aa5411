/*
 * Writes each Live Script node's source to a temporary file under a folder for this editor
 * instance, opens it in Rhino's Script Editor through a scripted command, and later copies edited
 * file contents back into the document's string table. The public EditNode validates the entry key
 * and loads the JSON record, then the private overload picks or refreshes the file.
 * _openNodeScripts maps each node to its file and to the source last written to or imported from
 * it. Both EditNode and SynchronizeOpenNodeScripts compare that baseline with the file and the
 * document to decide which side changed.
 */
using Rhino;
using System.Globalization;
using System.Text;

namespace CybeBex.LiveScript;

/// <summary>
/// Maps the Live Script nodes of one document to temporary files opened in Rhino's Script Editor
/// and imports edited sources back into the document.
/// </summary>
internal sealed class LiveScriptNodeEditor
{
    /// <summary>
    /// Used only as a folder name segment, so files for different documents land in separate
    /// directories.
    /// </summary>
    private readonly uint _documentSerial;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so editor instances for the same
    /// document write to separate folders.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Keyed by node id; the stored LastImportedSource is the common baseline for the
    /// file-versus-document comparison.
    /// </summary>
    private readonly Dictionary<Guid, OpenNodeScript> _openNodeScripts = new();

    internal LiveScriptNodeEditor(uint documentSerial)
    {
        _documentSerial = documentSerial;
    }

    /// <summary>
    /// After removal, the next EditNode rewrites the file from the document, and synchronization no
    /// longer imports from it.
    /// </summary>
    internal void ForgetOpenNodeScript(Guid nodeId) => _openNodeScripts.Remove(nodeId);

    internal void EditNode(RhinoDoc document, string entryKey)
    {
        // The key must be "node:" followed by a GUID in hyphenated "D" form, and the empty GUID is
        // rejected.
        if (!entryKey.StartsWith("node:", StringComparison.Ordinal) ||
            !Guid.TryParseExact(entryKey["node:".Length..], "D", out var nodeId) ||
            nodeId == Guid.Empty)
        {
            throw new ArgumentException("Only valid Live Script nodes can be opened in Script Editor.");
        }

        // A missing record throws instead of opening an empty file.
        var json = document.Strings.GetValue("Raven.LiveScripts", entryKey) ??
                   throw new ArgumentException($"Unknown Live Script entry '{entryKey}'.");
        var node = LiveScriptJson.DeserializeNode(nodeId, json);
        EditNode(document, node);
    }

    private void EditNode(RhinoDoc document, LiveScriptNodeDefinition node)
    {
        // Any other language throws before anything is written to disk.
        var extension = node.Language switch
        {
            "python" => ".py",
            "csharp" => ".cs",
            _ => throw new InvalidOperationException($"Unsupported Live Script language '{node.Language}'.")
        };
        var directory = Path.Combine(
            Path.GetTempPath(),
            "CybeBex",
            "live-scripts",
            _documentSerial.ToString(CultureInfo.InvariantCulture),
            _sessionId);
        Directory.CreateDirectory(directory);

        // The name comes from the node id alone, so within a session the same node always maps to
        // the same path.
        var requestedPath = Path.Combine(directory, "node-" + node.Id.ToString("N") + extension);
        string path;
        // An existing file is reused only if its path matches, so a language change (new
        // extension) writes a fresh file, and only if the file still exists.
        if (_openNodeScripts.TryGetValue(node.Id, out var open) &&
            string.Equals(open.Path, requestedPath, StringComparison.Ordinal) &&
            File.Exists(open.Path))
        {
            path = open.Path;
            var current = File.ReadAllText(path);
            // Example: baseline "a", file "a", document "b" rewrites the file to "b". If the file
            // were "c", it is left untouched and the conflict surfaces during synchronization.
            if (string.Equals(current, open.LastImportedSource, StringComparison.Ordinal) &&
                !string.Equals(node.Source, open.LastImportedSource, StringComparison.Ordinal))
            {
                // Overwrite only while the file still holds the last imported source.
                File.WriteAllText(path, node.Source, new UTF8Encoding(false));
                // Keeps the baseline equal to the file so the next sync sees no editor edit.
                open.LastImportedSource = node.Source;
            }
        }
        else
        {
            path = requestedPath;
            // UTF-8 without a byte order mark.
            File.WriteAllText(path, node.Source, new UTF8Encoding(false));
            // Replaces any older entry, for instance one with a different extension.
            _openNodeScripts[node.Id] = new OpenNodeScript(path, node.Source);
        }

        // Embedded double quotes are doubled so the path stays one quoted argument.
        var command = "_-ScriptEditor _Open \"" + path.Replace("\"", "\"\"") + "\"";
        if (!RhinoApp.RunScript(document.RuntimeSerialNumber, command, false))
            throw new InvalidOperationException("Rhino could not open the node in Script Editor.");
    }

    internal void SynchronizeOpenNodeScripts(RhinoDoc document)
    {
        // ToArray allows removing entries while iterating.
        foreach (var openScript in _openNodeScripts.ToArray())
        {
            // Rebuilt in the same "D" form that EditNode accepts.
            var entryKey = "node:" + openScript.Key.ToString("D");
            var storedJson = document.Strings.GetValue("Raven.LiveScripts", entryKey);
            // The node is gone from the document, so tracking stops; the file stays on disk.
            if (storedJson is null)
            {
                _openNodeScripts.Remove(openScript.Key);
                continue;
            }

            string current;
            try
            {
                // A missing file is skipped but its entry is kept.
                if (!File.Exists(openScript.Value.Path)) continue;
                current = File.ReadAllText(openScript.Value.Path);
            }
            catch (IOException) { continue; } // Script Editor is still releasing the file.
            catch (UnauthorizedAccessException) { continue; }

            // Only a file that differs from the baseline has edits to import.
            if (string.Equals(current, openScript.Value.LastImportedSource, StringComparison.Ordinal))
                continue;

            LiveScriptNodeDefinition stored;
            try { stored = LiveScriptJson.DeserializeNode(openScript.Key, storedJson); }
            catch { continue; } // Records that cannot be read are skipped.
            // Throws only when both sides moved. Baseline "a", file "b", document "c" throws. A
            // document already at "b" imports the same text. The throw also stops the remaining
            // entries.
            if (!string.Equals(stored.Source, openScript.Value.LastImportedSource, StringComparison.Ordinal) &&
                !string.Equals(stored.Source, current, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "This node changed in both the document and Script Editor. Reconcile the source before saving again.");

            // A zero operation id means no undo record was started, so EndUndoRecord is called
            // only for a nonzero id.
            var operation = document.BeginUndoRecord("Edit Raven Live Script node");
            try
            {
                // The with-expression keeps every other field of the stored record and replaces
                // only Source.
                document.Strings.SetString(
                    "Raven.LiveScripts",
                    entryKey,
                    LiveScriptJson.SerializeNode(stored with { Source = current }));
            }
            finally
            {
                if (operation != 0) document.EndUndoRecord(operation);
            }
            // OpenNodeScript is a class, so this change through the copied array pair updates the
            // dictionary's entry too.
            openScript.Value.LastImportedSource = current;
        }
    }

    /// <summary>
    /// A mutable reference type, so EditNode and SynchronizeOpenNodeScripts can both update the
    /// baseline in place.
    /// </summary>
    private sealed class OpenNodeScript
    {
        internal OpenNodeScript(string path, string lastImportedSource)
        {
            Path = path;
            LastImportedSource = lastImportedSource;
        }

        internal string Path { get; }
        internal string LastImportedSource { get; set; }
    }
}
