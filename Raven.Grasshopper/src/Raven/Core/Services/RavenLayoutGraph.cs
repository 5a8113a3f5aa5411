/*
 * Indexes a JSON canvas of nodes and groups by ID, records wires between nodes and works out which
 * nodes and subgroups each group contains, however deeply nested. All these indexes are built
 * once, in the constructor. The static helpers parse JSON strictly, read and write node positions
 * and boxes, and convert number tokens. The instance methods use the indexes to find group frames
 * and topological ranks, and to trace input connections back through identity forwarders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services;

internal sealed class RavenLayoutGraph
{
    internal JObject Canvas { get; }
    internal Dictionary<string, JObject> Nodes { get; }
    internal Dictionary<string, JObject> Groups { get; }
    /// <summary>
    /// Position of each node ID in the enumeration of Nodes. Ranks uses it to visit successors in a
    /// stable order.
    /// </summary>
    internal Dictionary<string, int> Order { get; }
    internal Dictionary<string, HashSet<string>> Incoming { get; }
    internal Dictionary<string, HashSet<string>> Outgoing { get; }
    /// <summary>
    /// Unlike Outgoing, this is filled only from input connections and keeps self-connections,
    /// because it bypasses Edge.
    /// </summary>
    internal Dictionary<string, HashSet<string>> Consumers { get; }
    internal Dictionary<string, HashSet<string>> Members { get; }
    internal Dictionary<string, HashSet<string>> Descendants { get; }
    internal RavenLayoutGraph(JObject canvas)
    {
        Canvas = canvas;
        // ToDictionary throws if two objects share an ID. Id throws if an object has none.
        Nodes = Objects(canvas["Nodes"]).ToDictionary(Id, StringComparer.Ordinal);
        Groups = Objects(canvas["Groups"]).ToDictionary(Id, StringComparer.Ordinal);
        Order = Nodes.Keys.Select((id,i)=>(id,i)).ToDictionary(p=>p.id, p=>p.i);
        Incoming = Nodes.Keys.ToDictionary(id=>id, _=>new HashSet<string>());
        Outgoing = Nodes.Keys.ToDictionary(id=>id, _=>new HashSet<string>());
        Consumers = Nodes.Keys.ToDictionary(id=>id, _=>new HashSet<string>());
        // Self-loops and IDs that are not nodes are dropped. The sets make a wire listed on both
        // the input and the output side count once.
        void Edge(string source,string target){ if(source==target||!Nodes.ContainsKey(source)||!Nodes.ContainsKey(target))return; Outgoing[source].Add(target); Incoming[target].Add(source); }
        foreach (var item in Nodes) {
            foreach (var axis in new[] { "X", "Y" }) {
                // A CanvasLocation axis is preferred over the top-level one. Absent or null
                // coordinates pass; only a present value that is not a number throws.
                var token = (item.Value["CanvasLocation"] as JObject)?[axis] ?? item.Value[axis];
                if (token != null && token.Type != JTokenType.Null && Number(token) is null) throw new FormatException($"Node {item.Key} has an invalid {axis} coordinate.");
            }
            foreach (var p in Objects(item.Value["Inputs"])) foreach (var c in Objects(p["Connections"])) { var source=c["NodeID"]?.ToString()??""; Edge(source,item.Key); if(Consumers.TryGetValue(source,out var u)) u.Add(item.Key); }
            foreach (var p in Objects(item.Value["Outputs"])) foreach (var c in Objects(p["Connections"])) Edge(item.Key,c["NodeID"]?.ToString()??"");
        }
        Members=new(); Descendants=new();
        // Depth-first walk where the groups set is also the visited set, so group cycles end. For
        // A containing B and B containing A, Descendants[A] is {B}. Member node IDs are not
        // checked against Nodes.
        foreach (var g in Groups.Keys){var groups=new HashSet<string>();var nodes=new HashSet<string>();var stack=new Stack<string>();stack.Push(g);while(stack.Count>0){var id=stack.Pop();if(groups.Add(id)&&Groups.TryGetValue(id,out var obj)){nodes.UnionWith(Ids(obj["Nodes"]));foreach(var child in Ids(obj["Groups"]))if(Groups.ContainsKey(child))stack.Push(child);}}groups.Remove(g);Members[g]=nodes;Descendants[g]=groups;}
    }
    internal static IEnumerable<JObject> Objects(JToken? array) => (array as JArray ?? new JArray()).OfType<JObject>();
    /// <summary>
    /// Duplicate property names raise an error instead of keeping the last one, and date-like
    /// strings stay strings.
    /// </summary>
    internal static JObject Parse(string text) { using var r=new JsonTextReader(new StringReader(text)){DateParseHandling=DateParseHandling.None}; return JObject.Load(r,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error}); }
    internal static JArray ParseArray(string text) { using var r=new JsonTextReader(new StringReader(text)){DateParseHandling=DateParseHandling.None}; return JArray.Load(r,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error}); }
    internal static IEnumerable<string> Ids(JToken? array) => (array as JArray ?? new JArray()).Select(v=>v.ToString());
    internal static string Id(JObject obj) => obj["ID"]?.ToString() ?? throw new FormatException("Canvas object has no ID.");
    /// <summary>
    /// Accepts JSON numbers or strings parsed with the invariant culture: "1.5e2" gives 150, "1,5"
    /// gives null. NaN and infinities also become null.
    /// </summary>
    internal static double? Number(JToken? value){ double numeric; if(value is not null && value.Type is JTokenType.Integer or JTokenType.Float) numeric=value.Value<double>(); else if(value is null||value.Type!=JTokenType.String||!double.TryParse(value.Value<string>(),NumberStyles.Float,CultureInfo.InvariantCulture,out numeric)) return null; return double.IsNaN(numeric)||double.IsInfinity(numeric)?null:numeric; }
    /// <summary>
    /// Both CanvasLocation coordinates must be numeric; otherwise both top-level X and Y are used.
    /// </summary>
    internal static (double X,double Y)? Point(JObject node){var p=node["CanvasLocation"] as JObject;var x=Number(p?["X"]);var y=Number(p?["Y"]);if(x is null||y is null){x=Number(node["X"]);y=Number(node["Y"]);}return x is null||y is null?null:(x.Value,y.Value);}
    /// <summary>
    /// Rounds to two decimals and removes the top-level X/Y so Point reads the new location.
    /// </summary>
    internal static void SetPoint(JObject node,double x,double y){node["CanvasLocation"]=new JObject{["X"]=Math.Round(x,2),["Y"]=Math.Round(y,2)};node.Remove("X");node.Remove("Y");}
    /// <summary>
    /// Bounds give a top-left corner. Without them the location is a pivot, centred by default.
    /// Example: a node at (100,50) with three inputs, one output and no geometry gets width 64 and
    /// height 16+15*3=61, so the box runs from (68,19.5) to (132,80.5).
    /// </summary>
    internal static CanvasRect? Box(JObject node){var geom=node["Geometry"] as JObject;var bounds=geom?["Bounds"] as JObject;var loc=Point(node);var x=bounds?["X"] is {} bx?Number(bx):loc?.X;var y=bounds?["Y"] is {} by?Number(by):loc?.Y;if(x is null||y is null)return null;static double Value(JToken? token,double fallback,JObject node){if(token==null)return fallback;return Number(token)??throw new FormatException("Invalid node geometry: "+Id(node));}var width=Value(bounds?["Width"]??geom?["W"],64,node);var height=Value(bounds?["Height"]??geom?["H"],Math.Max(20,16+15*Math.Max(1,Math.Max(Objects(node["Inputs"]).Count(),Objects(node["Outputs"]).Count()))),node);if(width<0||height<0)throw new FormatException("Invalid node geometry: "+Id(node));var ox=bounds!=null?0:Value(geom?["PivotDX"],-width/2,node);var oy=bounds!=null?0:Value(geom?["PivotDY"],-height/2,node);return new CanvasRect(x.Value+ox,y.Value+oy,x.Value+ox+width,y.Value+oy+height);}
    /// <summary>
    /// Each frame combines member node boxes and child group frames through CanvasRect.Union with
    /// 12. Results are memoized, and a group already on the current trail yields null, so cycles
    /// stop.
    /// </summary>
    internal Dictionary<string,CanvasRect?> Frames(){var result=new Dictionary<string,CanvasRect?>();CanvasRect? Walk(string id,HashSet<string> trail){if(trail.Contains(id)||!Groups.TryGetValue(id,out var g))return null;if(result.TryGetValue(id,out var existing))return existing;var next=new HashSet<string>(trail){id};var rects=Ids(g["Nodes"]).Where(Nodes.ContainsKey).Select(n=>Box(Nodes[n])).ToList();rects.AddRange(Ids(g["Groups"]).Select(x=>Walk(x,next)));result[id]=CanvasRect.Union(rects,12);return result[id];}foreach(var g in Groups.Keys)Walk(g,new HashSet<string>());return result;}
    /// <summary>
    /// Kahn-style layering where each node gets the longest path from a source. A→B→C gives 0, 1,
    /// 2. Nodes never reaching zero indegree, in or below a cycle, get one more than their highest
    /// predecessor rank, computed in key order.
    /// </summary>
    internal Dictionary<string,int> Ranks(){var ranks=Nodes.Keys.ToDictionary(id=>id, _=>0);var indegree=Incoming.ToDictionary(p=>p.Key,p=>p.Value.Count);var queue=new Queue<string>(Nodes.Keys.Where(id=>indegree[id]==0));var seen=new HashSet<string>();while(queue.Count>0){var id=queue.Dequeue();seen.Add(id);foreach(var next in Outgoing[id].OrderBy(n=>Order[n])){ranks[next]=Math.Max(ranks[next],ranks[id]+1);if(--indegree[next]==0)queue.Enqueue(next);}}foreach(var id in Nodes.Keys.Where(id=>!seen.Contains(id)))ranks[id]=Incoming[id].Count==0?0:Incoming[id].Max(p=>ranks[p])+1;return ranks;}
    /// <summary>
    /// Follows each identity forwarder to its first input's first connection. The seen set stops
    /// the walk on cycles.
    /// </summary>
    internal (string To,string? Input) Signal(JObject reference){var result=Endpoint(reference);var seen=new HashSet<(string,string?)>();while(seen.Add(result)&&Nodes.TryGetValue(result.To,out var candidate)&&RavenCanvasContracts.IdentityForwarder(candidate))result=Endpoint((JObject)candidate["Inputs"]![0]!["Connections"]![0]!);return result;}
    internal JArray Signals(JObject? node)=>new(Objects(node?["Inputs"]).Select(p=>new JArray(Objects(p["Connections"]).Select(c=>{var result=Signal(c);return new JArray(result.To,result.Input is null?JValue.CreateNull():new JValue(result.Input));}))));
    /// <summary>
    /// Counts every node along a forwarder chain, forwarders included, per input index. Input 0
    /// wired to forwarder F fed by S gives (0,F)=1 and (0,S)=1.
    /// </summary>
    internal Dictionary<(int Input,string Node),int> References(JObject? node){var result=new Dictionary<(int Input,string Node),int>();var i=0;foreach(var p in Objects(node?["Inputs"])){foreach(var c in Objects(p["Connections"])){var id=c["NodeID"]?.ToString()??"";var seen=new HashSet<string>();while(seen.Add(id)){var key=(i,id);result.TryGetValue(key,out var count);result[key]=count+1;if(!Nodes.TryGetValue(id,out var candidate)||!RavenCanvasContracts.IdentityForwarder(candidate))break;id=candidate["Inputs"]![0]!["Connections"]![0]!["NodeID"]!.ToString();}}i++;}return result;}
    /// <summary>
    /// Matches an output by Name, then by Nickname, then takes the only output when no name is
    /// given. It returns the matched Name, or the raw ParamName if nothing matched.
    /// </summary>
    private (string To,string? Input) Endpoint(JObject r){var id=r["NodeID"]?.ToString()??"";var name=r["ParamName"]?.Value<string>();var outs=Nodes.TryGetValue(id,out var source)?Objects(source["Outputs"]).ToList():new List<JObject>();var output=outs.FirstOrDefault(p=>p["Name"]?.Value<string>()==name)??outs.FirstOrDefault(p=>!string.IsNullOrEmpty(name)&&p["Nickname"]?.Value<string>()==name)??(name==null&&outs.Count==1?outs[0]:null);return (id,output?["Name"]?.Value<string>()??name);}
}
