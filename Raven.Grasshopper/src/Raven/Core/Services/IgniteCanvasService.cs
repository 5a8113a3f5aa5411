/*
 * Exports a Grasshopper document as a JSON canvas tagged raven.canvas.v1 and applies such canvases
 * back to a document. Export runs store cleanup, builds the canvas dictionary, then adds
 * ArchiveHash and GraphHash computed over that dictionary. Import parses the JSON and checks the
 * root shape, schema version, solve state, document identity and unresolved nodes. It then either
 * rebuilds the whole document or imports incrementally, and returns a dictionary of status fields.
 * ApplyFromJson wraps import in an authoring lease that is released at once when the result
 * reports mutated as false or the import throws, and otherwise stays held until EndAuthoring.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;

namespace Raven.Core.Services
{
    public partial class IgniteCanvasService
    {
        /// <summary>
        /// Import compares the incoming SchemaVersion to this value with an ordinal, case-sensitive
        /// match, so any other spelling is rejected.
        /// </summary>
        private const string CanvasSchemaVersion = "raven.canvas.v1";
        private const int MaxDataTreeBranches = 8;
        private const int MaxDataTreeItemsPerBranch = 16;
        private const int PreviewSampleLimit = 50;
        private const int PreviewDistinctLimit = 3;
        private const int MaxClusterDepth = 6;
        private const string RavenIdsKey = "raven.ids";
        private const string RavenGroupIdsKey = "raven.group.ids";
        private const string RavenTagsKey = "raven.tags";
        private const string RavenPositionsKey = "raven.lpos";
        private readonly RavenObjectStore _store;
        /// <summary>
        /// True only while ExportPrototypeToJson runs, so canvas building can tell a prototype
        /// export from a normal one.
        /// </summary>
        private bool _exportingDefaultPrototype;

        public IgniteCanvasService(RavenObjectStore store)
        {
            // A null store is rejected here, so every other method can use _store without a null
            // check.
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public string ExportToJson(GH_Document doc)
        {
            // Defaults to the non-compact canvas form.
            return ExportToJson(doc, false);
        }

        public string ExportPrototypeToJson(GH_Document doc)
        {
            // The flag is set before the export starts, and the finally block clears it again even
            // if the export throws.
            _exportingDefaultPrototype = true;
            try
            {
                return ExportToJson(doc, false);
            }
            finally
            {
                _exportingDefaultPrototype = false;
            }
        }

        public string ExportToJson(GH_Document doc, bool compact)
        {
            // A null document produces a JSON error object instead of an exception, so callers
            // always get parseable JSON back.
            if (doc == null)
            {
                return JsonConvert.SerializeObject(new { error = "No active Grasshopper document found." });
            }

            _store.Cleanup();

            Dictionary<string, object> canvas = BuildCanvas(doc, 0, compact);
            // ArchiveHash is added before GraphHash is computed, so the second hash sees a
            // dictionary that already holds the first. The rebuild path uses the same order, so
            // the rebuilt hashes can be compared with the incoming ones.
            canvas["ArchiveHash"] = ComputeArchiveHash(canvas);
            canvas["GraphHash"] = ComputeGraphHash(canvas);

            // Output is always indented; the compact flag only changes what BuildCanvas puts into
            // the canvas.
            return JsonConvert.SerializeObject(canvas, Newtonsoft.Json.Formatting.Indented);
        }

        internal JObject ExportSnapshot(GH_Document doc)
        {
            _store.Cleanup();
            // Snapshots always use the compact canvas and, unlike ExportToJson, do not check the
            // document for null.
            Dictionary<string, object> canvas = BuildCanvas(doc, 0, true);
            canvas["ArchiveHash"] = ComputeArchiveHash(canvas);
            canvas["GraphHash"] = ComputeGraphHash(canvas);
            return JObject.FromObject(canvas);
        }

        /// <summary>
        /// Imports an already parsed proposal with no rebuilt canvas, no full solve and no
        /// recovery. The snapshot is filled only if ImportParsed invokes the callback, which the
        /// full-rebuild path and every early failure never do, so RebuiltCanvas can be null.
        /// </summary>
        internal (JObject Result, JObject RebuiltCanvas) ImportPrepared(GH_Document doc, JObject proposal, JObject verifiedLive)
        {
            JObject snapshot = null;
            Dictionary<string, object> result = ImportParsed(doc, proposal, false, false, false, verifiedLive, canvas => snapshot = JObject.FromObject(canvas));
            return (JObject.FromObject(result), snapshot);
        }

        public string ImportFromJson(GH_Document doc, string json, bool includeRebuiltCanvas)
        {
            // Same as the longer overload with fullSolve and recoveryFullRebuild both false.
            return JsonConvert.SerializeObject(ImportToObject(doc, json, includeRebuiltCanvas, false, false), Newtonsoft.Json.Formatting.Indented);
        }

        public string ImportFromJson(GH_Document doc, string json, bool includeRebuiltCanvas, bool fullSolve, bool recoveryFullRebuild)
        {
            return JsonConvert.SerializeObject(ImportToObject(doc, json, includeRebuiltCanvas, fullSolve, recoveryFullRebuild), Newtonsoft.Json.Formatting.Indented);
        }

        public string ApplyFromJson(GH_Document doc, string json, string runDirectory)
        {
            // Uses an owner PID of 0.
            return ApplyFromJson(doc, json, runDirectory, 0);
        }

        public string ApplyFromJson(GH_Document doc, string json, string runDirectory, int ownerPid)
        {
            // Solve state is checked before the lease is acquired, so a busy document returns
            // failure without taking the lease.
            string blocked = doc.SolutionDepth > 0 ? "Grasshopper is already solving this document." : null;
            if (blocked != null)
            {
                return JsonConvert.SerializeObject(new { status = "failed", mutated = false, error = blocked });
            }

            RavenGhAuthoring.Acquire(doc, runDirectory, ownerPid);
            try
            {
                // Runs with calculate false, so no solve is started and ImportParsed only checks
                // SolutionDepth.
                Dictionary<string, object> result = ImportToObject(doc, json, false, false, false, false);
                // The lease is released only when mutated is present and false. If mutated is true
                // or missing, the lease stays held until EndAuthoring is called.
                if (result.TryGetValue("mutated", out object mutated) && mutated is bool changed && !changed)
                {
                    RavenGhAuthoring.Release(doc);
                }
                return JsonConvert.SerializeObject(result);
            }
            catch
            {
                // Releases the lease before rethrowing, so an import exception never leaves the
                // document locked.
                RavenGhAuthoring.Release(doc);
                throw;
            }
        }

        public void EndAuthoring(GH_Document doc)
        {
            RavenGhAuthoring.Release(doc);
        }

        /// <summary>
        /// Each input problem (null document, blank JSON, parse error) is returned as a failed
        /// result dictionary instead of being thrown.
        /// </summary>
        private Dictionary<string, object> ImportToObject(GH_Document doc, string json, bool includeRebuiltCanvas, bool fullSolve, bool recoveryFullRebuild, bool calculate = true)
        {
            if (doc == null)
            {
                return new Dictionary<string, object>
                {
                    ["status"] = "failed",
                    ["error"] = "No active Grasshopper document found."
                };
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, object>
                {
                    ["status"] = "failed",
                    ["error"] = "Ignite JSON cannot be empty."
                };
            }

            JToken token;
            try
            {
                token = JToken.Parse(json);
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object>
                {
                    ["status"] = "failed",
                    ["error"] = "Invalid JSON: " + ex.Message
                };
            }

            return ImportParsed(doc, token, includeRebuiltCanvas, fullSolve, recoveryFullRebuild, verifiedLive: null, captureSnapshot: null, calculate: calculate);
        }

        private Dictionary<string, object> ImportParsed(
            GH_Document doc,
            JToken parsedToken,
            bool includeRebuiltCanvas,
            bool fullSolve,
            bool recoveryFullRebuild,
            JObject verifiedLive = null,
            Action<Dictionary<string, object>> captureSnapshot = null,
            bool calculate = true)
        {
            // Times the decode-and-validate phase. That timing is reported only on the incremental
            // path.
            var total = Stopwatch.StartNew();

            // An array root gets its own message that names the fields a canvas object must hold.
            if (parsedToken.Type == JTokenType.Array)
            {
                return new Dictionary<string, object>
                {
                    ["status"] = "failed",
                    ["error"] = "Input JSON root is an array. Ignite import expects a canvas object with SchemaVersion, DocumentGuid, Nodes, and Groups."
                };
            }

            if (parsedToken.Type != JTokenType.Object)
            {
                return new Dictionary<string, object>
                {
                    ["status"] = "failed",
                    ["error"] = "Input JSON root is not an object. Ignite import expects a canvas object."
                };
            }

            // A missing SchemaVersion reads as null and fails this check, just like a wrong value.
            if (!string.Equals(((JObject)parsedToken).Value<string>("SchemaVersion"), CanvasSchemaVersion, StringComparison.Ordinal))
            {
                return new Dictionary<string, object>
                { ["status"] = "failed", ["mutated"] = false, ["error"] = "Canvas SchemaVersion must be raven.canvas.v1." };
            }

            IgniteCanvasModel incoming;
            try
            {
                // Any deserialization exception is turned into a failed result instead of
                // escaping.
                incoming = parsedToken.ToObject<IgniteCanvasModel>();
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object>
                {
                    ["status"] = "failed",
                    ["error"] = "Invalid Ignite JSON: " + ex.Message
                };
            }

            if (incoming == null)
            {
                return new Dictionary<string, object>
                {
                    ["status"] = "failed",
                    ["error"] = "Ignite JSON deserialized to null."
                };
            }

            // With calculate set, the full solve-state blocker check applies. Without it, only an
            // active solution (SolutionDepth > 0) blocks the import.
            string blocker = calculate ? RavenGhSolveState.Blocker(doc) : doc.SolutionDepth > 0 ? "Grasshopper is already solving this document." : null;
            if (blocker != null)
            {
                return new Dictionary<string, object>
                {
                    ["status"] = "failed", ["mutated"] = false, ["error"] = blocker,
                    ["solveTriggered"] = false, ["solveCompleted"] = false
                };
            }

            // Groups are ignored here, so a document that holds only groups is treated as empty
            // and is fully rebuilt.
            bool hasBusinessObjects = doc.Objects.Any(obj => !(obj is GH_Group));
            // The document identity is checked only when the document has non-group objects,
            // recovery is off and the incoming DocumentGuid is not blank. The match ignores case.
            // For example, a blank DocumentGuid skips the check entirely.
            if (hasBusinessObjects && !recoveryFullRebuild && !string.IsNullOrWhiteSpace(incoming.DocumentGuid))
            {
                if (!string.Equals(incoming.DocumentGuid, doc.DocumentID.ToString(), StringComparison.OrdinalIgnoreCase))
                    return new Dictionary<string, object> { ["status"] = "failed", ["mutated"] = false, ["error"] = "Canvas DocumentGuid does not match the active Grasshopper document; export the active document again or explicitly use recoveryFullRebuild.", ["requestedDocumentGuid"] = incoming.DocumentGuid, ["actualDocumentGuid"] = doc.DocumentID.ToString() };
            }
            // Runs before any branch that changes the document, so a validation failure always
            // reports mutated as false.
            string validationError = ValidateUnresolvedNodes(doc, incoming, recoveryFullRebuild);
            if (validationError != null)
            {
                return new Dictionary<string, object>
                {
                    ["status"] = "failed", ["mutated"] = false, ["error"] = validationError
                };
            }

            // Recovery mode or an empty document takes the full-rebuild path. Every other case is
            // imported incrementally against the existing objects.
            if (recoveryFullRebuild || !hasBusinessObjects)
                return ImportByFullRebuild(doc, incoming, includeRebuiltCanvas, fullSolve, recoveryFullRebuild, calculate);

            double decodeAndValidateMs = total.Elapsed.TotalMilliseconds;
            Dictionary<string, object> result = ImportIncrementally(doc, incoming, includeRebuiltCanvas, fullSolve, calculate, verifiedLive, captureSnapshot);
            // The decode timing is added only when the incremental result carries a timingsMs
            // entry of type Dictionary<string, double>.
            if (result.TryGetValue("timingsMs", out object timings) && timings is Dictionary<string, double> values)
                values["decodeAndValidate"] = decodeAndValidateMs;
            return result;
        }

        private Dictionary<string, object> ImportByFullRebuild(GH_Document doc, IgniteCanvasModel incoming, bool includeRebuiltCanvas, bool fullSolve, bool recoveryFullRebuild, bool calculate)
        {
            // Clear existing Raven metadata first so we don't accumulate stale entries across
            // repeated rebuilds.
            ResetRavenMetadata(doc);

            // DocumentGuidSet records whether the incoming DocumentGuid could be applied to the
            // document.
            var context = new ImportContext(doc, RavenObjectStore.For(doc))
            {
                DocumentGuidSet = TrySetDocumentGuid(doc, incoming.DocumentGuid)
            };

            bool previousEnabled = doc.Enabled;
            // The document stays disabled while it is cleared and refilled, and the finally block
            // restores the earlier Enabled value even if the import throws.
            doc.Enabled = false;
            try
            {
                ClearDocument(doc);
                ImportCanvasIntoDocument(incoming, context);
            }
            finally
            {
                doc.Enabled = previousEnabled;
            }

            context.Store.Cleanup();

            // Every active object in the rebuilt document is expired without an immediate
            // recompute, so that a single solve can follow.
            var expired = doc.Objects.OfType<IGH_ActiveObject>().ToList();
            foreach (IGH_ActiveObject obj in expired)
            {
                obj.ExpireSolution(false);
            }

            bool solveTriggered = false;
            // This count of incomplete objects is what gets reported when no solve runs. When a
            // solve does run, Solve overwrites it through its out parameter.
            int unfinishedObjects = expired.Count(obj => !RavenGhSolveState.IsComplete(obj));
            // A solve is attempted only when calculate is set and no node, param, connection or
            // group failure was recorded. The second argument is true if at least one expired
            // object is unlocked.
            string solveError = calculate && !HasImportFailures(context)
                ? RavenGhSolveState.Solve(doc, expired.Any(obj => !obj.Locked), out solveTriggered, out unfinishedObjects)
                : null;

            // Caches are invalidated and the store cleaned before the canvas is rebuilt, so the
            // reported hashes describe the document after the import.
            _store.InvalidateCaches();

            _store.Cleanup();

            Dictionary<string, object> rebuiltCanvas = BuildCanvas(doc, 0, false);
            rebuiltCanvas["ArchiveHash"] = ComputeArchiveHash(rebuiltCanvas);
            rebuiltCanvas["GraphHash"] = ComputeGraphHash(rebuiltCanvas);
            string rebuiltArchiveHash = rebuiltCanvas["ArchiveHash"] as string;
            string rebuiltGraphHash = rebuiltCanvas["GraphHash"] as string;

            // A match requires a non-blank incoming hash and ignores case. A blank incoming hash
            // always counts as a mismatch.
            bool archiveHashMatch = !string.IsNullOrWhiteSpace(incoming.ArchiveHash)
                && string.Equals(incoming.ArchiveHash, rebuiltArchiveHash, StringComparison.OrdinalIgnoreCase);
            bool graphHashMatch = !string.IsNullOrWhiteSpace(incoming.GraphHash)
                && string.Equals(incoming.GraphHash, rebuiltGraphHash, StringComparison.OrdinalIgnoreCase);

            // In a full rebuild every node counts as both created and added, the update, replace,
            // delete and unchanged counts are zero, and the affected and expired id lists are the
            // same sorted set of imported node ids. The status is "partial" when there is any
            // import failure or any solve error.
            var report = new Dictionary<string, object>
            {
                ["status"] = !HasImportFailures(context) && solveError == null ? "success" : "partial",
                ["requestedDocumentGuid"] = incoming.DocumentGuid,
                ["actualDocumentGuid"] = doc.DocumentID.ToString(),
                ["documentGuidSet"] = context.DocumentGuidSet,
                ["nodesCreated"] = context.NodesById.Count,
                ["nodesAdded"] = context.NodesById.Count,
                ["nodesUpdated"] = 0,
                ["nodesReplaced"] = 0,
                ["nodesDeleted"] = 0,
                ["nodesUnchanged"] = 0,
                ["groupsCreated"] = context.GroupsCreated,
                ["groupsRebuilt"] = context.GroupsCreated,
                ["connectionsApplied"] = context.ConnectionsApplied,
                ["connectionsReconciled"] = context.ConnectionsApplied,
                ["solveTriggered"] = solveTriggered,
                ["solveError"] = solveError,
                ["solveCompleted"] = calculate && solveError == null && !HasImportFailures(context),
                ["unfinishedObjects"] = unfinishedObjects,
                ["fullSolve"] = fullSolve,
                ["recoveryFullRebuild"] = recoveryFullRebuild,
                ["expiredObjects"] = expired.Count,
                ["affectedNodeIds"] = context.NodesById.Keys.OrderBy(id => id).ToList(),
                ["expiredNodeIds"] = context.NodesById.Keys.OrderBy(id => id).ToList(),
                ["kindFallbacks"] = context.KindFallbacks,
                ["assignedNodeIds"] = context.AssignedNodeIds,
                ["nodeFailures"] = context.NodeFailures,
                ["paramFailures"] = context.ParamFailures,
                ["connectionFailures"] = context.ConnectionFailures,
                ["connectionChanges"] = context.ConnectionChanges,
                ["groupFailures"] = context.GroupFailures,
                ["groupWarnings"] = context.GroupWarnings,
                ["incomingArchiveHash"] = incoming.ArchiveHash,
                ["incomingGraphHash"] = incoming.GraphHash,
                ["rebuiltArchiveHash"] = rebuiltArchiveHash,
                ["rebuiltGraphHash"] = rebuiltGraphHash,
                ["archiveHashMatch"] = archiveHashMatch,
                ["graphHashMatch"] = graphHashMatch
            };

            // The rebuilt canvas is always built so its hashes can be computed, but it is included
            // in the report only when the caller asks for it.
            if (includeRebuiltCanvas)
            {
                report["rebuiltCanvas"] = rebuiltCanvas;
            }

            return report;
        }
    }
}
