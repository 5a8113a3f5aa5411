/*
 * Moves Grasshopper objects between the live canvas and a dictionary-based description, in both
 * directions. On import, group identity and metadata are copied onto GH_Group objects. Node and
 * param "State" JSON is merged over a freshly serialized archive of the object and extracted back
 * into it, with the baseline restored if Grasshopper rejects the result; each failure is added to
 * a list on the ImportContext. On export, BuildCanvas lays out the document and measures groups
 * with nested groups first, builds groups and per-object membership, then dispatches each
 * non-group object by type and sorts nodes by ID. IDs, group IDs and tags come from the shared
 * _store, so repeated exports reuse the IDs already assigned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Raven.Core.Archive;
using Raven.Core.Services;

namespace Raven.Core.Services
{
    public partial class IgniteCanvasService
    {
        /// <summary>
        /// Copies only the fields the model supplies, and writes each one only when it differs from
        /// the current value. A null Nickname or Description, or a colour that ParseHexColor
        /// rejects, leaves that property unchanged. Colours are compared as ARGB integers, so
        /// "#FF0000" matches an existing opaque red and causes no write.
        /// </summary>
        private void ApplyGroupMetadata(GH_Group group, IgniteGroupModel model)
        {
            if (group is null || model is null) return;
            if (model.Nickname != null && group.NickName != model.Nickname) group.NickName = model.Nickname;
            if (model.Description != null && group.Description != model.Description) group.Description = model.Description;
            Color? color = ParseHexColor(model.Color);
            if (color.HasValue && group.Colour.ToArgb() != color.Value.ToArgb()) group.Colour = color.Value;
        }
        /// <summary>
        /// Identity is attempted first, and a failure is only recorded, so metadata is still
        /// applied to the group. A blank Guid skips the identity step. The failure label falls back
        /// to "&lt;no-id&gt;" when the model has no ID.
        /// </summary>
        private void ApplyGroupIdentity(GH_Group group, IgniteGroupModel model, ImportContext context)
        {
            if (!string.IsNullOrWhiteSpace(model.Guid) && !TryForceInstanceGuid(group, model.Guid))
                context.GroupFailures.Add(string.Format(CultureInfo.InvariantCulture,
                    "Group {0}: failed to apply requested identity.", model.ID ?? "<no-id>"));
            ApplyGroupMetadata(group, model);
        }

        /// <summary>
        /// Returns true without touching the object when there is no state, or when the merged
        /// archive equals the baseline. On rejection it tries to extract the baseline again, so the
        /// object is not left half-applied. The recorded message says whether that restore worked.
        /// </summary>
        private bool ApplyArchiveState(IGH_DocumentObject obj, ArchiveMode mode, JToken stateToken,
            ImportContext context, string label)
        {
            string baselineXml, candidateXml, error;
            if (!TryBuildArchiveCandidate(obj, stateToken, out baselineXml, out candidateXml, out error))
            {
                RecordStateFailure(mode, context, label, error);
                return false;
            }
            if (candidateXml == null || string.Equals(candidateXml, baselineXml, StringComparison.Ordinal))
                return true;
            if (!TryExtractArchive(candidateXml, obj, out error))
            {
                // Restoration is only possible when a baseline was serialized; otherwise restored
                // stays false.
                bool restored = baselineXml != null && TryExtractArchive(baselineXml, obj);
                // A mention of GH_Chunk in the error gets an extra hint appended, steering the
                // user toward editing only fields that an exported State contains.
                string archiveNote = error.IndexOf("GH_IO.Serialization.GH_Chunk", StringComparison.Ordinal) >= 0
                    ? " The State archive is incomplete; edit only fields present in an exported State or omit State and use the component defaults."
                    : string.Empty;
                RecordStateFailure(mode, context, label,
                    (restored ? "Grasshopper rejected the candidate archive; the baseline was restored. "
                        : "Grasshopper rejected the candidate archive and baseline restoration failed. ")
                    + error + archiveNote);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null, JSON-null or undefined token counts as success with both outputs left null,
        /// which ApplyArchiveState treats as nothing to apply. Otherwise the current object is
        /// serialized as the baseline, and the JSON object is parsed into an overlay chunk tree.
        /// The overlay is merged over the baseline tree, and the merged tree is spliced back into
        /// the baseline XML. Any exception from parsing or merging becomes the error text.
        /// </summary>
        private bool TryBuildArchiveCandidate(IGH_DocumentObject obj, JToken stateToken,
            out string baselineXml, out string candidateXml, out string error)
        {
            baselineXml = null;
            candidateXml = null;
            error = string.Empty;
            if (stateToken == null || stateToken.Type == JTokenType.Null || stateToken.Type == JTokenType.Undefined)
                return true;
            JObject state = stateToken as JObject;
            if (state == null) {
                error = "State is not an object.";
                return false;
            }
            baselineXml = SerializeObjectToArchiveXml(obj);
            if (string.IsNullOrWhiteSpace(baselineXml)) {
                error = "could not serialize baseline archive.";
                return false;
            }
            try
            {
                GhArchiveChunk baseline = GhArchiveXmlCodec.ReadContainer(baselineXml);
                GhArchiveChunk overlay = GhArchiveJson.ParseOverlay(state, "State");
                GhArchiveChunk candidate = GhArchiveOverlay.Apply(baseline, overlay, "State");
                candidateXml = GhArchiveXmlCodec.ReplaceContainer(baselineXml, candidate);
                return true;
            }
            catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Overload that discards the error text; ApplyArchiveState uses it when restoring the
        /// baseline.
        /// </summary>
        private bool TryExtractArchive(string xml, IGH_DocumentObject target)
        {
            string error;
            return TryExtractArchive(xml, target, out error);
        }
        /// <summary>
        /// Reads the XML into a new archive and extracts it into the existing target from the
        /// "Object" chunk. A false return from either step gets its own message.
        /// </summary>
        private bool TryExtractArchive(string xml, IGH_DocumentObject target, out string error)
        {
            error = string.Empty;
            try
            {
                GH_Archive archive = new GH_Archive();
                if (!archive.Deserialize_Xml(xml)) { error = "GH_Archive.Deserialize_Xml returned false."; return false; }
                if (!archive.ExtractObject(target, "Object")) { error = "GH_Archive.ExtractObject returned false."; return false; }
                return true;
            }
            catch (Exception ex)
            {
                // The innermost exception usually names the real deserialization fault. The
                // message records its type, text and throwing member, for example
                // "FormatException: ... (at Some.Type.Method)".
                Exception inner = ex.GetBaseException();
                error = $"{inner.GetType().Name}: {inner.Message} (at {inner.TargetSite?.DeclaringType?.FullName}.{inner.TargetSite?.Name})";
                return false;
            }
        }

        private void RecordStateFailure(ArchiveMode mode, ImportContext context, string label, string message)
        {
            // Node mode goes to NodeFailures; every other mode goes to ParamFailures.
            List<string> failures = mode == ArchiveMode.Node ? context.NodeFailures : context.ParamFailures;
            failures.Add($"{label}: {message}");
        }

        /// <summary>
        /// Text that does not parse returns false, and an ID that already matches returns true
        /// without writing. The first attempt invokes the DocumentID setter through reflection,
        /// non-public setters included. The second scans instance Guid fields for one holding the
        /// current ID and overwrites the first match. Each attempt reads DocumentID back to confirm
        /// the change. Exceptions are swallowed so the fallback still runs, and false means neither
        /// route took effect.
        /// </summary>
        private bool TrySetDocumentGuid(GH_Document doc, string requestedGuidText)
        {
            Guid? requestedGuid = ParseGuid(requestedGuidText);
            if (!requestedGuid.HasValue) return false;
            if (doc.DocumentID == requestedGuid.Value) return true;

            try
            {
                PropertyInfo property = typeof(GH_Document).GetProperty(
                    "DocumentID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo setter = property?.GetSetMethod(true);
                if (setter != null)
                {
                    setter.Invoke(doc, new object[] { requestedGuid.Value });
                    return doc.DocumentID == requestedGuid.Value;
                }
            }
            catch { }

            try
            {
                Guid currentGuid = doc.DocumentID;
                FieldInfo[] fields = typeof(GH_Document).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (FieldInfo field in fields)
                {
                    if (field.FieldType != typeof(Guid)) continue;
                    if ((Guid)field.GetValue(doc) != currentGuid) continue;
                    field.SetValue(doc, requestedGuid.Value);
                    return doc.DocumentID == requestedGuid.Value;
                }
            }
            catch { }

            return false;
        }

        private void ClearDocument(GH_Document doc)
        {
            // A snapshot is taken with ToList because removing objects while enumerating
            // doc.Objects directly would modify the collection being iterated.
            foreach (IGH_DocumentObject obj in doc.Objects.ToList()) doc.RemoveObject(obj, false);
        }

        private void ResetRavenMetadata(GH_Document doc)
        {
            // Each of the four value-table entries is reset to an empty JSON object.
            doc.ValueTable.SetValue(RavenIdsKey, "{}");
            doc.ValueTable.SetValue(RavenGroupIdsKey, "{}");
            doc.ValueTable.SetValue(RavenTagsKey, "{}");
            doc.ValueTable.SetValue(RavenPositionsKey, "{}");
            // Cached lookups in the store are invalidated so values read before the reset are not
            // served afterwards.
            RavenObjectStore.For(doc).InvalidateCaches();
        }

        private Guid? ParseGuid(string text)
        {
            Guid parsed;
            // Null, empty or malformed text all give null rather than an exception.
            return Guid.TryParse(text, out parsed) ? (Guid?)parsed : null;
        }

        /// <summary>
        /// Leading whitespace and '#' characters are removed before parsing. Eight digits are read
        /// as AARRGGBB, so "#80FF0000" gives A=128, R=255, G=0, B=0. Six digits are read as RRGGBB
        /// with alpha 255, so " 00ff00" gives opaque green. Any other length, or a non-hex pair,
        /// returns null.
        /// </summary>
        private Color? ParseHexColor(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string value = text.Trim().TrimStart('#');
            try
            {
                if (value.Length == 8)
                {
                    int a = int.Parse(value.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    int r = int.Parse(value.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    int g = int.Parse(value.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    int b = int.Parse(value.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    return Color.FromArgb(a, r, g, b);
                }
                if (value.Length == 6)
                {
                    int r = int.Parse(value.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    int g = int.Parse(value.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    int b = int.Parse(value.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    return Color.FromArgb(255, r, g, b);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Matching ignores case and surrounding whitespace, so " List " gives list; blank or
        /// unknown text returns the caller's fallback.
        /// </summary>
        private GH_ParamAccess ParseParamAccess(string access, GH_ParamAccess fallback)
        {
            if (string.IsNullOrWhiteSpace(access)) return fallback;
            switch (access.Trim().ToLowerInvariant())
            {
                case "item":
                    return GH_ParamAccess.item;
                case "list":
                    return GH_ParamAccess.list;
                case "tree":
                    return GH_ParamAccess.tree;
                default:
                    return fallback;
            }
        }

        /// <summary>
        /// Non-group objects are laid out first, so group bounds are measured against current
        /// member geometry. depth counts cluster nesting and is passed to BuildNode so cluster
        /// subgraphs stop at the limit. Nodes that BuildNode returns as null are skipped. A node
        /// gets a "Groups" entry only when it belongs to at least one group.
        /// </summary>
        private Dictionary<string, object> BuildCanvas(GH_Document doc, int depth, bool compact)
        {
            foreach (IGH_DocumentObject obj in doc.Objects.Where(o => !(o is GH_Group))) obj.Attributes?.PerformLayout();
            Dictionary<Guid, GH_Group> nativeGroups = doc.Objects.OfType<GH_Group>()
                .ToDictionary(g => g.InstanceGuid);
            HashSet<Guid> measuredGroups = new HashSet<Guid>();
            // Nested groups are measured before the group that contains them, so an outer group's
            // bounds include the inner group's final size. The measuredGroups set skips groups
            // already done and stops a group that contains itself, directly or indirectly, from
            // recursing forever.
            void MeasureGroup(GH_Group group)
            {
                if (!measuredGroups.Add(group.InstanceGuid)) return;
                foreach (Guid memberGuid in group.ObjectIDs)
                    if (nativeGroups.TryGetValue(memberGuid, out GH_Group nestedGroup))
                        MeasureGroup(nestedGroup);
                group.ExpireCaches();
                group.Attributes?.ExpireLayout();
                group.Attributes?.PerformLayout();
            }
            foreach (GH_Group group in nativeGroups.Values) MeasureGroup(group);
            List<Dictionary<string, object>> groups = BuildGroups(doc, compact);
            Dictionary<Guid, List<string>> groupMembership = BuildGroupMembership(doc);
            List<Dictionary<string, object>> nodes = new List<Dictionary<string, object>>();
            foreach (IGH_DocumentObject obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                Dictionary<string, object> node = BuildNode(obj, depth, compact);
                if (node is null) continue;
                if (groupMembership.TryGetValue(obj.InstanceGuid, out List<string> memberGroups) && memberGroups.Count > 0)
                    node["Groups"] = memberGroups;
                nodes.Add(node);
            }
            // IDs are boxed integers from the store, so the sort is numeric: 2 comes before 10.
            nodes = nodes.OrderBy(n => Convert.ToInt32(n["ID"], CultureInfo.InvariantCulture)).ToList();
            return new Dictionary<string, object>
            {
                ["SchemaVersion"] = CanvasSchemaVersion,
                ["DocumentGuid"] = doc.DocumentID.ToString(),
                ["Nodes"] = nodes,
                // Shared Grasshopper defaults cannot carry Pinguin semantics. Keep each document's
                // private structure private until a user deliberately saves a canvas.
                ["Groups"] = groups,
                ["Zones"] = _exportingDefaultPrototype ? new JArray() : CybeBexZonesService.Export(doc)
            };
        }

        /// <summary>
        /// Maps each live member GUID to the IDs of every group that lists it, so an object in two
        /// groups carries both IDs. Group IDs are assigned on first request.
        /// </summary>
        private Dictionary<Guid, List<string>> BuildGroupMembership(GH_Document doc)
        {
            Dictionary<Guid, List<string>> membership = new Dictionary<Guid, List<string>>();
            HashSet<Guid> liveObjects = LiveObjectGuids(doc);
            foreach (GH_Group group in doc.Objects.OfType<GH_Group>())
            {
                string groupId = _store.GetOrAssignGroupId(group.InstanceGuid);
                foreach (Guid memberGuid in GetGroupMemberGuids(doc, group, liveObjects))
                {
                    if (!membership.ContainsKey(memberGuid)) membership[memberGuid] = new List<string>();
                    membership[memberGuid].Add(groupId);
                }
            }
            return membership;
        }

        /// <summary>
        /// Each group's members are de-duplicated and then split. Plain objects become numeric node
        /// IDs under "Nodes", and nested groups become group IDs under "Groups". Groups are sorted
        /// by their string ID using ordinal comparison that ignores case.
        /// </summary>
        private List<Dictionary<string, object>> BuildGroups(GH_Document doc, bool compact)
        {
            List<Dictionary<string, object>> groups = new List<Dictionary<string, object>>();
            HashSet<Guid> liveObjects = LiveObjectGuids(doc);
            // Hierarchy is represented on the owning group. One mutable canonical-ID collection
            // preserves nested ownership without relisting the same member under ancestors.
            HashSet<Guid> groupGuids = new HashSet<Guid>(doc.Objects.OfType<GH_Group>().Select(g => g.InstanceGuid));
            foreach (GH_Group group in doc.Objects.OfType<GH_Group>())
            {
                List<Guid> memberGuids = GetGroupMemberGuids(doc, group, liveObjects).Distinct().ToList();
                List<int> nodeIds = memberGuids.Where(g => !groupGuids.Contains(g)).Select(g => _store.GetOrAssignId(g)).ToList();
                List<string> groupIds = memberGuids.Where(g => groupGuids.Contains(g)).Select(g => _store.GetOrAssignGroupId(g)).ToList();
                Dictionary<string, object> item = new Dictionary<string, object>
                {
                    ["ID"] = _store.GetOrAssignGroupId(group.InstanceGuid),
                    ["Name"] = "Group",
                    ["Nickname"] = SafeString(group.NickName),
                    ["Color"] = ColorToHex(group.Colour),
                    ["Nodes"] = nodeIds
                };
                IGH_Attributes attributes = group.Attributes;
                if (attributes != null)
                {
                    RectangleF geometry = attributes.Bounds;
                    // Geometry is taken from the bounds after BuildCanvas has laid the group out.
                    item["Geometry"] = new { X = geometry.X, Y = geometry.Y, Width = geometry.Width, Height = geometry.Height };
                }
                if (groupIds.Count > 0) item["Groups"] = groupIds;
                string description = SafeString(group.Description);
                // In compact output the description is written only when it differs from the
                // factory default.
                if (IsAuthoredDescription(group, description)) item["Description"] = description;
                if (!compact)
                {
                    item["Guid"] = group.InstanceGuid.ToString();
                    // Full output always includes Description, even when it is blank or the
                    // factory default.
                    if (!item.ContainsKey("Description")) item["Description"] = description;
                    item["MemberCount"] = memberGuids.Count;
                }
                groups.Add(item);
            }
            return groups.OrderBy(g => g["ID"] as string, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The type tests run in order. A cluster is tested first so it always takes the cluster
        /// path even if it also matches IGH_Component. Any object that is not a cluster, component
        /// or param is exported as an archive-only node.
        /// </summary>
        private Dictionary<string, object> BuildNode(IGH_DocumentObject obj, int depth, bool compact)
        {
            GH_Cluster cluster = obj as GH_Cluster;
            if (cluster != null)
            {
                return BuildClusterNode(cluster, depth, compact);
            }
            IGH_Component component = obj as IGH_Component;
            if (component != null)
            {
                return BuildComponentNode(component, compact);
            }
            IGH_Param param = obj as IGH_Param;
            if (param != null)
            {
                return BuildStandaloneParamNode(param, compact);
            }
            return BuildArchiveNode(obj, compact);
        }

        /// <summary>
        /// The match uses the namespace and type name as strings, so it needs no compile-time
        /// reference to the placeholder types.
        /// </summary>
        private static bool IsPlaceholder(IGH_DocumentObject obj)
        {
            Type type = obj.GetType();
            return type.Namespace == "Grasshopper.Kernel.Components"
                && (type.Name == "GH_PlaceholderParameter" || type.Name == "GH_PlaceholderComponent");
        }

        /// <summary>
        /// True when the object is itself a placeholder, or when it is a component with a
        /// placeholder among its input or output params.
        /// </summary>
        private static bool HasPlaceholder(IGH_DocumentObject obj)
        {
            if (IsPlaceholder(obj)) return true;
            IGH_Component component = obj as IGH_Component;
            return component != null
                && (component.Params.Input.Any(p => IsPlaceholder(p))
                    || component.Params.Output.Any(p => IsPlaceholder(p)));
        }

        /// <summary>
        /// Empty Inputs and Outputs lists keep the node shape the same as for components.
        /// Placeholders get no State because their archive does not describe the real object.
        /// </summary>
        private Dictionary<string, object> BuildArchiveNode(IGH_DocumentObject obj, bool compact)
        {
            Dictionary<string, object> node = BuildCommonNode(obj, compact);
            node["Inputs"] = new List<Dictionary<string, object>>();
            node["Outputs"] = new List<Dictionary<string, object>>();
            if (!IsPlaceholder(obj))
                node["State"] = BuildNodeState(obj, ArchiveMode.Node, compact);
            node["Runtime"] = BuildNodeRuntime(obj);
            return node;
        }

        private Dictionary<string, object> BuildClusterNode(GH_Cluster cluster, int depth, bool compact)
        {
            Dictionary<string, object> node = BuildCommonNode(cluster, compact);
            node["Inputs"] = BuildParams(cluster.Params.Input, true, compact);
            node["Outputs"] = BuildParams(cluster.Params.Output, false, compact);
            // Node.State is the mutable UserObject archive (cluster Nickname/IconDisplayMode/NickName).
            // Do not write GH_Cluster.OnSerializeSpecial defaults in authored canonical output.
            node["Runtime"] = BuildNodeRuntime(cluster);
            // Each nested level raises depth by one, so a cluster reached at MaxClusterDepth is
            // exported without a Subgraph. A cluster whose document cannot be read also gets no
            // Subgraph.
            if (depth < MaxClusterDepth)
            {
                GH_Document clusterDocument = SafeGetClusterDocument(cluster);
                if (clusterDocument != null) node["Subgraph"] = BuildCanvas(clusterDocument, depth + 1, compact);
            }
            node["State"] = BuildNodeState(cluster, ArchiveMode.Node, compact);
            return node;
        }

        private Dictionary<string, object> BuildComponentNode(IGH_Component component, bool compact)
        {
            Dictionary<string, object> node = BuildCommonNode(component, compact);
            node["Inputs"] = BuildParams(component.Params.Input, true, compact);
            node["Outputs"] = BuildParams(component.Params.Output, false, compact);
            // State is left out when the component or any of its params is a placeholder.
            if (!HasPlaceholder(component)) node["State"] = BuildNodeState(component, ArchiveMode.Node, compact);
            string sourceText, extension;
            // When script source can be read, the node records its relative file path and a hash
            // of the source text rather than the source itself.
            if (RavenGhScriptFiles.TryRead(component, out sourceText, out extension))
            {
                node["ScriptFile"] = RavenGhScriptFiles.RelativePath(component, extension);
                node["ScriptHash"] = RavenGhScriptFiles.Hash(sourceText);
            }
            node["Runtime"] = BuildNodeRuntime(component);
            return node;
        }

        /// <summary>
        /// A standalone param is listed once as its own single input and once as its own single
        /// output, both at index 0. The param-level State is removed from both entries because the
        /// archive is written once as the node State in Param mode.
        /// </summary>
        private Dictionary<string, object> BuildStandaloneParamNode(IGH_Param param, bool compact)
        {
            Dictionary<string, object> inputData = BuildParam(param, true, 0, compact);
            inputData.Remove("State");
            Dictionary<string, object> outputData = BuildParam(param, false, 0, compact);
            outputData.Remove("State");

            Dictionary<string, object> node = BuildCommonNode(param, compact);
            node["Inputs"] = new List<Dictionary<string, object>> { inputData };
            node["Outputs"] = new List<Dictionary<string, object>> { outputData };
            if (!IsPlaceholder(param))
                node["State"] = BuildNodeState(param, ArchiveMode.Param, compact);
            node["Runtime"] = BuildNodeRuntime(param);
            return node;
        }

        /// <summary>
        /// The numeric ID is assigned the first time an instance GUID is seen, and the tag is
        /// looked up by that ID. CanvasLocation falls back to (0, 0) when there are no attributes.
        /// Optional keys appear only when they differ from a default: BoundaryDoor, a
        /// non-application IconDisplayMode, and an authored Description.
        /// </summary>
        private Dictionary<string, object> BuildCommonNode(IGH_DocumentObject obj, bool compact)
        {
            int id = _store.GetOrAssignId(obj.InstanceGuid);
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                ["ID"] = id,
                ["QualifiedName"] = QualifiedNameForObject(obj),
                ["Nickname"] = GetNickname(obj),
                ["Tag"] = _store.GetTag(id),
                ["CanvasLocation"] = new Dictionary<string, object>
                {
                    ["X"] = obj.Attributes != null ? obj.Attributes.Pivot.X : 0.0,
                    ["Y"] = obj.Attributes != null ? obj.Attributes.Pivot.Y : 0.0
                }
            };
            Dictionary<string, object> shape = RavenCanvasGeometryService.ShapeOf(obj);
            if (shape != null) result["Geometry"] = shape;
            // Scalars only — never the mutable shared X/Y/Length/Side Geometry on the component.
            string description = SafeString(obj.Description);
            if (_store.IsBoundaryDoor(id)) result["BoundaryDoor"] = true;
            if (obj.IconDisplayMode != GH_IconDisplayMode.application)
                result["IconDisplayMode"] = obj.IconDisplayMode.ToString();
            if (IsAuthoredDescription(obj, description)) result["Description"] = description;
            // Unresolved objects carry Guid and KindGuid even in compact output, so the missing
            // kind can still be identified.
            if (HasPlaceholder(obj))
            {
                result["Unresolved"] = true;
                result["Guid"] = obj.InstanceGuid.ToString();
                result["KindGuid"] = obj.ComponentGuid.ToString();
            }
            if (!compact)
            {
                if (!result.ContainsKey("Description")) result["Description"] = description;
                result["Plugin"] = PluginNameForObject(obj);
                result["KindGuid"] = obj.ComponentGuid.ToString();
                result["Guid"] = obj.InstanceGuid.ToString();
            }
            return result;
        }

        /// <summary>
        /// Blank descriptions never count as authored. The factory description is fetched once per
        /// ComponentGuid from the component server's proxy and cached, including an empty string
        /// when lookup fails or no proxy exists. With an empty cached default, any non-blank
        /// description counts as authored.
        /// </summary>
        private static bool IsAuthoredDescription(IGH_DocumentObject obj, string description)
        {
            if (string.IsNullOrWhiteSpace(description)) return false;
            string factoryDescription;
            if (!FactoryDescriptions.TryGetValue(obj.ComponentGuid, out factoryDescription))
            {
                try
                {
                    factoryDescription = Instances.ComponentServer.EmitObjectProxy(obj.ComponentGuid)?.Desc.Description ?? string.Empty;
                }
                catch { factoryDescription = string.Empty; }
                FactoryDescriptions[obj.ComponentGuid] = factoryDescription;
            }
            return !string.Equals(description, factoryDescription, StringComparison.Ordinal);
        }

        /// <summary>
        /// Index is the param's position in the list, so it matches the order of Params.Input or
        /// Params.Output.
        /// </summary>
        private List<Dictionary<string, object>> BuildParams(IList<IGH_Param> parameters, bool isInput, bool compact)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            for (int i = 0; i < parameters.Count; i++)
            {
                result.Add(BuildParam(parameters[i], isInput, i, compact));
            }
            return result;
        }

        /// <summary>
        /// Connected counts sources for inputs and recipients for outputs. WireDisplay is written
        /// only for inputs that are not at the default setting. Placeholder params get Unresolved
        /// and Guid instead of State. Runtime is added only when BuildParamRuntime returns data.
        /// </summary>
        private Dictionary<string, object> BuildParam(IGH_Param param, bool isInput, int index, bool compact)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                ["Name"] = SafeString(param.Name),
                ["Nickname"] = SafeString(param.NickName),
                ["DataType"] = SafeGetTypeName(param),
                ["Optional"] = param.Optional,
                ["Connected"] = isInput ? param.SourceCount > 0 : param.Recipients.Count > 0,
                ["Access"] = param.Access.ToString().ToLowerInvariant(),
                ["Kind"] = isInput ? "input" : "output",
                ["Index"] = index
            };
            if (isInput && param.WireDisplay != GH_ParamWireDisplay.@default)
                dict["WireDisplay"] = param.WireDisplay.ToString().ToLowerInvariant();
            if (!compact)
            {
                dict["Description"] = SafeString(param.Description);
                dict["Guid"] = param.InstanceGuid.ToString();
            }
            // Compact output skips connection lists for outputs. The Connections key is omitted
            // whenever the list is empty.
            List<Dictionary<string, object>> connections = compact && !isInput ? new List<Dictionary<string, object>>() : BuildConnections(param, isInput, compact);
            if (connections.Count > 0) dict["Connections"] = connections;
            if (IsPlaceholder(param))
            {
                dict["Unresolved"] = true;
                dict["Guid"] = param.InstanceGuid.ToString();
            }
            else
            {
                dict["State"] = BuildParamState(param, compact);
            }
            Dictionary<string, object> runtimeData = BuildParamRuntime(param, compact);
            if (runtimeData != null) dict["Runtime"] = runtimeData;
            return dict;
        }
    }
}
