/*
 * Defines the JSON-serializable shape of a canvas graph and the helpers that read Grasshopper
 * objects into that shape. IgniteCanvasModel holds nodes and groups; each node holds input and
 * output params, each param holds connections, and a node can nest a whole canvas in Subgraph. The
 * canonical-JSON writers turn dictionaries, lists, tokens and numbers into one fixed text form,
 * and Sha256Hex turns any string into a lowercase hex digest. The probing helpers use the
 * component server or reflection, catch every exception, and return null, false or a fallback name
 * instead. ParamInterfacePlan, NodeBuildContext and ImportContext carry working state and result
 * tallies through an import.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino;

namespace Raven.Core.Services
{
    public partial class IgniteCanvasService
    {
        /// <summary>
        /// Static, so one dictionary is shared by every instance of the service and lives as long
        /// as the type is loaded.
        /// </summary>
        static readonly Dictionary<Guid, string> FactoryDescriptions = new Dictionary<Guid, string>();

        /// <summary>
        /// Root of a serialized canvas; the same type reappears as IgniteNodeModel.Subgraph, so the
        /// format nests to any depth.
        /// </summary>
        private sealed class IgniteCanvasModel
        {
            public string SchemaVersion { get; set; }
            public string DocumentGuid { get; set; }
            public string ArchiveHash { get; set; }
            public string GraphHash { get; set; }
            public List<IgniteNodeModel> Nodes { get; set; }
            public List<IgniteGroupModel> Groups { get; set; }
        }

        private sealed class IgniteNodeModel
        {
            /// <summary>
            /// Integer key that IgniteConnectionModel.NodeID and IgniteGroupModel.Nodes use, since
            /// both of those fields are ints.
            /// </summary>
            public int ID { get; set; }
            public string QualifiedName { get; set; }
            public string Name { get; set; }
            public string Nickname { get; set; }
            public string Tag { get; set; }
            public bool BoundaryDoor { get; set; }
            public string IconDisplayMode { get; set; }
            public string Description { get; set; }
            public string Category { get; set; }
            public PointModel CanvasLocation { get; set; }
            public string Guid { get; set; }
            public string KindGuid { get; set; }
            public bool Unresolved { get; set; }
            public List<IgniteParamModel> Inputs { get; set; }
            public List<IgniteParamModel> Outputs { get; set; }
            /// <summary>
            /// Kept as a raw JToken so any JSON shape survives a round trip; WriteCanonicalJson
            /// writes tokens out unchanged rather than re-sorting them.
            /// </summary>
            public JToken State { get; set; }
            public string ScriptHash { get; set; }
            /// <summary>
            /// The JSON property names differ from the C# names, so code that reads the raw JSON
            /// must look for the prefixed keys.
            /// </summary>
            [JsonProperty("__RavenScriptSource")]
            public string ScriptSource { get; set; }
            [JsonProperty("__RavenPortIntent")]
            public JObject PortIntent { get; set; }
            public IgniteCanvasModel Subgraph { get; set; }
            public List<string> Groups { get; set; }
        }

        private sealed class IgniteParamModel
        {
            public string Name { get; set; }
            public string Nickname { get; set; }
            public string Description { get; set; }
            public string DataType { get; set; }
            /// <summary>
            /// Nullable so a missing value stays distinct from an explicit false when deserialized.
            /// </summary>
            public bool? Optional { get; set; }
            public bool? Connected { get; set; }
            public string Access { get; set; }
            public string WireDisplay { get; set; }
            public string Guid { get; set; }
            public string KindGuid { get; set; }
            public bool Unresolved { get; set; }
            public string Kind { get; set; }
            public int? Index { get; set; }
            public List<IgniteConnectionModel> Connections { get; set; }
            public JToken State { get; set; }
        }

        /// <summary>
        /// A connection can name its source twice: by NodeID and ParamName, and by NodeGuid and
        /// ParamGuid.
        /// </summary>
        private sealed class IgniteConnectionModel
        {
            public int NodeID { get; set; }
            public string ParamName { get; set; }
            public string NodeGuid { get; set; }
            public string ParamGuid { get; set; }

            /// <summary>
            /// These two properties are JsonIgnore, so they exist only in memory and are lost on
            /// any save and reload.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public bool WasConnected { get; set; }
            [Newtonsoft.Json.JsonIgnore]
            public Guid? LiveSourceGuid { get; set; }
        }

        private sealed class IgniteGroupModel
        {
            /// <summary>
            /// Group IDs are strings, while node IDs are ints.
            /// </summary>
            public string ID { get; set; }
            public string Guid { get; set; }
            public string Name { get; set; }
            public string Nickname { get; set; }
            public string Description { get; set; }
            public string Color { get; set; }
            public List<int> Nodes { get; set; }
            public List<string> Groups { get; set; }
        }

        private sealed class PointModel
        {
            public double X { get; set; }
            public double Y { get; set; }
        }

        /// <summary>
        /// Keeps only the Guid, Name, Index and State entries of each param dictionary and writes
        /// null for any missing key. Items that are not Dictionary&lt;string, object&gt; are
        /// skipped, and a non-enumerable input gives an empty list. Example: [{Name:"A", Extra:1},
        /// "x"] becomes [{Guid:null, Name:"A", Index:null, State:null}].
        /// </summary>
        private List<object> BuildArchiveParamProjection(object paramCollection)
        {
            var projection = new List<object>();
            if (!(paramCollection is IEnumerable enumerable))
            {
                return projection;
            }

            foreach (var item in enumerable)
            {
                if (!(item is Dictionary<string, object> param))
                {
                    continue;
                }

                projection.Add(new Dictionary<string, object>
                {
                    ["Guid"] = param.ContainsKey("Guid") ? param["Guid"] : null,
                    ["Name"] = param.ContainsKey("Name") ? param["Name"] : null,
                    ["Index"] = param.ContainsKey("Index") ? param["Index"] : null,
                    ["State"] = param.ContainsKey("State") ? param["State"] : null
                });
            }

            return projection;
        }

        private string Sha256Hex(string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // Null is hashed as the empty string, so null and "" give the same digest.
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                byte[] digest = sha256.ComputeHash(bytes);
                var builder = new StringBuilder(digest.Length * 2);
                foreach (byte value in digest)
                {
                    // Each byte becomes two lowercase hex digits, so a SHA-256 result is always 64
                    // characters.
                    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }

        private string CanonicalJson(object value)
        {
            StringBuilder builder = new StringBuilder();
            WriteCanonicalJson(builder, value);
            return builder.ToString();
        }

        /// <summary>
        /// Checks run in a fixed order: null, JToken, string-keyed dictionary, number, any other
        /// enumerable, and last JsonConvert for everything else. Only IDictionary&lt;string,
        /// object&gt; has its keys sorted. Other dictionaries, such as Dictionary&lt;string,
        /// string&gt;, go to the enumerable branch and are written as an array of Key/Value pairs
        /// in enumeration order.
        /// </summary>
        private void WriteCanonicalJson(StringBuilder sb, object value)
        {
            if (value == null)
            {
                sb.Append("null");
                return;
            }

            if (value is JToken jsonToken)
            {
                // The token keeps its own property order, so two JObjects holding the same
                // properties in a different order give different text.
                sb.Append(jsonToken.ToString(Formatting.None));
                return;
            }

            if (value is IDictionary<string, object> dict)
            {
                sb.Append('{');
                var first = true;
                // Ordinal key order makes the output independent of insertion order, so {b,a} and
                // {a,b} produce the same string and the same hash.
                foreach (var kv in dict.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // The key goes through JsonConvert so that it is quoted and escaped like any
                    // other JSON string.
                    sb.Append(JsonConvert.SerializeObject(kv.Key));
                    sb.Append(':');
                    WriteCanonicalJson(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }

            // Numbers are handled here so they never reach the JsonConvert fallback, which would
            // write a double 1.0 as "1.0" rather than "1".
            if (TryWriteCanonicalNumber(sb, value))
            {
                return;
            }

            // Strings implement IEnumerable of char, so they are excluded here and reach
            // JsonConvert as quoted strings.
            if (value is IEnumerable enumerable && !(value is string))
            {
                sb.Append('[');
                var first = true;
                foreach (var item in enumerable)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteCanonicalJson(sb, item);
                }
                sb.Append(']');
                return;
            }

            sb.Append(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Integer types are written in invariant culture, so no culture-specific formatting can
        /// change the text. A float is widened to double before formatting, which shows its binary
        /// value: 0.1f is written as 0.10000000149011612.
        /// </summary>
        private bool TryWriteCanonicalNumber(StringBuilder sb, object value)
        {
            switch (value)
            {
                case byte number:
                    sb.Append(number.ToString(CultureInfo.InvariantCulture));
                    return true;
                case sbyte number:
                    sb.Append(number.ToString(CultureInfo.InvariantCulture));
                    return true;
                case short number:
                    sb.Append(number.ToString(CultureInfo.InvariantCulture));
                    return true;
                case ushort number:
                    sb.Append(number.ToString(CultureInfo.InvariantCulture));
                    return true;
                case int number:
                    sb.Append(number.ToString(CultureInfo.InvariantCulture));
                    return true;
                case uint number:
                    sb.Append(number.ToString(CultureInfo.InvariantCulture));
                    return true;
                case long number:
                    sb.Append(number.ToString(CultureInfo.InvariantCulture));
                    return true;
                case ulong number:
                    sb.Append(number.ToString(CultureInfo.InvariantCulture));
                    return true;
                case float number:
                    WriteCanonicalFloatingNumber(sb, number);
                    return true;
                case double number:
                    WriteCanonicalFloatingNumber(sb, number);
                    return true;
                case decimal number:
                    WriteCanonicalDecimal(sb, number);
                    return true;
                default:
                    return false;
            }
        }

        private void WriteCanonicalFloatingNumber(StringBuilder sb, double value)
        {
            // NaN and the infinities have no JSON number form, so JsonConvert decides how they are
            // written.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                sb.Append(JsonConvert.SerializeObject(value));
                return;
            }

            // The range check keeps Convert.ToInt64 from overflowing. The upper bound is strict
            // because long.MaxValue rounds to 2^63 as a double, which is outside the long range.
            // Only values just above an integer collapse: 3.0000000001 % 1 is about 1e-10 and is
            // written as "3". For 2.9999999999 the remainder is about 0.9999999999, so that value
            // falls through to G17.
            if (value >= long.MinValue && value < long.MaxValue && Math.Abs(value % 1.0) < 1E-9)
            {
                // Math.Round snaps a near-integer such as 3.0000000001 to the exact integer before
                // conversion.
                sb.Append(Convert.ToInt64(Math.Round(value)).ToString(CultureInfo.InvariantCulture));
                return;
            }

            // G17 gives enough digits for the text to parse back to the same double.
            sb.Append(value.ToString("G17", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Whole decimals lose their scale, so 5.00m is written as "5". Fractional decimals keep
        /// it, so 2.50m is written as "2.50" while 2.5m is written as "2.5", and those two give
        /// different hashes.
        /// </summary>
        private void WriteCanonicalDecimal(StringBuilder sb, decimal value)
        {
            if (decimal.Truncate(value) == value)
            {
                // decimal.ToInt64 throws for whole values outside the long range, and nothing in
                // this method catches that.
                sb.Append(decimal.ToInt64(value).ToString(CultureInfo.InvariantCulture));
                return;
            }

            sb.Append(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Every exception from the component server is turned into a null result.
        /// </summary>
        private IGH_DocumentObject TryEmitDefaultObject(Guid kindGuid)
        {
            try
            {
                return Instances.ComponentServer.EmitObject(kindGuid);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries two ways to get a new param of the same kind. First it asks the component server
        /// for the param's ComponentGuid; if that fails or does not produce an IGH_Param, it calls
        /// the runtime type's parameterless constructor through reflection. If neither works, for
        /// example when the type has no such constructor, the result is null.
        /// </summary>
        private IGH_Param TryCreateFreshParam(IGH_Param current)
        {
            try
            {
                if (TryEmitDefaultObject(current.ComponentGuid) is IGH_Param emitted)
                {
                    return emitted;
                }
            }
            catch
            {
            }

            try
            {
                return Activator.CreateInstance(current.GetType()) as IGH_Param;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Any exception from reading the cluster's document becomes null, so callers must handle
        /// null here.
        /// </summary>
        private GH_Document SafeGetClusterDocument(GH_Cluster cluster)
        {
            try
            {
                return cluster.Document(null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Groups are always reported as enabled. For other objects the first bool property found
        /// wins, in this order: Enabled (inverted), IsEnabled (inverted), Disabled (used as is). If
        /// none exists, or reflection throws (including an ambiguous match), the object counts as
        /// enabled.
        /// </summary>
        private bool IsObjectDisabled(IGH_DocumentObject obj)
        {
            if (obj is GH_Group)
            {
                return false;
            }

            try
            {
                var type = obj.GetType();
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                PropertyInfo enabledProp = type.GetProperty("Enabled", flags);
                if (enabledProp != null && enabledProp.PropertyType == typeof(bool))
                {
                    return !(bool)enabledProp.GetValue(obj);
                }

                PropertyInfo isEnabledProp = type.GetProperty("IsEnabled", flags);
                if (isEnabledProp != null && isEnabledProp.PropertyType == typeof(bool))
                {
                    return !(bool)isEnabledProp.GetValue(obj);
                }

                PropertyInfo disabledProp = type.GetProperty("Disabled", flags);
                if (disabledProp != null && disabledProp.PropertyType == typeof(bool))
                {
                    return (bool)disabledProp.GetValue(obj);
                }
            }
            catch
            {
            }

            return false;
        }

        private bool IsObjectSelected(IGH_DocumentObject obj)
        {
            try
            {
                // Objects without attributes count as not selected.
                return obj.Attributes != null && obj.Attributes.Selected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers the param's generic data type, with any "GH_" prefix removed (matched
        /// case-insensitively): GH_Param&lt;GH_Number&gt; gives "Number". If that name is empty
        /// after trimming, or no data type is found, it uses the param's own runtime type name. If
        /// even that throws, it returns "Unknown".
        /// </summary>
        private string SafeGetTypeName(IGH_Param param)
        {
            try
            {
                Type goo = TryGetParamGooType(param);
                if (goo != null)
                {
                    string gooName = goo.Name;
                    if (gooName.StartsWith("GH_", StringComparison.OrdinalIgnoreCase))
                    {
                        gooName = gooName.Substring(3);
                    }
                    if (!string.IsNullOrWhiteSpace(gooName))
                    {
                        return gooName;
                    }
                }
            }
            catch
            {
            }

            try
            {
                return param.GetType().Name;
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Walks up the base-type chain until it reaches a closed form of GH_Param&lt;T&gt; and
        /// returns T. The match is by the generic definition's full-name string. It returns null
        /// for params that do not derive from GH_Param&lt;T&gt;.
        /// </summary>
        private Type TryGetParamGooType(IGH_Param param)
        {
            try
            {
                Type type = param.GetType();
                while (type != null)
                {
                    if (type.IsGenericType && type.GetGenericTypeDefinition().FullName == "Grasshopper.Kernel.GH_Param`1")
                    {
                        Type[] args = type.GetGenericArguments();
                        return args.Length > 0 ? args[0] : null;
                    }
                    type = type.BaseType;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Blank nicknames become null, as does anything that is not a component, param or group.
        /// </summary>
        private string GetNickname(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component component)
            {
                return SafeString(component.NickName);
            }

            if (obj is IGH_Param param)
            {
                return SafeString(param.NickName);
            }

            if (obj is GH_Group group)
            {
                return SafeString(group.NickName);
            }

            return null;
        }

        /// <summary>
        /// Clusters get a fixed name. Other objects are looked up linearly among the server's
        /// proxies by ComponentGuid, and the non-blank Category, SubCategory and Name are joined
        /// with dots: "Maths", null, "Addition" gives "Maths.Addition". If a proxy with a Desc is
        /// found but all three parts are blank, the empty string is returned and the fallback is
        /// not used.
        /// </summary>
        private string QualifiedNameForObject(IGH_DocumentObject obj)
        {
            try
            {
                if (obj is GH_Cluster)
                {
                    return "Special.Cluster";
                }

                var proxy = Instances.ComponentServer.ObjectProxies.Cast<IGH_ObjectProxy>().FirstOrDefault(p => p.Guid == obj.ComponentGuid);
                if (proxy?.Desc != null)
                {
                    var desc = proxy.Desc;
                    return string.Join(".", new[] { SafeString(desc.Category), SafeString(desc.SubCategory), SafeString(desc.Name) }.Where(part => !string.IsNullOrWhiteSpace(part)));
                }
            }
            catch
            {
            }

            // Fallback used when no proxy matches or the lookup throws. It builds the same dotted
            // form from the object's own fields, then falls back to its Name, then to the empty
            // string.
            string fallback = string.Join(".", new[] { SafeString(obj.Category), SafeString(obj.SubCategory), SafeString(obj.Name) }.Where(part => !string.IsNullOrWhiteSpace(part)));
            return !string.IsNullOrWhiteSpace(fallback) ? fallback : (SafeString(obj.Name) ?? string.Empty);
        }

        private string PluginNameForObject(IGH_DocumentObject obj)
        {
            try
            {
                // Returns null when no proxy matches, when the proxy's library assembly cannot be
                // found, or when the lookup throws.
                var proxy = Instances.ComponentServer.ObjectProxies.Cast<IGH_ObjectProxy>().FirstOrDefault(p => p.Guid == obj.ComponentGuid);
                if (proxy == null) return null;
                var assemblyInfo = Instances.ComponentServer.FindAssembly(proxy.LibraryGuid);
                return assemblyInfo != null ? SafeString(assemblyInfo.Name) : null;
            }
            catch
            {
                return null;
            }
        }

        // Instance guids of every top-level object in the document.
        private static HashSet<Guid> LiveObjectGuids(GH_Document doc)
        {
            // A null document gives an empty set; null objects and objects whose instance guid is
            // Guid.Empty are skipped.
            var set = new HashSet<Guid>();
            if (doc == null) return set;
            foreach (var o in doc.Objects)
            {
                if (o != null && o.InstanceGuid != Guid.Empty) set.Add(o.InstanceGuid);
            }
            return set;
        }

        // Member ids from the group's recorded ObjectIDs (only those still present
        // in the document), followed by any extra members exposed through an
        // "Objects" property.
        private IEnumerable<Guid> GetGroupMemberGuids(GH_Document doc, GH_Group group, HashSet<Guid> live)
        {
            // This is an iterator, so nothing below runs until the caller enumerates it, and the
            // group is read at that moment. The seen set removes duplicates across both sources,
            // and the recorded IDs come out first.
            var seen = new HashSet<Guid>();

            if (group.ObjectIDs != null)
            {
                foreach (var id in group.ObjectIDs)
                {
                    if (id == Guid.Empty) continue;
                    // An ID is kept when there is no document, when it is in the live set, or when
                    // FindObject still finds it. When doc is not null, live must not be null.
                    if (doc != null && !live.Contains(id) && doc.FindObject(id, true) == null) continue;
                    if (seen.Add(id)) yield return id;
                }
            }

            IEnumerable objects = null;
            try
            {
                // Reading the "Objects" property through reflection may fail or find nothing; then
                // only the recorded IDs are returned. Members from this property are not checked
                // against the live set.
                var objectsProp = group.GetType().GetProperty("Objects");
                if (objectsProp != null)
                {
                    objects = objectsProp.GetValue(group) as IEnumerable;
                }
            }
            catch
            {
            }

            if (objects == null) yield break;

            foreach (var member in objects)
            {
                if (!(member is IGH_DocumentObject obj) || obj.InstanceGuid == Guid.Empty) continue;
                if (seen.Add(obj.InstanceGuid)) yield return obj.InstanceGuid;
            }
        }

        private string ColorToHex(Color color)
        {
            // Alpha is written first, giving #AARRGGBB: opaque red becomes "#FFFF0000".
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
        }

        private string SafeString(string value)
        {
            // Turns empty and whitespace-only strings into null, so the join filters and ??
            // fallbacks above treat blanks as missing.
            return !string.IsNullOrWhiteSpace(value) ? value : null;
        }

        /// <summary>
        /// HasStructuralChanges is true only when there are removals or insertions; Retained
        /// entries alone do not count.
        /// </summary>
        private sealed class ParamInterfacePlan
        {
            public Dictionary<int, IGH_Param> Retained { get; } = new Dictionary<int, IGH_Param>();
            public List<IGH_Param> Removals { get; } = new List<IGH_Param>();
            public List<ParamInsertion> Insertions { get; } = new List<ParamInsertion>();
            public bool HasStructuralChanges => Removals.Count > 0 || Insertions.Count > 0;
        }

        private sealed class ParamInsertion
        {
            /// <summary>
            /// DesiredIndex and Model are set once here and have no setters.
            /// </summary>
            public ParamInsertion(int desiredIndex, IgniteParamModel model) { DesiredIndex = desiredIndex; Model = model; }
            public int DesiredIndex { get; }
            public IgniteParamModel Model { get; }
        }

        private sealed class NodeBuildContext
        {
            public IgniteNodeModel Model { get; set; }
            public IGH_DocumentObject Object { get; set; }
        }

        /// <summary>
        /// Shared state for one import. Document and Store are fixed when the context is created,
        /// while the dictionaries, message lists and counters are filled as the import proceeds.
        /// NodesById is keyed by the model's integer node ID; the two RequestedGuid maps are keyed
        /// by guid.
        /// </summary>
        private sealed class ImportContext
        {
            public ImportContext(GH_Document document, RavenObjectStore store)
            {
                Document = document;
                Store = store;
            }

            public GH_Document Document { get; }
            public RavenObjectStore Store { get; }
            public bool DocumentGuidSet { get; set; }
            public int ConnectionsApplied { get; set; }
            public int GroupsCreated { get; set; }
            public Dictionary<int, IGH_DocumentObject> NodesById { get; } = new Dictionary<int, IGH_DocumentObject>();
            public Dictionary<Guid, IGH_DocumentObject> NodesByRequestedGuid { get; } = new Dictionary<Guid, IGH_DocumentObject>();
            public Dictionary<Guid, IGH_Param> ParamsByRequestedGuid { get; } = new Dictionary<Guid, IGH_Param>();
            public List<string> KindFallbacks { get; } = new List<string>();
            public List<string> NodeFailures { get; } = new List<string>();
            public List<string> ParamFailures { get; } = new List<string>();
            public List<string> ConnectionFailures { get; } = new List<string>();
            public List<object> ConnectionChanges { get; } = new List<object>();
            public List<string> GroupFailures { get; } = new List<string>();
            public List<string> GroupWarnings { get; } = new List<string>();
            public List<int> AssignedNodeIds { get; } = new List<int>();

            public int NodesAdded { get; set; }
            public int NodesUpdated { get; set; }
            public int NodesReplaced { get; set; }
            public int NodesDeleted { get; set; }
            public int NodesUnchanged { get; set; }
            public int ConnectionsReconciled { get; set; }
            public int GroupsRebuilt { get; set; }

            public bool PreserveExistingIdentity { get; set; }
            public bool DeferStableIdentity { get; set; }
        }
    }
}
