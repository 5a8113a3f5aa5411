/*
 * Runs a native cleanup of a Grasshopper canvas. It snapshots the canvas, builds a cleanup plan
 * and returns early when the plan changes nothing. Otherwise it takes a checkpoint, checks that
 * nothing changed while preparing, and applies the plan, either as pivot moves alone or as an
 * incremental import. It then verifies zones, runtime outputs and settings, publishes columns and
 * zones, writes history files and commits. Any exception before the commit rolls back the
 * checkpoint, marks the history files as failed and can show a change preview; every outcome is
 * returned through Result.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using CybeBex;

namespace Raven.Core.Services
{
    internal static class RavenNativeCleanupService
    {
        /// <summary>
        /// Deep-copies the payload with each array cut to 24 items and each string to 2048
        /// characters, and lists every cut in diagnosticsTruncated (itself capped at 24 entries).
        /// It then converts the copy to a System.Text.Json element; a non-null error yields a
        /// Failure with code 1.
        /// </summary>
        private static RavenNativeResult Result(JObject payload, string? error = null)
        {
            var truncated = new JArray();
            // The path joins property names and array indices with slashes, starting from an empty
            // root. A 30-item array under "layout" records {path:"/layout", total:30} and keeps
            // items 0 to 23, each sanitized at "/layout/0" and so on.
            JToken sanitize(JToken token, string path)
            {
                if (token is JArray arr)
                {
                    if (arr.Count > 24) truncated.Add(new JObject { ["path"] = path, ["total"] = arr.Count });
                    return new JArray(arr.Take(24).Select((item, i) => sanitize(item, path + "/" + i)));
                }
                if (token is JObject obj) return new JObject(obj.Properties().Select(p => new JProperty(p.Name, sanitize(p.Value, path + "/" + p.Name))));
                // A 5000-character string keeps its first 2048 characters and records characters:
                // 5000 at its path.
                if (token.Type == JTokenType.String && token.ToString().Length > 2048)
                {
                    truncated.Add(new JObject { ["path"] = path, ["characters"] = token.ToString().Length });
                    return new JValue(token.ToString().Substring(0, 2048));
                }
                return token.DeepClone();
            }
            // A JObject input always comes back as a JObject, so this cast holds.
            var sanitized = (JObject)sanitize(payload, "");
            if (truncated.Count > 0) sanitized["diagnosticsTruncated"] = new JArray(truncated.Take(24));
            // The root element is cloned because the parsed document is disposed when this method
            // returns, and the clone must outlive it.
            using var document = System.Text.Json.JsonDocument.Parse(sanitized.ToString(Newtonsoft.Json.Formatting.None));
            return error == null
                ? RavenNativeResult.FromPayload(document.RootElement.Clone())
                : RavenNativeResult.Failure(error, 1, document.RootElement.Clone());
        }

        /// <summary>
        /// Produces a copy without the Runtime, Metadata, GraphHash and ArchiveHash properties at
        /// any depth. Two snapshots then compare equal when only layout and structure match, even
        /// if solve results or hashes differ. Numbers are kept at the float precision of the live
        /// pivots, so a planned 622.12 equals a live 622.1199951171875.
        /// </summary>
        private static JToken Stable(JToken value)
        {
            // Arrays keep their order and length; only their elements are normalised.
            if (value is JArray array) return new JArray(array.Select(Stable));
            if (value is not JObject obj) return value.Type == JTokenType.Float ? new JValue((float)value) : value.DeepClone();
            return new JObject(obj.Properties()
                .Where(p => p.Name != "Runtime" && p.Name != "Metadata" && p.Name != "GraphHash" && p.Name != "ArchiveHash")
                .Select(p => new JProperty(p.Name, Stable(p.Value))));
        }

        /// <summary>
        /// Rejects any export whose SchemaVersion is not raven.canvas.v1, then replaces Metadata
        /// with the current tag-label metrics. Stable strips Metadata again, so these metrics never
        /// affect the no-change and conflict comparisons.
        /// </summary>
        private static JObject Snapshot(IgniteCanvasService service, Grasshopper.Kernel.GH_Document document)
        {
            var snapshot = service.ExportSnapshot(document);
            if (snapshot["SchemaVersion"]?.ToString() != "raven.canvas.v1") throw new FormatException("Native cleanup requires raven.canvas.v1.");
            snapshot["Metadata"] = new JObject { ["TagLabel"] = JObject.FromObject(RavenCanvasGeometryService.TagLabelMetrics(document)) };
            return snapshot;
        }

        /// <summary>
        /// Applies the plan purely as pivot moves. It returns null, so that Run falls back to a
        /// full import, when no position-only patch exists, when the solve state is not current, or
        /// when any moved ID fails to resolve to an object with attributes.
        /// </summary>
        private static JObject? MoveOnly(Grasshopper.Kernel.GH_Document doc, JObject before, JObject proposed)
        {
            var moves = RavenCanvasPositionPatch.Create(before, proposed);
            if (moves == null || !RavenGhSolveState.IsCurrent(doc)) return null;
            var store = RavenObjectStore.For(doc);
            // Every lookup finishes before the first pivot is touched, so a null return leaves the
            // document unchanged.
            var objects = moves.ToDictionary(p => p.Key, p => store.GetGuid(p.Key) is Guid g ? doc.FindObject(g, false) : null);
            if (objects.Values.Any(o => o?.Attributes == null)) return null;
            var total = System.Diagnostics.Stopwatch.StartNew();
            foreach (var move in moves)
            {
                var attributes = objects[move.Key].Attributes;
                // Planned coordinates are doubles and are narrowed to float here, the same
                // precision that Stable compares at.
                attributes.Pivot = new System.Drawing.PointF((float)move.Value.Item1, (float)move.Value.Item2);
                // The layout is expired before it is performed so the attributes recompute their
                // bounds from the new pivot.
                attributes.ExpireLayout();
                attributes.PerformLayout();
            }
            // Group caches are expired once, after all moves, rather than once per move.
            foreach (var group in doc.Objects.OfType<Grasshopper.Kernel.Special.GH_Group>()) group.ExpireCaches();
            // The store records the same float positions that were written to the pivots.
            store.SetRavenPositions(moves.Select(p => new KeyValuePair<int, System.Drawing.PointF>(p.Key, new System.Drawing.PointF((float)p.Value.Item1, (float)p.Value.Item2))));
            // The document is flagged as modified only when at least one node moved.
            if (moves.Count > 0) doc.Modified();
            // This result uses the same fields as the incremental import, so Run's checks work on
            // both. solveCompleted is true because no solve was started.
            return new JObject
            {
                ["status"] = "success", ["engine"] = "positions-only", ["nodesUpdated"] = moves.Count,
                ["nodesAdded"] = 0, ["nodesDeleted"] = 0, ["connectionsReconciled"] = 0,
                ["solveTriggered"] = false, ["solveCompleted"] = true, ["expiredObjects"] = 0,
                ["timingsMs"] = new JObject { ["mutation"] = total.Elapsed.TotalMilliseconds, ["solve"] = 0 }
            };
        }

        /// <summary>
        /// Returns the most recently written turn-diff file in the directory, or null when the
        /// directory or any such file is missing. On equal write times the ordinal path order
        /// decides, so turn-diff-a.json beats turn-diff-b.json.
        /// </summary>
        private static JObject? Baseline(string directory)
        {
            if (!System.IO.Directory.Exists(directory)) return null;
            var file = System.IO.Directory.EnumerateFiles(directory, "turn-diff-*.json")
                .OrderByDescending(System.IO.File.GetLastWriteTimeUtc)
                .ThenBy(p => p, System.StringComparer.Ordinal)
                .FirstOrDefault();
            return file == null ? null : RavenLayoutGraph.Parse(System.IO.File.ReadAllText(file));
        }

        /// <summary>
        /// Throws a refusal, listing at most 12 regressions, when a node shows error IDs it did not
        /// have before or when an output's data summary got worse.
        /// </summary>
        private static void VerifyRuntime(JObject before, JObject after)
        {
            var oldNodes = RavenLayoutGraph.Objects(before["Nodes"]).ToDictionary(RavenLayoutGraph.Id);
            var regressions = new JArray();
            foreach (var node in RavenLayoutGraph.Objects(after["Nodes"]))
            {
                oldNodes.TryGetValue(RavenLayoutGraph.Id(node), out var old);
                var newErrors = RavenLayoutGraph.Ids(node["Runtime"]?["Errors"]).Except(RavenLayoutGraph.Ids(old?["Runtime"]?["Errors"])).ToList();
                if (newErrors.Count > 0) regressions.Add(new JObject { ["node"] = node["ID"].DeepClone(), ["errors"] = new JArray(newErrors) });
                // Nodes that did not exist before still get the error check but have no outputs to
                // compare with.
                if (old == null) continue;
                var oldOutputs = RavenLayoutGraph.Objects(old["Outputs"]).ToList();
                var newOutputs = RavenLayoutGraph.Objects(node["Outputs"]).ToList();
                // Outputs are paired by position, up to the shorter of the two lists.
                for (var i = 0; i < Math.Min(oldOutputs.Count, newOutputs.Count); i++)
                {
                    var newSummary = newOutputs[i]["Runtime"]?["DataSummary"]; var oldSummary = oldOutputs[i]["Runtime"]?["DataSummary"];
                    // An output with no summary on either side is skipped rather than counted as a
                    // regression.
                    if (newSummary == null || oldSummary == null) continue;
                    // Items and Branches must match exactly, and NullCount may not rise, with a
                    // missing count read as 0. For example, before 10/2/1 and after 10/2/0 passes,
                    // while after 10/2/3 is a regression.
                    if (newSummary["Items"]?.Value<int>() == oldSummary["Items"]?.Value<int>() && newSummary["Branches"]?.Value<int>() == oldSummary["Branches"]?.Value<int>() && (newSummary["NullCount"]?.Value<int>() ?? 0) <= (oldSummary["NullCount"]?.Value<int>() ?? 0)) continue;
                    regressions.Add(new JObject { ["node"] = node["ID"].DeepClone(), ["port"] = newOutputs[i]["Name"]?.DeepClone(), ["before"] = oldSummary.DeepClone(), ["after"] = newSummary.DeepClone() });
                }
            }
            if (regressions.Count > 0) throw new RavenCleanupRefusal("Cleanup changed evaluated output counts or introduced runtime errors.", new JObject { ["runtimeRegressions"] = new JArray(regressions.Take(12)) });
        }

        /// <summary>
        /// Returns a failure when no document resolves, when a solve blocker exists, or when any
        /// step throws before the commit. A commit followed by a later error still counts as
        /// applied and carries a warning.
        /// </summary>
        internal static RavenNativeResult Run(Rhino.RhinoDoc owner, System.Text.Json.JsonElement arguments)
        {
            var doc = RavenGhNativeDocument.Resolve(owner, arguments, out var error);
            if (doc == null) return error!;
            // Previews left by an earlier run are cleared up front; the failure path may set new
            // ones.
            RavenWorkspacePreview.Clear(doc); RavenCanvasChangePreview.Clear(doc);
            { var blocker = RavenGhSolveState.Blocker(doc); if (blocker != null) return RavenNativeResult.Failure(blocker); }
            var intent = RavenLayoutGraph.Parse(arguments.GetRawText());
            var total = System.Diagnostics.Stopwatch.StartNew();
            var timings = new JObject();
            // The result starts out as not ok and not applied, and only the success paths set
            // these flags to true.
            var result=new JObject{["ok"]=false,["applied"]=false,["action"]="clean",["document"]=JObject.FromObject(RavenGhNativeDocument.PublicDocument(owner,doc)),["timingsMs"]=timings};
            RavenGhUndoAction? action = null;
            // mutated means the document may have changed and needs a rollback on failure;
            // completed means the commit happened and later errors are only warnings.
            bool mutated = false, completed = false;
            string? metadataPath=null,runPath=null,livePath=null;
            JObject? beforeSnapshot = null, preview = null;
            try
            {
                var oldSettings = RavenCanvasSettingsService.Get(doc);
                var service = new IgniteCanvasService(RavenObjectStore.For(doc));
                beforeSnapshot = Snapshot(service, doc);
                timings["snapshot"]=total.Elapsed.TotalMilliseconds;
                // The current tag-visibility flag is stored in the before snapshot's metadata,
                // which is the copy handed to the planner.
                beforeSnapshot["Metadata"]!["TagLabel"]!["Visible"]=oldSettings.Flag("ui.tagsVisible");
                var documentDirectory=RavenGhNativeDocument.DocumentDirectory(owner,doc);
                JObject? baseline;
                // Any I/O or parse error while reading the baseline becomes a FormatException that
                // keeps the original message.
                try{baseline=Baseline(documentDirectory);}catch(Exception ex){throw new FormatException("Could not read the turn-diff baseline: "+ex.Message,ex);}
                var oldColumns=RavenCanvasColumnsService.Get(doc);
                var planningStart=total.Elapsed.TotalMilliseconds;
                var plan=RavenCanvasCleanupPlan.Build(beforeSnapshot,oldSettings,intent,baseline,oldColumns);
                timings["planning"]=total.Elapsed.TotalMilliseconds-planningStart;
                result["layout"]=plan.Item2;
                result["settingsRevision"]=oldSettings.Revision;result["layout"]!["grouping"]=RavenCanvasGrouping.Inspect(plan.Item1);result["layout"]!["autoAssignColumns"]=oldSettings.Flag("layout.columns.autoAssign");
                preview=plan.Item1;
                // The run counts as a no-op when the stable forms are equal and the column plan,
                // if any, keeps the current definition. In that case it returns changed: false
                // before any checkpoint or file is written.
                if (JToken.DeepEquals(Stable(beforeSnapshot),Stable(plan.Item1))&&(plan.Item4==null||JToken.DeepEquals(oldColumns,plan.Item4.Definition)))
                {
                    result["ok"]=true;result["changed"]=false;timings["total"]=total.Elapsed.TotalMilliseconds;return Result(result);
                }
                var runId=RavenGhNativeDocument.Text(arguments,"runId");
                // A generated ID is the UTC timestamp as yyyyMMdd-HHmmss- followed by the first 8
                // hex digits of a new GUID, 24 characters in all.
                if(runId.Length==0)runId=DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-",CultureInfo.InvariantCulture)+Guid.NewGuid().ToString("N").Substring(0,8);
                // Supplied IDs must also be 1 to 160 letters, digits, underscores or hyphens,
                // because the ID becomes part of directory and file names.
                if(!Regex.IsMatch(runId,"^[a-zA-Z0-9_-]{1,160}$"))throw new FormatException("Invalid runId.");
                // A missing or non-positive actionIndex becomes 1, and the index is zero-padded to
                // three digits: 7 becomes "007", while 1234 stays "1234".
                var actionNumber=Math.Max(1,RavenGhNativeDocument.Int(arguments,"actionIndex")??1);
                var actionId=actionNumber.ToString("000",CultureInfo.InvariantCulture);
                var actionDirectory=RavenGhReviewCoordinator.ActionDirectory(owner,runId,actionId);
                // An action ID is refused when its directory already holds metadata or a before
                // checkpoint.
                if(System.IO.File.Exists(System.IO.Path.Combine(actionDirectory,"action.json"))||System.IO.File.Exists(System.IO.Path.Combine(actionDirectory,"grasshopper-before.ghx")))throw new FormatException("This action ID already has a checkpoint; use a new actionIndex.");
                metadataPath=System.IO.Path.Combine(actionDirectory,"action.json");
                // The turn root sits two levels above the action directory and holds the cancelled
                // marker and run.json.
                var turnRoot=System.IO.Path.GetFullPath(System.IO.Path.Combine(actionDirectory,"..",".."));
                var cancelled=System.IO.Path.Combine(turnRoot,"cancelled");
                // Cancellation is checked here, before the checkpoint, and again after validation,
                // just before the document is touched.
                if(System.IO.File.Exists(cancelled))throw new OperationCanceledException("This turn was cancelled.");
                var checkpointStart=total.Elapsed.TotalMilliseconds;
                // From this point an exception can roll the document back to this checkpoint.
                action=RavenGhReviewCoordinator.Begin(doc,runId,actionId);
                timings["checkpoint"]=total.Elapsed.TotalMilliseconds-checkpointStart;
                var prepareStart=total.Elapsed.TotalMilliseconds;
                var beforeLayout=Snapshot(service,doc);
                // The canvas is snapshotted again after the checkpoint. A changed canvas, settings
                // revision or column definition since planning raises a conflict refusal; mutated
                // is still false, so nothing is rolled back.
                if(!JToken.DeepEquals(Stable(beforeSnapshot),Stable(beforeLayout))||RavenCanvasSettingsService.Get(doc).Revision!=oldSettings.Revision||!JToken.DeepEquals(oldColumns,RavenCanvasColumnsService.Get(doc)))throw new RavenCleanupRefusal("The canvas, zones or settings changed while cleanup was preparing. Nothing was imported; retry against the current document.",new JObject{["conflict"]=true});
                var beforeGraph=new RavenLayoutGraph(beforeLayout);
                var zones=beforeLayout["Zones"] as JArray ?? new JArray();
                var authority=new RavenCanvasAuthority(zones,beforeGraph);
                // Violations come from the column plan when there is one, otherwise from the zone
                // authority over the current zones.
                var finalViolations=plan.Item4?.Violations(plan.Item1,beforeLayout)??authority.Violations(new RavenLayoutGraph(plan.Item1),beforeGraph);
                if(finalViolations.Count>0)throw new RavenCleanupRefusal("The final cleanup plan violates the current zone policy.",new JObject{["violations"]=finalViolations});
                if(System.IO.File.Exists(cancelled))throw new OperationCanceledException("This turn was cancelled.");
                timings["validation"]=total.Elapsed.TotalMilliseconds-prepareStart;
                var importStart=total.Elapsed.TotalMilliseconds;
                // mutated is set before either import path runs, so a partial change inside them
                // is still rolled back.
                mutated=true;
                JObject? expectedSnapshot=null;
                // The pivot-move path is tried first; only when it declines does the incremental
                // import run, which also returns its own expected snapshot.
                var result_import=MoveOnly(doc,beforeLayout,plan.Item1);
                if(result_import==null)
                {
                    var prepared=service.ImportPrepared(doc,plan.Item1,beforeLayout);
                    result_import=prepared.Item1;expectedSnapshot=prepared.Item2;result_import["engine"]="incremental";
                }
                timings["importAndSolve"]=total.Elapsed.TotalMilliseconds-importStart;
                result["import"]=result_import;
                // Success needs status "success", solveCompleted true and an empty solveError.
                if(result_import["status"]?.ToString()!="success"||result_import["solveCompleted"]?.Value<bool>()!=true||!string.IsNullOrEmpty(result_import["solveError"]?.ToString()))
                {
                    // When the import itself reports that it changed nothing, the rollback is
                    // skipped.
                    if(result_import["mutated"]?.Value<bool>()==false)mutated=false;
                    throw new RavenCleanupRefusal("Native cleanup import or solve did not complete successfully.");
                }
                var verificationStart=total.Elapsed.TotalMilliseconds;
                // The import's expected snapshot is reused when there is one; either way Metadata
                // is rebuilt from the live document.
                var after=expectedSnapshot??Snapshot(service,doc);
                after["Metadata"]=new JObject{["TagLabel"]=JObject.FromObject(RavenCanvasGeometryService.TagLabelMetrics(doc))};
                RavenCleanupAdapter.ValidateCleanup(beforeSnapshot,after);
                VerifyRuntime(beforeSnapshot,after);
                // The planned canvas gets the geometry actually laid out, and is then checked
                // again with the strict flag. Nodes or groups missing after the import keep their
                // planned geometry.
                var actual=(JObject)plan.Item1.DeepClone();
                var graph=new RavenLayoutGraph(after);
                foreach(var node in RavenLayoutGraph.Objects(actual["Nodes"])){if(graph.Nodes.TryGetValue(RavenLayoutGraph.Id(node),out var g)){node["Geometry"]=g["Geometry"]?.DeepClone();node["CanvasLocation"]=g["CanvasLocation"]?.DeepClone();}}
                foreach(var group in RavenLayoutGraph.Objects(actual["Groups"])){if(graph.Groups.TryGetValue(RavenLayoutGraph.Id(group),out var g))group["Geometry"]=g["Geometry"]?.DeepClone();}
                finalViolations=plan.Item4?.Violations(actual,beforeLayout,true)??authority.Violations(new RavenLayoutGraph(actual),beforeGraph,true);
                if(finalViolations.Count>0)throw new RavenCleanupRefusal("Actual component or group bounds crossed a workspace or lock boundary.",new JObject{["violations"]=finalViolations});
                // Settings and columns are checked again after the import; because mutated is
                // true, a change here rolls the import back.
                if(RavenCanvasSettingsService.Get(doc).Revision!=oldSettings.Revision)throw new RavenCleanupRefusal("Canvas settings changed during cleanup; the operation was rolled back.");
                if(!JToken.DeepEquals(oldColumns,RavenCanvasColumnsService.Get(doc)))throw new RavenCleanupRefusal("Semantic columns changed during cleanup; the operation was rolled back.");
                // Columns are published only after every check has passed, and zones only when the
                // plan's zones differ from the current ones. after then takes the zones as they
                // now stand.
                if(plan.Item4!=null)
                {
                    RavenCanvasColumnsService.Publish(doc,plan.Item4.Definition,false);
                    if(!JToken.DeepEquals(zones,plan.Item4.Zones))CybeBexZonesService.PublishLayout(doc,plan.Item4.Zones);
                    after["Zones"]=CybeBexZonesService.Export(doc);
                }
                timings["verification"]=total.Elapsed.TotalMilliseconds-verificationStart;
                var historyStart=total.Elapsed.TotalMilliseconds;
                var diffPath=System.IO.Path.Combine(documentDirectory,"turn-diff-"+runId+".json");
                // A diff file for this run, written by an earlier action, makes the diff
                // cumulative from the start of the run; otherwise the diff starts from this
                // action's before snapshot.
                var previous=System.IO.File.Exists(diffPath)?RavenLayoutGraph.Parse(System.IO.File.ReadAllText(diffPath)):beforeSnapshot;
                var diff=RavenCanvasDiff.Compute(previous,after);
                var userDiff=System.IO.Path.Combine(actionDirectory,"grasshopper-diff.json");
                livePath=System.IO.Path.Combine(documentDirectory,"live-canvas.json");
                after["Metadata"]!["Role"]="read-only-native-cleanup-result";after["Metadata"]!["UpdatedBy"]="native-clean";after["Metadata"]!["UpdatedAt"]=RavenGhNativeDocument.UtcNow();
                RavenGhNativeDocument.WriteJson(livePath,after);RavenGhNativeDocument.WriteJson(userDiff,diff);
                // The run's diff file is written only once, so it keeps the canvas from before the
                // run; it is also what Baseline later picks up as the newest turn-diff.
                if(!System.IO.File.Exists(diffPath))RavenGhNativeDocument.WriteJson(diffPath,beforeSnapshot);
                var now=RavenGhNativeDocument.UtcNow();
                var metadata=new JObject{["id"]=actionId,["runId"]=runId,["system"]="grasshopper",["applied"]=true,["reviewable"]=true,["ok"]=true,["createdAt"]=now,["operation"]="grasshopper.clean",["gh"]=new JObject{["document"]=result["document"].DeepClone(),["checkpoint"]=new JObject{["format"]=action.SnapshotFormat,["documentGuid"]=action.DocumentId.ToString(),["documentPath"]=action.DocumentPath,["order"]=action.Order,["beforePath"]=RavenGhNativeDocument.Posix(action.BeforePath),["afterPath"]=RavenGhNativeDocument.Posix(action.AfterPath)},["diff"]=diff["summary"].DeepClone(),["diffPath"]=RavenGhNativeDocument.Posix(userDiff),["canvasPath"]=RavenGhNativeDocument.Posix(livePath),["verificationOk"]=true}};
                RavenGhNativeDocument.WriteJson(metadataPath,metadata);
                runPath=System.IO.Path.Combine(turnRoot,"run.json");
                var run=System.IO.File.Exists(runPath)?JObject.Parse(System.IO.File.ReadAllText(runPath)):new JObject{["id"]=runId,["createdAt"]=now};
                // The run stays pending for review, whether run.json already existed or is newly
                // created.
                run["status"]="pending";run["updatedAt"]=now;RavenGhNativeDocument.WriteJson(runPath,run);
                // completed is set right after the commit, so later errors no longer trigger a
                // rollback.
                RavenGhReviewCoordinator.Commit(doc,action);completed=true;
                timings["historyAndRefresh"]=total.Elapsed.TotalMilliseconds-historyStart;
                // A failed overlay or canvas refresh is reported as a warning and does not fail
                // the cleanup.
                try
                {
                    var store=RavenObjectStore.For(doc);
                    // Diff entries may be objects with an ID or bare integers; IDs that the store
                    // cannot map to a GUID are dropped.
                    IEnumerable<Guid> ids(string key)=>((diff[key] as JArray??new JArray()).Select(t=>t is JObject o?o["ID"]?.Value<int>():t.Value<int?>()).Where(id=>id.HasValue).Select(id=>store.GetGuid(id!.Value)).Where(g=>g.HasValue).Select(g=>g!.Value));
                    CanvasOverlayService.SetDiff(doc.DocumentID,ids("added"),ids("changed"),ids("movedOnly"));
                    Grasshopper.Instances.ActiveCanvas?.Refresh();
                }catch(Exception ex){CybeBex.CybeBexDiagnostics.Report("native_cleanup_display_refresh",ex.Message,RavenLogLevel.Warn,ex);}
                result["ok"]=true;result["applied"]=true;result["changed"]=true;result["reviewable"]=true;result["runId"]=runId;result["actionId"]=actionId;result["verificationOk"]=true;result["liveCanvasPath"]=RavenGhNativeDocument.Posix(livePath);result["proposalPreserved"]=true;result["diff"]=diff["summary"].DeepClone();timings["total"]=total.Elapsed.TotalMilliseconds;return Result(result);
            }
            catch(Exception ex)
            {
                // After the commit the change stands, so the error is returned as a warning on a
                // successful result.
                if(completed){result["ok"]=true;result["applied"]=true;result["reviewable"]=true;result["warning"]=ex.Message;return Result(result);}
                result["error"]=ex.Message;
                // Refusal details such as violations, conflict or runtimeRegressions are copied to
                // the top level of the result.
                if (ex is RavenCleanupRefusal refusal)
                    foreach(var property in refusal.Details.Properties()) result[property.Name]=property.Value.DeepClone();
                RavenWorkspacePreview.Update(doc, result);
                // A rollback runs only once the document may have changed and a checkpoint exists.
                // If the rollback itself fails, the result reports applied: true with the rollback
                // error.
                if(mutated&&action!=null){try{action.Rollback(doc);result["rolledBack"]=true;}catch(Exception rollback){result["applied"]=true;result["rolledBack"]=false;result["rollbackError"]=rollback.Message;}}
                // Change previews are built only for refusals, using the refusal's own canvas when
                // it has one and otherwise the plan.
                if(beforeSnapshot!=null&&ex is RavenCleanupRefusal reviewable)
                {
                    var proposedPreview=reviewable.PreviewCanvas??preview;
                    if(proposedPreview!=null)
                    {
                        // Diagnostics combine zone violations with one entry per protected node
                        // that the plan changed; with no diagnostics, no preview is shown.
                        var diagnostics=(JArray)((result["violations"] as JArray??new JArray()).DeepClone());
                        foreach(var changedId in RavenLayoutGraph.Ids(result["protectedNodes"])) diagnostics.Add(new JObject{["node"]=changedId,["zone"]="protected cleanup scope",["edit"]="changed"});
                        if(diagnostics.Count>0)try{result["changePreview"]=RavenCanvasChangePreview.Show(doc,beforeSnapshot,proposedPreview,diagnostics);}catch(Exception previewException){result["changePreview"]=new JObject{["pending"]=false,["complete"]=false,["error"]=previewException.Message};}
                    }
                }
                // Any metadata already written is rewritten as not reviewable and not ok, keeping
                // the final applied flag.
                if(metadataPath!=null&&System.IO.File.Exists(metadataPath))try{var m=JObject.Parse(System.IO.File.ReadAllText(metadataPath));m["reviewable"]=false;m["ok"]=false;m["applied"]=result["applied"].DeepClone();m["error"]=ex.Message;RavenGhNativeDocument.WriteJson(metadataPath,m);}catch(Exception meta){result["historyError"]=meta.Message;}
                if(runPath!=null&&System.IO.File.Exists(runPath))try{var r=JObject.Parse(System.IO.File.ReadAllText(runPath));r["status"]="failed";r["updatedAt"]=RavenGhNativeDocument.UtcNow();RavenGhNativeDocument.WriteJson(runPath,r);}catch(Exception run){result["historyError"]=run.Message;}
                // The live-canvas mirror goes back to the before snapshot only after a rollback
                // succeeds.
                if(livePath!=null&&beforeSnapshot!=null&&result["rolledBack"]?.Value<bool>()==true)try{RavenGhNativeDocument.WriteJson(livePath,beforeSnapshot);}catch(Exception mirror){result["mirrorError"]=mirror.Message;}
                // Passing the message makes Result return a Failure that still carries the full
                // diagnostic payload.
                timings["total"]=total.Elapsed.TotalMilliseconds;return Result(result,ex.Message);
            }
        }
    }
}
