/*
 * Builds, checks and reports on a JSON-lines index of the Grasshopper components that are
 * currently loaded. Run waits for a stable proxy snapshot. It then reuses the cached file when the
 * metadata and record layout still match the loaded proxies. Otherwise Build places each active
 * proxy alone in a throwaway document, exports its canvas node, strips graph keys and writes
 * Search, Signature and Prototype records for it. A metadata file holds the proxy signature and
 * row count that IsCurrent and Status compare against later, and a diagnostics file lists skipped
 * components. Every path resolves through IndexDirectory, which first migrates older per-document
 * index files.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CybeBex;
using Rhino;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Raven.Core.Services
{
    /// <summary>
    /// Builds the searchable Grasshopper component index from the same live
    /// Grasshopper prototype exporter used for canvas output.
    /// </summary>
    public static class RavenGhIndexService
    {
        /// <summary>
        /// These are the RecordType values. ShapeCurrent accepts only these three, in the order
        /// Search, Signature, Prototype, for each component.
        /// </summary>
        const string SearchType = "Search";
        const string SignatureType = "Signature";
        const string PrototypeType = "Prototype";
        /// <summary>
        /// Search descriptions have their whitespace collapsed and are then cut to this many
        /// characters, so a 500-character description keeps its first 320.
        /// </summary>
        const int MaxSearchDescriptionChars = 320;
        /// <summary>
        /// Written into the metadata and compared by IsCurrent and Status. Changing it makes every
        /// existing index count as stale, and Run then rebuilds it.
        /// </summary>
        internal const string SchemaVersion = "raven.gh.component-index.v1";

        // These are always available in Grasshopper.
        static readonly HashSet<string> NativeLibraries =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "curve components", "field components", "galapagos", "grasshopper", "io components",
                "legacy script components", "math components", "mesh components", "script components",
                "surface components", "transform components", "triangulation components", "vector components"
            };

        /// <summary>
        /// The name is trimmed and null becomes empty before the case-insensitive lookup, so "
        /// Grasshopper " is native and null is not. Native libraries sort ahead of plug-ins in the
        /// index, and ShapeCurrent enforces that order through the Plugin key.
        /// </summary>
        static bool IsNative(string library) { return NativeLibraries.Contains((library ?? "").Trim()); }

        /// <summary>
        /// Per-process cache of library names, keyed by library GUID. A failed or empty lookup is
        /// stored as null and is returned from the cache after that. Nothing in this file removes
        /// entries.
        /// </summary>
        static readonly Dictionary<Guid, string> LibraryNames = new Dictionary<Guid, string>();

        /// <summary>
        /// Active drops proxies whose LibraryGuid is in this set, so they are never indexed and are
        /// left out of the metadata count and signature.
        /// </summary>
        static readonly HashSet<Guid> ExcludedLibraries = new HashSet<Guid>
        {
            new Guid("f0471559-29e0-4ad5-b90b-29d6f9989ed7"),
            new Guid("9ad4c2c9-d6e5-230f-da3c-c249cee7f711")
        };

        /// <summary>
        /// Thrown when the exporter yields no node for a proxy that was instantiated. Build catches
        /// it separately, so the proxy goes to the unsupported list rather than the failures list,
        /// with its runtime type name kept in ObjectType.
        /// </summary>
        sealed class UnsupportedProxyException : Exception
        {
            internal UnsupportedProxyException(string objectType) : base("Object type is not represented by the canvas node exporter.") { ObjectType = objectType; }
            internal string ObjectType { get; }
        }

        /// <summary>
        /// Leaves the Plugin key out, rather than empty, when no library name is known.
        /// ShapeCurrent reads Plugin back, and a missing value counts as non-native for ordering.
        /// </summary>
        internal static void SetPrototypeLibrary(JObject node, string library)
        {
            if (!string.IsNullOrEmpty(library)) node["Plugin"] = library;
            else node.Remove("Plugin");
        }

        /// <summary>
        /// Expands one exported row into the three records written for each component. The
        /// prototype is a deep copy of the whole row with RecordType added first, so later edits to
        /// the row do not reach it. ShapeCurrent can regenerate the first two records from it to
        /// check that they agree.
        /// </summary>
        internal static IEnumerable<JObject> ComponentRecords(JObject row)
        {
            yield return SearchRecord(row);
            yield return SignatureRecord(row);
            var prototype = new JObject { ["RecordType"] = PrototypeType };
            foreach (var property in row.Properties()) prototype.Add(property.Name, property.Value.DeepClone());
            yield return prototype;
        }

        /// <summary>
        /// Example: a description "Adds  two\n\tnumbers " becomes "Adds two numbers". A blank or
        /// missing description leaves the key out, and Nickname is copied only when the row has
        /// one.
        /// </summary>
        static JObject SearchRecord(JObject row)
        {
            var record = new JObject { ["RecordType"] = SearchType, ["QualifiedName"] = row["QualifiedName"]?.DeepClone() };
            if (row["Nickname"] != null) record["Nickname"] = row["Nickname"].DeepClone();
            var description = Regex.Replace(row["Description"]?.ToString() ?? "", @"\s+", " ").Trim();
            if (description.Length > MaxSearchDescriptionChars) description = description.Substring(0, MaxSearchDescriptionChars);
            if (description.Length > 0) record["Description"] = description;
            return record;
        }

        /// <summary>
        /// Holds only the port names, in export order, so a search hit can show a component's
        /// inputs and outputs without loading the prototype.
        /// </summary>
        static JObject SignatureRecord(JObject row) { return new JObject
        {
            ["RecordType"] = SignatureType, ["QualifiedName"] = row["QualifiedName"]?.DeepClone(),
            ["Inputs"] = PortNames(row["Inputs"]), ["Outputs"] = PortNames(row["Outputs"])
        }; }

        /// <summary>
        /// Input that is not an array yields an empty array. Example:
        /// [{"Name":"A"},{"Name":""},{"NickName":"x"},"B"] gives ["A"], because entries that are
        /// not objects and empty or missing names are dropped.
        /// </summary>
        internal static JArray PortNames(JToken ports)
        {
            return new JArray((ports as JArray ?? new JArray()).OfType<JObject>().Select(port => port["Name"]?.ToString()).Where(name => !string.IsNullOrEmpty(name)));
        }

        /// <summary>
        /// Checks the index file line by line, without relying on the metadata. search and
        /// signature hold the pending records of the current component and are reset when its
        /// prototype arrives. previous holds the (native flag, name) key of the last prototype, for
        /// the sort-order check. A parse error, an unknown type, a record out of order or any
        /// mismatch returns false.
        /// </summary>
        internal static bool ShapeCurrent(string path, int? expectedRows)
        {
            int rows = 0, records = 0;
            JObject search = null, signature = null;
            (int Stability, string Name)? previous = null;
            try
            {
                foreach (var line in File.ReadLines(path))
                {
                    // Blank lines are skipped and do not count as records.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var record = JObject.Parse(line);
                    string type = (string)record["RecordType"];
                    switch (type)
                    {
                        case SearchType:
                            // A Search record may start a new component only after the previous
                            // triple is complete.
                            if (search != null || signature != null) return false;
                            string searchName = (string)record["QualifiedName"];
                            if (string.IsNullOrEmpty(searchName)) return false;
                            search = record;
                            break;
                        case SignatureType:
                            if (search == null || signature != null) return false;
                            // The Search branch already required a non-empty name, so this
                            // equality also rules out a missing name here.
                            if ((string)record["QualifiedName"] != (string)search["QualifiedName"]) return false;
                            if (!(record["Inputs"] is JArray inputs) || !(record["Outputs"] is JArray outputs)) return false;
                            // Signature ports must be plain name strings, the way PortNames writes
                            // them.
                            if (inputs.Concat(outputs).Any(token => token.Type != JTokenType.String)) return false;
                            signature = record;
                            break;
                        case PrototypeType:
                            if (search == null || signature == null) return false;
                            if ((string)record["QualifiedName"] != (string)search["QualifiedName"] ||
                                (string)record["QualifiedName"] != (string)signature["QualifiedName"]) return false;
                            // The stored Search and Signature records must be exactly what
                            // SearchRecord and SignatureRecord produce from this prototype. A
                            // changed truncation limit or record layout therefore makes files
                            // written under the old rules fail here.
                            if (!PrototypeShape(record) || !JToken.DeepEquals(search, SearchRecord(record)) ||
                                !JToken.DeepEquals(signature, SignatureRecord(record))) return false;
                            // The key follows Build's ordering: native libraries (0) before
                            // plug-ins (1), then names compared case-insensitively. Equal keys
                            // pass, because Build breaks such ties only by proxy GUID, and that
                            // GUID is stripped from the row.
                            var key = ((IsNative((string)record["Plugin"]) ? 0 : 1), (string)record["QualifiedName"] ?? "");
                            // Example: a native row after any plug-in row fails because 0 < 1.
                            // Within one group, "B.x" after "a.y" passes, while "a.y" after "B.x"
                            // fails, since the comparison ignores case.
                            if (previous != null && (key.Item1.CompareTo(previous.Value.Stability) < 0 ||
                                (key.Item1 == previous.Value.Stability &&
                                 StringComparer.OrdinalIgnoreCase.Compare(key.Item2, previous.Value.Name) < 0))) return false;
                            previous = key;
                            search = null; signature = null; rows++;
                            break;
                        default:
                            return false;
                    }
                    records++;
                }
            }
            catch { return false; }
            // The file must hold at least one component and end on a complete triple. An empty
            // file, or a trailing Search or Signature record, fails. When expectedRows is given,
            // the number of complete components must equal it.
            return rows > 0 && search == null && signature == null && records == rows * 3 && (!expectedRows.HasValue || rows == expectedRows.Value);
        }

        /// <summary>
        /// Rejects a prototype that still carries any key StripNoise removes, except ID, Groups and
        /// Tag, which are not checked here. A prototype without a non-empty QualifiedName or
        /// without a valid State archive also fails. Port State is optional but must be valid when
        /// present.
        /// </summary>
        static bool PrototypeShape(JObject row)
        {
            // The live exporter has a compact exact schema. Extra runtime
            // discriminator/wiring keys should force a current-schema rebuild.
            string[] rejected = { "Node", "KindGuid", "Subgraph", "Guid", "CanvasLocation", "Runtime", "Connections", "Connected", "Kind" };
            foreach (var key in rejected) if (row.Property(key) != null) return false;
            if (string.IsNullOrEmpty(row["QualifiedName"]?.ToString()) || !ArchiveRoot(row["State"])) return false;
            // Missing Inputs or Outputs count as empty, and port entries that are not objects are
            // ignored.
            foreach (var port in (row["Inputs"] as JArray ?? new JArray()).Concat(row["Outputs"] as JArray ?? new JArray()).OfType<JObject>())
            {
                foreach (var key in new[] { "KindGuid", "Guid", "Runtime", "Connections", "Connected", "Kind" }) if (port.Property(key) != null) return false;
                if (port["State"] != null && !ArchiveRoot(port["State"])) return false;
            }
            return true;
        }

        /// <summary>
        /// An archive node must be an object whose keys are limited to attributes, items and
        /// chunks. An empty object passes.
        /// </summary>
        static bool ArchiveRoot(JToken token)
        {
            var chunk = token as JObject;
            if (chunk == null || !chunk.Properties().All(property => property.Name == "attributes" || property.Name == "items" || property.Name == "chunks"))
                return false;
            return ArchiveTypesComplete(chunk);
        }

        /// <summary>
        /// Recurses through nested chunks. Every item must be an object with a non-blank type_code.
        /// An items or chunks value that is present but not an array fails; absent ones pass.
        /// Example: {"items":[{"type_code":""}]} fails, and {"chunks":[{}]} passes.
        /// </summary>
        static bool ArchiveTypesComplete(JObject chunk)
        {
            if (chunk["items"] != null && (!(chunk["items"] is JArray items) ||
                items.Any(item => !(item is JObject item1) || string.IsNullOrWhiteSpace((string)item1["type_code"]))))
                return false;
            if (chunk["chunks"] != null)
            {
                return chunk["chunks"] is JArray children && children.All(child => child is JObject child1 && ArchiveTypesComplete(child1));
            }
            return true;
        }

        /// <summary>
        /// Index files live in a gh folder under the installation Raven directory and are shared by
        /// all documents. Migration runs before the folder is created, so on first use the staged
        /// copy can be moved into place as a whole directory.
        /// </summary>
        static string IndexDirectory(RhinoDoc owner)
        {
            string directory = Path.Combine(CybeBexServer.ResolveInstallationRavenDirectory(), "gh");
            MigrateLegacyDocumentIndex(owner, directory);
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// Brings the three index files over from the document-specific root that
        /// RavenGhNativeDocument.Root returns. It does nothing when the cache already holds an
        /// index, when the source resolves to the same path (compared ignoring case), or when the
        /// source has no index file. Failures are swallowed, and the next path lookup tries again.
        /// </summary>
        static void MigrateLegacyDocumentIndex(RhinoDoc owner, string destination)
        {
            // Existing index files are copied through a staging directory
            // into the installation cache.
            if (File.Exists(Path.Combine(destination, IndexFiles[0]))) return;
            string source = RavenGhNativeDocument.Root(owner);
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination),
                              StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(Path.Combine(source, IndexFiles[0]))) return;
            // The stage sits next to the destination with a unique suffix. This keeps the later
            // Directory.Move inside one parent folder, and concurrent migrations do not share a
            // stage.
            string stage = destination + ".migrating-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                Directory.CreateDirectory(stage);
                // Files missing at the source are not copied, so an incomplete legacy set migrates
                // as far as it goes.
                foreach (var name in IndexFiles)
                {
                    var from = Path.Combine(source, name);
                    if (File.Exists(from)) File.Copy(from, Path.Combine(stage, name));
                }
                // The directory move publishes all copied files at once; once the cache directory
                // exists (every IndexDirectory call creates it), the files are moved into it one by
                // one. Source files are deleted only after the move succeeds, and each delete
                // failure is ignored so one locked file does not abort the rest.
                if (!Directory.Exists(destination)) Directory.Move(stage, destination);
                else
                    foreach (var name in IndexFiles)
                        if (File.Exists(Path.Combine(stage, name)))
                            FrameworkCompatibility.replace_file(Path.Combine(stage, name), Path.Combine(destination, name));
                foreach (var name in IndexFiles)
                {
                    try { File.Delete(Path.Combine(source, name)); } catch { }
                }
            }
            catch { }
            finally { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } }
        }

        /// <summary>
        /// Every call goes through IndexDirectory, so resolving the path also runs the migration
        /// check and creates the cache folder.
        /// </summary>
        internal static string IndexPath(RhinoDoc owner)
        {
            return Path.Combine(IndexDirectory(owner), "component-index.jsonl");
        }

        /// <summary>Read-only path accessor for component-generation guards.</summary>
        public static string IndexPathForDocument(RhinoDoc owner)
        {
            return IndexPath(owner);
        }

        /// <summary>
        /// Sidecar file holding the schema version, proxy signature, counts and updatedAt. Build
        /// writes it after the index file is in place.
        /// </summary>
        static string MetaPath(RhinoDoc owner)
        {
            return Path.Combine(IndexDirectory(owner), "component-index.meta.json");
        }

        /// <summary>
        /// Sidecar file listing every export failure and unsupported proxy from the last build,
        /// written indented.
        /// </summary>
        static string DiagnosticsPath(RhinoDoc owner)
        {
            return Path.Combine(IndexDirectory(owner), "component-index.failures.json");
        }

        /// <summary>
        /// Entry point for the index command. refresh forces a rebuild; otherwise the cached file
        /// is reused only when IsCurrent agrees. A component server that is not ready, or any
        /// exception, becomes a failure result carrying its message.
        /// </summary>
        internal static RavenNativeResult Run(RhinoDoc owner, JsonElement args)
        {
            try
            {
                var proxies = ReadyProxies(out var warning);
                if (proxies == null) return RavenNativeResult.Failure(warning);
                bool refresh = RavenGhNativeDocument.Bool(args, "refresh");
                return IndexResult(!refresh && IsCurrent(owner, proxies) ? CachedReport(owner) : Build(owner, proxies));
            }
            catch (Exception ex)
            {
                return RavenNativeResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Turns a Build summary or a cached report into the command result. Zero components is
        /// reported as a failure with code 1 that still carries the payload. Omitted counts are
        /// added only for fresh builds, and missing counters default to 0.
        /// </summary>
        static RavenNativeResult IndexResult(JObject report)
        {
            bool cached = (bool?)report["cached"] == true;
            // A report with no components value is not treated as empty, because comparing null
            // with 0 gives false.
            bool empty = (int?)report["components"] == 0;
            var payload = new JObject
            {
                ["ok"] = !empty,
                ["path"] = report["path"],
                ["components"] = report["components"],
                ["cached"] = cached
            };
            if (empty) payload["error"] = "No component prototypes could be indexed. Inspect the index diagnostics before creating components.";
            if (!cached)
            {
                payload["omittedComponents"] = new JObject
                {
                    ["errors"] = (int?)report["indexFailureCount"] ?? 0,
                    ["unsupported"] = (int?)report["skippedUnsupported"] ?? 0,
                    ["obsolete"] = (int?)report["obsoleteSkipped"] ?? 0
                };
                if (report["indexDiagnosticsPath"] != null) payload["diagnosticsPath"] = report["indexDiagnosticsPath"];
            }
            // The Newtonsoft payload is parsed again as System.Text.Json. The root element is
            // cloned because the JsonDocument is disposed when this block ends.
            using (var document = JsonDocument.Parse(payload.ToString(Formatting.None)))
            {
                return empty ? RavenNativeResult.Failure((string)payload["error"], 1, document.RootElement.Clone())
                    : RavenNativeResult.FromPayload(document.RootElement.Clone());
            }
        }

        /// <summary>
        /// Returns the second of two snapshots taken 250 ms apart. It returns null with a reason
        /// when no editor or canvas exists, when either snapshot is empty, or when their counts
        /// differ.
        /// </summary>
        static List<IGH_ObjectProxy> ReadyProxies(out string warning)
        {
            if (Instances.DocumentEditor == null && Instances.ActiveCanvas == null)
            {
                warning = "Grasshopper editor is not ready yet.";
                return null;
            }
            var proxies = Instances.ComponentServer.ObjectProxies
                .Cast<IGH_ObjectProxy>().ToList();
            if (proxies.Count == 0)
            {
                warning = "Grasshopper component server has no loaded proxies yet.";
                return null;
            }

            // Grasshopper library discovery is asynchronous. The SDK has no
            // initialization event; observe a short quiet period and reject a
            // snapshot whose proxy count disagrees with the next SDK observation.
            Thread.Sleep(250);
            var second = Instances.ComponentServer.ObjectProxies
                .Cast<IGH_ObjectProxy>().ToList();
            if (second.Count == 0)
            {
                warning = "Grasshopper component server has no loaded proxies yet.";
                return null;
            }
            // Only the counts are compared, so replacing proxies while keeping the same total
            // passes.
            if (proxies.Count != second.Count)
            {
                warning = "Grasshopper component server is still loading proxies.";
                return null;
            }
            warning = null;
            return second;
        }

        /// <summary>
        /// Either the proxy's own flag or a name containing "obsolete", in any case, marks it. An
        /// exception from either probe is ignored, so a proxy whose properties throw counts as not
        /// obsolete.
        /// </summary>
        static bool Obsolete(IGH_ObjectProxy proxy)
        {
            try { if (proxy.Obsolete) return true; } catch { }
            try { return (proxy.Desc.Name ?? "").IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        static bool Excluded(IGH_ObjectProxy proxy)
        {
            try { return ExcludedLibraries.Contains(proxy.LibraryGuid); }
            catch { return false; }
        }

        /// <summary>
        /// Keeps proxies that are neither obsolete nor in an excluded library. A proxy that throws
        /// during the check is dropped.
        /// </summary>
        static List<IGH_ObjectProxy> Active(IEnumerable<IGH_ObjectProxy> proxies)
        {
            return proxies.Where(proxy => {
                try { return !Obsolete(proxy) && !Excluded(proxy); } catch { return false; }
            }).ToList();
        }

        /// <summary>
        /// Example: category "Maths", subcategory "Operators" and name "Addition" give
        /// "Maths.Operators.Addition". The value can repeat across proxies: Build breaks ties by
        /// GUID, and MeasureNewPlacementBodies skips names that are ambiguous.
        /// </summary>
        static string QualifiedName(IGH_ObjectProxy proxy)
        {
            return string.Join(".", new[] { proxy.Desc.Category, proxy.Desc.SubCategory, proxy.Desc.Name });
        }

        /// <summary>
        /// Looks up the loaded assembly name once for each library GUID. Failed lookups and unknown
        /// assemblies are cached as null; callers turn that into an empty plugin string or leave
        /// the Plugin key out.
        /// </summary>
        static string LibraryName(IGH_ObjectProxy proxy)
        {
            if (LibraryNames.TryGetValue(proxy.LibraryGuid, out var cached)) return cached;
            string library;
            try { library = Instances.ComponentServer.FindAssembly(proxy.LibraryGuid)?.Name; }
            catch { library = null; }
            LibraryNames[proxy.LibraryGuid] = library;
            return library;
        }

        /// <summary>
        /// Fingerprints the set of active proxies with one object per proxy: GUID, library GUID,
        /// library name and qualified name. The objects are sorted by name ignoring case, then by
        /// GUID ordinally, so server enumeration order does not affect the input. Non-ASCII
        /// characters are escaped before the text goes to digest_prefix with length 32. Adding,
        /// removing or renaming any active proxy changes that input.
        /// </summary>
        static string ProxySignature(IEnumerable<IGH_ObjectProxy> proxies)
        {
            var keys = Active(proxies).Select(proxy => new JObject
            {
                ["guid"] = proxy.Guid.ToString(),
                ["libraryGuid"] = proxy.LibraryGuid.ToString(),
                ["plugin"] = LibraryName(proxy) ?? "",
                ["qualifiedName"] = QualifiedName(proxy)
            }).OrderBy(row => (string)row["qualifiedName"], StringComparer.OrdinalIgnoreCase)
              .ThenBy(row => (string)row["guid"], StringComparer.Ordinal).ToList();
            return FrameworkCompatibility.digest_prefix(JsonConvert.SerializeObject(
                keys, new JsonSerializerSettings {
                    Formatting = Formatting.None, StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
                }), 32);
        }

        /// <summary>
        /// count is the number of active proxies, while proxyCount also includes obsolete and
        /// excluded ones. Build adds rowCount and recordCount once the number of exported
        /// components is known.
        /// </summary>
        static JObject Metadata(IEnumerable<IGH_ObjectProxy> proxies)
        {
            var all = proxies.ToList();
            return new JObject {
                ["meta"] = true, ["schemaVersion"] = SchemaVersion,
                ["count"] = Active(all).Count, ["proxyCount"] = all.Count,
                ["signature"] = ProxySignature(all)
            };
        }

        /// <summary>
        /// The index counts as current only when the file exists, the metadata schema matches, the
        /// stored active count and signature equal the ones computed now, and the file passes
        /// ShapeCurrent. rowCount is preferred over count for the shape check because export
        /// failures make it smaller; metadata without rowCount falls back to count.
        /// </summary>
        static bool IsCurrent(RhinoDoc owner, List<IGH_ObjectProxy> proxies)
        {
            string path = IndexPath(owner);
            if (!File.Exists(path)) return false;
            try
            {
                var meta = RavenGhNativeDocument.ReadObject(MetaPath(owner)) ?? new JObject();
                var expected = Metadata(proxies);
                return (bool?)meta["meta"] == true &&
                    (string)meta["schemaVersion"] == SchemaVersion &&
                    (int?)meta["count"] == (int?)expected["count"] &&
                    (string)meta["signature"] == (string)expected["signature"] &&
                    ShapeCurrent(path, (int?)meta["rowCount"] ?? (int?)meta["count"]);
            }
            catch { return false; }
        }

        /// <summary>
        /// Reports from the metadata alone, without reopening the index. components is the exported
        /// row count when stored, otherwise the active count.
        /// </summary>
        static JObject CachedReport(RhinoDoc owner)
        {
            var meta = RavenGhNativeDocument.ReadObject(MetaPath(owner)) ?? new JObject();
            return new JObject
            {
                ["path"] = RavenGhNativeDocument.Posix(IndexPath(owner)),
                ["cached"] = true,
                ["components"] = meta["rowCount"] ?? meta["count"],
                ["installedComponents"] = meta["count"],
                ["updatedAt"] = meta["updatedAt"],
                ["schemaVersion"] = meta["schemaVersion"]
            };
        }

        /// <summary>
        /// Without verifySignature, only the metadata header and the file shape are checked, and
        /// current stays null, so the proxies are never read. With it, IsCurrent compares against
        /// the server's proxies straight away, without the stability wait in ReadyProxies. Any
        /// exception gives a null current and the message as the warning.
        /// </summary>
        internal static JObject Status(RhinoDoc owner, bool verifySignature)
        {
            string path = IndexPath(owner);
            var meta = RavenGhNativeDocument.ReadObject(MetaPath(owner)) ?? new JObject();
            bool exists = File.Exists(path);
            var report = new JObject { ["path"] = RavenGhNativeDocument.Posix(path), ["exists"] = exists };
            if (meta.HasValues)
            {
                report["components"] = meta["rowCount"] ?? meta["count"];
                report["installedComponents"] = meta["count"];
                report["updatedAt"] = meta["updatedAt"];
                report["schemaVersion"] = meta["schemaVersion"];
            }
            if (!exists)
            {
                report["current"] = false;
                report["warning"] = "Component index does not exist. Run `ravengh index`.";
                return report;
            }
            try
            {
                if (verifySignature)
                {
                    bool current = IsCurrent(owner, Instances.ComponentServer.ObjectProxies.Cast<IGH_ObjectProxy>().ToList());
                    report["current"] = current;
                    report["usable"] = current;
                    report["verification"] = "full-installed-signature";
                }
                else
                {
                    bool usable = (bool?)meta["meta"] == true &&
                        (string)meta["schemaVersion"] == SchemaVersion &&
                        ShapeCurrent(path, (int?)meta["rowCount"] ?? (int?)meta["count"]);
                    report["usable"] = usable;
                    report["current"] = null;
                    report["verification"] = "file-schema-shape";
                    report["signatureCheck"] = "deferred-to-ravengh-index";
                }
                // When the index is not usable, current is set to false in both modes, which
                // replaces the null left by the unverified branch.
                if ((bool?)report["usable"] == true) report["cached"] = true;
                else { report["current"] = false; report["warning"] = verifySignature ? "Component index does not match the installed components or has an invalid schema. Run `ravengh index`." : "Component index metadata or records have an invalid/incomplete schema. Run `ravengh index`."; }
            }
            catch (Exception ex)
            {
                report["current"] = null;
                report["warning"] = ex.Message;
            }
            return report;
        }

        /// <summary>
        /// Serializes Status compactly. By default it skips the proxy signature check.
        /// </summary>
        public static string StatusJson(RhinoDoc owner, bool verifySignature = false)
        {
            return Status(owner, verifySignature).ToString(Formatting.None);
        }

        /// <summary>
        /// Fresh-document exporter used for complete component prototypes.
        /// Tabs, notes, and groups must not be embedded in every component.
        /// </summary>
        public static string ExportFreshPrototypeJson(IGH_ObjectProxy proxy)
        {
            // Returns null when the proxy cannot be instantiated or added to a document. Exporter
            // errors come back as exceptions.
            return ExportFreshPrototype(proxy)?.ToString(Formatting.None);
        }

        /// <summary>
        /// Fills in prototype geometry for newly placed nodes that were written
        /// without it.
        /// </summary>
        internal static void MeasureNewPlacementBodies(JObject canvas, JObject previous)
        {
            var existing = new HashSet<string>(((previous?["Nodes"] as JArray ?? new JArray())
                .OfType<JObject>().Select(n => (string)n["ID"] ?? "")));
            var prototype = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            var proxies = Active(Instances.ComponentServer.ObjectProxies.Cast<IGH_ObjectProxy>().ToList());
            foreach (var node in (canvas["Nodes"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if (node["Geometry"] is JObject) continue;
                if (existing.Contains((string)node["ID"] ?? "")) continue;
                string name = (string)node["QualifiedName"];
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (!prototype.TryGetValue(name, out var placement))
                {
                    var matches = proxies.Where(p => string.Equals(QualifiedName(p), name, StringComparison.OrdinalIgnoreCase)).ToList();
                    placement = matches.Count == 1 ? ExportFreshPrototype(matches[0])?["Geometry"] : null;
                    prototype[name] = placement;
                }
                // Each node gets its own deep copy, so later edits to one node do not change the
                // cached prototype or other nodes.
                if (placement is JObject) node["Geometry"] = placement.DeepClone();
            }
        }

        /// <summary>
        /// Rebuilds all three files. Readiness is checked again, and a server that is not ready
        /// throws, which Run reports as a failure. Proxies are written native first, then by
        /// qualified name, then by GUID, which is the order ShapeCurrent checks. The index is
        /// written to a .tmp file, which then replaces the real path; the metadata and diagnostics
        /// are written after that.
        /// </summary>
        static JObject Build(RhinoDoc owner, List<IGH_ObjectProxy> proxies)
        {
            string unavailable;
            if (ReadyProxies(out unavailable) == null)
                throw new InvalidOperationException(unavailable);
            var stopwatch = Stopwatch.StartNew();
            var active = Active(proxies).OrderBy(proxy => IsNative(LibraryName(proxy)) ? 0 : 1)
                .ThenBy(QualifiedName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(proxy => proxy.Guid.ToString(), StringComparer.OrdinalIgnoreCase).ToList();
            string path = IndexPath(owner);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";

            string updatedAt = RavenGhNativeDocument.UtcNow();
            // The metadata uses the caller's proxy list. The readiness recheck above only decides
            // whether the build runs.
            var metadata = Metadata(proxies);
            metadata["updatedAt"] = updatedAt;
            int indexed = 0;
            var failures = new JArray();
            var unsupported = new JArray();
            using (var writer = new StreamWriter(temp, false, new UTF8Encoding(false)))
            {
                foreach (var proxy in active)
                {
                    try
                    {
                        // A null row means the object could not be emitted or added to a document,
                        // and it goes to failures. Unsupported proxies and exporter errors arrive
                        // as exceptions below. Each of these leaves the proxy out of the file, so
                        // rowCount can be less than count.
                        var row = IndexRow(proxy);
                        if (row == null)
                        {
                            failures.Add(new JObject { ["QualifiedName"] = QualifiedName(proxy), ["Error"] = "Could not instantiate/export node." });
                            continue;
                        }
                        foreach (var record in ComponentRecords(row)) writer.WriteLine(record.ToString(Formatting.None));
                        indexed++;
                    }
                    catch (UnsupportedProxyException ex)
                    {
                        var entry = new JObject { ["QualifiedName"] = QualifiedName(proxy), ["Reason"] = ex.Message, ["ObjectType"] = ex.ObjectType };
                        try { entry["ProxyKind"] = proxy.Kind.ToString(); }
                        catch { }
                        unsupported.Add(entry);
                    }
                    catch (Exception ex)
                    {
                        failures.Add(new JObject { ["QualifiedName"] = QualifiedName(proxy), ["Error"] = ex.Message });
                    }
                }
            }
            FrameworkCompatibility.replace_file(temp, path);
            // rowCount records what was actually written, and it is the row count ShapeCurrent
            // later expects. Each row is three records.
            metadata["rowCount"] = indexed;
            metadata["recordCount"] = indexed * 3;
            RavenGhNativeDocument.WriteJson(MetaPath(owner), metadata, Formatting.None);
            var report = new JObject
            {
                ["schemaVersion"] = SchemaVersion,
                ["updatedAt"] = updatedAt,
                ["indexFailureCount"] = failures.Count,
                ["skippedUnsupportedCount"] = unsupported.Count,
                ["indexFailures"] = failures,
                ["skippedUnsupported"] = unsupported
            };
            RavenGhNativeDocument.WriteJson(DiagnosticsPath(owner), report, Formatting.Indented);
            var summary = new JObject
            {
                ["path"] = RavenGhNativeDocument.Posix(path),
                ["components"] = indexed,
                ["updatedAt"] = updatedAt,
                ["buildMs"] = Math.Round(stopwatch.Elapsed.TotalMilliseconds),
                ["indexDiagnosticsPath"] = RavenGhNativeDocument.Posix(DiagnosticsPath(owner)),
                ["cached"] = false
            };
            // The summary carries only the first 12 failures; the diagnostics file holds all of
            // them.
            if (failures.Count > 0)
            {
                summary["indexFailures"] = new JArray(failures.Take(12).Select(token => token.DeepClone()));
                summary["indexFailureCount"] = failures.Count;
            }
            if (unsupported.Count > 0) summary["skippedUnsupported"] = unsupported.Count;
            // This difference also counts excluded-library proxies, since Active drops both kinds.
            int obsolete = proxies.Count - active.Count;
            if (obsolete > 0) summary["obsoleteSkipped"] = obsolete;
            return summary;
        }

        static readonly string[] IndexFiles = { "component-index.jsonl", "component-index.meta.json", "component-index.failures.json" };

        /// <summary>
        /// Adds search fields to a fresh prototype: the qualified name, the description (left out
        /// if reading it throws), a nickname only when it differs from the name, and the library as
        /// Plugin.
        /// </summary>
        static JObject IndexRow(IGH_ObjectProxy proxy)
        {
            var row = ExportFreshPrototype(proxy);
            if (row == null) return null;
            row["QualifiedName"] = QualifiedName(proxy);
            try { row["Description"] = proxy.Desc.Description ?? ""; }
            catch { }
            try
            {
                // NickName defaults to Name, not a title/description.
                var nickname = proxy.Desc.NickName ?? "";
                if (nickname.Length > 0 && nickname != proxy.Desc.Name)
                    row["Nickname"] = nickname;
            }
            catch { }
            SetPrototypeLibrary(row, LibraryName(proxy));
            return row;
        }

        /// <summary>
        /// Instantiate a detached registered proxy and strip all graph data.
        /// Only the canvas node shape is kept as a reusable prototype.
        /// </summary>
        static JObject ExportFreshPrototype(IGH_ObjectProxy proxy)
        {
            // A throwaway GH_Document holds the emitted object, so the exporter sees it alone,
            // with no links or other nodes. The document is disposed after the export. Only the
            // first exported node is kept. When there are no nodes, UnsupportedProxyException is
            // thrown with the object's runtime type name.
            using (var document = new GH_Document())
            {
                var instance = Instances.ComponentServer.EmitObject(proxy.Guid);
                if (instance == null || !document.AddObject(instance, false, int.MaxValue)) return null;
                var exported = JObject.Parse(new IgniteCanvasService(RavenObjectStore.For(document)).ExportPrototypeToJson(document));
                if (exported["error"] != null) throw new InvalidOperationException(exported["error"].ToString());
                var nodes = exported["Nodes"] as JArray;
                if (nodes == null || nodes.Count == 0)
                    throw new UnsupportedProxyException(instance.GetType().FullName ?? instance.GetType().Name);
                var row = (JObject)nodes[0].DeepClone();
                row["QualifiedName"] = QualifiedName(proxy);
                StripNoise(row);
                return row;
            }
        }

        /// <summary>
        /// Removes per-instance and graph keys from the node and its ports, in place. This list
        /// must cover every key PrototypeShape rejects; otherwise every freshly built index would
        /// fail ShapeCurrent and be rebuilt on each Run.
        /// </summary>
        static void StripNoise(JObject node)
        {
            // Runtime and graph attachment keys are kept out of the search asset.
            string[] rejected = { "ID", "Node", "KindGuid", "Subgraph", "Guid", "CanvasLocation", "Runtime", "Connections", "Connected", "Kind", "Groups", "Tag" };
            foreach (var key in rejected)
                node.Remove(key);
            foreach (var port in (node["Inputs"] as JArray ?? new JArray()).Concat(node["Outputs"] as JArray ?? new JArray()).OfType<JObject>())
            {
                foreach (var key in new[] { "KindGuid", "Guid", "Runtime", "Connections", "Connected", "Kind" })
                    port.Remove(key);
            }
        }
    }
}
