/*
 * Decides which canvas edits a set of zones permits. The constructor validates and copies the zone
 * descriptors, and gives zones bound to a node or group a rectangle rebuilt from the layout
 * graph's boxes. Workspace zones bound where nodes may sit, and locked zones forbid placement and
 * edits. Violations compares a before graph with an after graph, node by node and then group by
 * group, through LockFor, Within and BoundaryDoor. It returns one JSON record per distinct node,
 * zone label and kind of edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services {
/// <summary>
/// Holds only the zone list, so every query reads whatever rectangles the constructor left in
/// Zones.
/// </summary>
internal sealed class RavenCanvasAuthority {
 /// <summary>
 /// Zone label used in violation records for edits that fall outside all workspaces.
 /// </summary>
 internal const string Outside="outside every workspace";
 /// <summary>
 /// Deep copies of the validated zones; the constructor may overwrite their "rect" values.
 /// </summary>
 internal readonly List<JObject> Zones;
 /// <summary>
 /// Rebuilt on every access, and zones whose rect does not parse are left out, so later `.Value`
 /// calls on a workspace rect can rely on a parsed rectangle.
 /// </summary>
 internal List<JObject> Workspaces=>Zones.Where(z=>z["mode"]?.ToString()=="workspace"&&CanvasRect.From(z["rect"])!=null).ToList();
 /// <summary>
 /// A "node" binding takes precedence over a "group" binding, and a group missing from
 /// graph.Members gives no members. Member ids absent from graph.Nodes are skipped. When the union
 /// with its margin of 12 yields null, the zone keeps whatever rect it already had.
 /// </summary>
 internal RavenCanvasAuthority(JArray zones,RavenLayoutGraph graph){var values=RavenLayoutGraph.Objects(RavenCanvasContracts.ValidateZones(new JObject{["zones"]=(JArray)zones.DeepClone()}.ToString()));Zones=values.Select(z=>(JObject)z.DeepClone()).ToList();foreach(var z in Zones){IEnumerable<string>members;if(z["node"]!=null&&z["node"].Type!=JTokenType.Null){members=new[]{z["node"].ToString()};}else if(z["group"]?.Type==JTokenType.String&&graph.Members.TryGetValue(z["group"].ToString(),out var group)){members=group;}else{members=Array.Empty<string>();}var rect=CanvasRect.Union(members.Where(graph.Nodes.ContainsKey).Select(id=>RavenLayoutGraph.Box(graph.Nodes[id])),12);if(rect!=null)z["rect"]=rect.Value.Json();}}
 /// <summary>
 /// With no workspace zones every box counts as within, including a null box.
 /// </summary>
 internal bool Within(CanvasRect?box)=>Workspaces.Count==0||Workspaces.Any(z=>CanvasRect.From(z["rect"]).Value.Contains(box));
 internal bool PlacementAllowed(CanvasRect box)=>Within(box)&&!Zones.Any(z=>z["mode"]?.ToString()=="locked"&&CanvasRect.From(z["rect"]) is CanvasRect r&&r.Intersects(box));
 /// <summary>
 /// A point is locked if a locked rectangle contains it, or if workspaces exist and none of them
 /// contains it.
 /// </summary>
 internal bool PointLocked(double x,double y)=>Zones.Any(z=>z["mode"]?.ToString()=="locked"&&CanvasRect.From(z["rect"]) is CanvasRect r&&r.Contains(x,y))||(Workspaces.Count>0&&!Workspaces.Any(z=>CanvasRect.From(z["rect"]).Value.Contains(x,y)));
 /// <summary>
 /// Falls back from label to id, then to a fixed text.
 /// </summary>
 private static string Label(JObject zone)=>(string)zone["label"]??(string)zone["id"]??"locked zone";
 /// <summary>
 /// Returns the first locked zone, in list order, that catches the node. A node binding compares
 /// ids, and a group binding checks membership. Only an unbound zone is tested by rectangle
 /// overlap, so a group zone whose group is missing never matches. Passing zones limits the search,
 /// as Violations does for zones that forbid references.
 /// </summary>
 internal JObject LockFor(JObject node,RavenLayoutGraph graph,IEnumerable<JObject> zones=null){if(node==null)return null;foreach(var z in zones??Zones){if(z["mode"]?.ToString()!="locked")continue;var hit=z["node"]!=null&&z["node"].Type!=JTokenType.Null?z["node"].ToString()==RavenLayoutGraph.Id(node):z["group"]?.Type==JTokenType.String?graph.Members.TryGetValue(z["group"].ToString(),out var m)&&m.Contains(RavenLayoutGraph.Id(node)):RavenLayoutGraph.Box(node) is CanvasRect b&&CanvasRect.From(z["rect"]) is CanvasRect r&&r.Intersects(b);if(hit)return z;}return null;}
 /// <summary>
 /// A door must carry BoundaryDoor true, be an identity forwarder and have consumers. Without
 /// workspaces that is enough. Otherwise a depth-first walk follows outside forwarders downstream
 /// until some consumer lies within a workspace, and `seen` stops cycles. The door's own box must
 /// then lie inside the Expand(120) rectangle of a workspace or of the producer feeding its first
 /// input's first connection.
 /// </summary>
 internal bool BoundaryDoor(JObject node,RavenLayoutGraph graph){if(!(node["BoundaryDoor"]?.Type==JTokenType.Boolean)||!node["BoundaryDoor"].Value<bool>()||!RavenCanvasContracts.IdentityForwarder(node)||!graph.Consumers.TryGetValue(RavenLayoutGraph.Id(node),out var consumers)||consumers.Count==0)return false;if(Workspaces.Count==0)return true;var pending=new Stack<string>();pending.Push(RavenLayoutGraph.Id(node));var seen=new HashSet<string>();bool inside=false;while(pending.Count>0){var current=pending.Pop();if(!seen.Add(current))continue;foreach(var consumer in graph.Consumers[current]){if(Within(RavenLayoutGraph.Box(graph.Nodes[consumer])))inside=true;else if(RavenCanvasContracts.IdentityForwarder(graph.Nodes[consumer]))pending.Push(consumer);}}if(!inside||!(RavenLayoutGraph.Box(node) is CanvasRect door))return false;var feed=graph.Signal((JObject)node["Inputs"][0]["Connections"][0]);var drivers=Workspaces.Select(z=>CanvasRect.From(z["rect"])).ToList();if(graph.Nodes.TryGetValue(feed.Item1,out var producer))drivers.Add(RavenLayoutGraph.Box(producer));return drivers.Any(r=>r!=null&&r.Value.Expand(120).Contains(door));}
 /// <summary>
 /// A node is locked if a locked zone catches it, or if it sits outside the workspaces without
 /// qualifying as a boundary door.
 /// </summary>
 internal HashSet<string> LockedNodes(RavenLayoutGraph graph)=>new HashSet<string>(graph.Nodes.Where(p=>LockFor(p.Value,graph)!=null||(!Within(RavenLayoutGraph.Box(p.Value))&&!BoundaryDoor(p.Value,graph))).Select(p=>p.Key));
 /// <summary>
 /// Produces the comparable content of a node by recursively removing runtime, geometry and hash
 /// keys. Inside "items" arrays it also drops Source and SourceCount entries, plus Bounds and Pivot
 /// drawing values under an object named Attributes. It then strips the top-level identity keys,
 /// and keeps BoundaryDoor only when it is true.
 /// </summary>
 internal static JObject Authored(JObject node){HashSet<string>ignored=new HashSet<string>{"Runtime","Geometry","Metadata","CanvasJson","ArchiveHash","GraphHash","CanvasLocation","Selected","Connected","Subgraph"};JToken Strip(JToken token){var arr=token as JArray;if(arr!=null)return new JArray(arr.Select(Strip));var obj=token as JObject;if(obj==null)return token.DeepClone();var output=new JObject();foreach(var p in obj.Properties().Where(p=>!ignored.Contains(p.Name))){if(p.Name=="items"&&p.Value is JArray items){output[p.Name]=new JArray(items.Where(i=>!(i is JObject item)||(!new[]{"Source","SourceCount"}.Contains(item["name"]?.ToString())&&!(obj["name"]?.ToString()=="Attributes"&&new[]{"Bounds","Pivot"}.Contains(item["name"]?.ToString())&&new[]{"gh_drawing_pointf","gh_drawing_rectanglef"}.Contains(item["type_name"]?.ToString())))).Select(Strip));continue;}output[p.Name]=Strip(p.Value);}return output;}var output=(JObject)Strip(node);foreach(string key in new[]{"KindGuid","Guid","Name","__RavenPortIntent"})output.Remove(key);if(!(output["BoundaryDoor"]?.Value<bool>()==true))output.Remove("BoundaryDoor");return output;}
 /// <summary>
 /// Removes every Connections property at any depth; with labels set it also removes Nickname,
 /// Description and Tag.
 /// </summary>
 private static JToken WithoutConnections(JToken token,bool labels=false){JArray b=token as JArray;if(b!=null)return new JArray(b.Select(v=>WithoutConnections(v,labels)));JObject c=token as JObject;if(c==null)return token.DeepClone();return new JObject(c.Properties().Where(p=>p.Name!="Connections"&&(!labels||!new[]{"Nickname","Description","Tag"}.Contains(p.Name))).Select(p=>new JProperty(p.Name,WithoutConnections(p.Value,labels))));}
 /// <summary>
 /// Counts connections per (input position, signal pair). For example, two connections from the
 /// same source into the first input give the key index 0 a count of 2. A null node yields an empty
 /// map.
 /// </summary>
 internal static Dictionary<(int,string,string),int> Bindings(RavenLayoutGraph graph,JObject node){var bindings=new Dictionary<(int,string,string),int>();int index=0;foreach(var input in RavenLayoutGraph.Objects(node?["Inputs"])){foreach(var c in RavenLayoutGraph.Objects(input["Connections"])){var feed=graph.Signal(c);var key=(index,feed.Item1,feed.Item2);bindings.TryGetValue(key,out var count);bindings[key]=count+1;}index++;}return bindings;}
 /// <summary>
 /// Treats a node as moved if only one side has a point, or if either coordinate differs by more
 /// than 0.5.
 /// </summary>
 private static bool Moved(JObject a,JObject b){var left=RavenLayoutGraph.Point(a);var right=RavenLayoutGraph.Point(b);return left.HasValue!=right.HasValue||(left.HasValue&&right.HasValue&&Math.Max(Math.Abs(left.Value.Item1-right.Value.Item1),Math.Abs(left.Value.Item2-right.Value.Item2))>0.5);}
 /// <summary>
 /// Kinds are ranked as created, deleted, moved, edited and then resized. When the signals compare
 /// unequal, "edited" is reported as "rewired". The lock is looked up on the old node first, then
 /// the new one, and for a created node by overlap with its box. An edit outside the workspaces is
 /// excused for a permitted door, or when only connections changed in place. A new or added
 /// reference or binding into a zone with allowReferences false is reported once, at the first
 /// dependency in ordinal order. The `seen` key stops duplicate records.
 /// </summary>
 internal JArray Violations(RavenLayoutGraph after,RavenLayoutGraph before,bool nativeFrames=false){var result=new JArray();if(Zones.Count==0)return result;HashSet<string>seen=new HashSet<string>();void Add(string id,string zone,string change){string key=id+"\0"+zone+"\0"+change;if(seen.Add(key))result.Add(new JObject{["node"]=id,["zone"]=zone,["edit"]=change});}var noReferenceZones=Zones.Where(z=>z["allowReferences"]!=null&&!z["allowReferences"].Value<bool>()).ToList();foreach(var id in before.Nodes.Keys.Concat(after.Nodes.Keys).Distinct()){after.Nodes.TryGetValue(id,out var now);before.Nodes.TryGetValue(id,out var old);bool moved=now!=null&&old!=null&&Moved(now,old);CanvasRect? box=now!=null?RavenLayoutGraph.Box(now):(CanvasRect?)null;CanvasRect? oldBox=old!=null?RavenLayoutGraph.Box(old):(CanvasRect?)null;bool sized=box!=null&&oldBox!=null&&(Math.Abs(box.Value.Width-oldBox.Value.Width)>0.5||Math.Abs(box.Value.Height-oldBox.Value.Height)>0.5);bool edited=now!=null&&old!=null&&!JToken.DeepEquals(Authored(now),Authored(old));string change=old==null?"created":now==null?"deleted":moved?"moved":edited?"edited":sized?"resized":null;if(change==null)continue;bool rewired=now!=null&&old!=null&&JToken.DeepEquals(after.Signals(now),before.Signals(old));if(change=="edited"&&!rewired)change="rewired";var zone=LockFor(old,before)??LockFor(now,after)??((old==null&&now!=null)?Zones.FirstOrDefault(z=>z["mode"]?.ToString()=="locked"&&CanvasRect.From(z["rect"]) is CanvasRect r&&box!=null&&r.Intersects(box.Value)):null);if(zone!=null){Add(id,Label(zone),change);continue;}bool outside=old!=null&&!Within(oldBox)||now!=null&&RavenLayoutGraph.Point(now)!=null&&!Within(box);if(outside){bool isDoorNow=now!=null&&BoundaryDoor(now,after);bool allowedDoor=isDoorNow&&(old==null||((old["BoundaryDoor"]?.Value<bool>()==true)&&rewired&&JToken.DeepEquals(WithoutConnections(Authored(now),true),WithoutConnections(Authored(old),true))));bool sameMechanics=rewired&&!moved&&!sized&&JToken.DeepEquals(WithoutConnections(Authored(now)),WithoutConnections(Authored(old)));if(!sameMechanics&&!allowedDoor)Add(id,Outside,change);}if(now!=null&&noReferenceZones.Count>0){var previous=before.References(old);var referenced=new HashSet<string>(after.References(now).Where(p=>!previous.TryGetValue(p.Key,out var count)||p.Value>count).Select(p=>p.Key.Item2));var previousBindings=Bindings(before,old);foreach(var binding in Bindings(after,now)){if(!previousBindings.TryGetValue(binding.Key,out var count)||binding.Value>count)referenced.Add(binding.Key.Item2);}foreach(var key in referenced.OrderBy(s=>s,StringComparer.Ordinal)){after.Nodes.TryGetValue(key,out var dependency);if(dependency==null)before.Nodes.TryGetValue(key,out dependency);var dependencyZone=LockFor(dependency,before,noReferenceZones);if(dependencyZone!=null){Add(id,Label(dependencyZone),"referenced");break;}}}}
// A group is regrouped when it is created, deleted or changes authored content, and it is shifted
// when a member moved. A locked group zone matches its own group or any descendant in either
// graph, and it reports the group and every member that joined or left. Native frames are checked
// whenever Geometry or content changed, even without a regroup. For example, X 10, Y 20, Width 100
// and Height 50 become the rectangle 10, 20, 110, 70.
var frames=after.Frames();var oldFrames=before.Frames();foreach(var id in before.Groups.Keys.Concat(after.Groups.Keys).Distinct()){after.Groups.TryGetValue(id,out var now);before.Groups.TryGetValue(id,out var old);var oldMembers=before.Members.TryGetValue(id,out var sbm)?sbm:new HashSet<string>();var newMembers=after.Members.TryGetValue(id,out var sam)?sam:new HashSet<string>();var members=new HashSet<string>(oldMembers);members.UnionWith(newMembers);bool regrouped=old==null||now==null||!JToken.DeepEquals(Authored(now),Authored(old));bool shifted=members.Any(m=>before.Nodes.ContainsKey(m)&&after.Nodes.ContainsKey(m)&&Moved(before.Nodes[m],after.Nodes[m]));if(regrouped||shifted){var zone=Zones.FirstOrDefault(z=>z["mode"]?.ToString()=="locked"&&z["group"]?.Type==JTokenType.String&&(z["group"].ToString()==id||before.Descendants.TryGetValue(z["group"].ToString(),out var inner)&&inner.Contains(id)||after.Descendants.TryGetValue(z["group"].ToString(),out var outer)&&outer.Contains(id)));if(zone!=null&&regrouped){Add(id,Label(zone),"regrouped");foreach(var m in members.Where(k=>oldMembers.Contains(k)!=newMembers.Contains(k))){if(before.Nodes.ContainsKey(m)||after.Nodes.ContainsKey(m))Add(m,Label(zone),"regrouped");}}if(regrouped&&members.Any(m=>before.Nodes.TryGetValue(m,out var sbn)&&LockFor(sbn,before)!=null&&oldMembers.Contains(m)!=newMembers.Contains(m)))Add(id,"locked membership","regrouped");if(Workspaces.Count>0&&((old!=null&&regrouped&&oldFrames.TryGetValue(id,out var oldFrame)&&oldFrame.HasValue&&!Within(oldFrame))||(now!=null&&frames.TryGetValue(id,out var frame)&&frame.HasValue&&!Within(frame))))Add(id,Outside,"group frame");}if(nativeFrames){var bounds=now?["Geometry"]?["Bounds"] as JObject;if(bounds!=null&&(old==null||!JToken.DeepEquals(now["Geometry"],old["Geometry"])||!JToken.DeepEquals(Authored(now),Authored(old)))&&!Within(new CanvasRect(bounds["X"].Value<double>(),bounds["Y"].Value<double>(),bounds["X"].Value<double>()+bounds["Width"].Value<double>(),bounds["Y"].Value<double>()+bounds["Height"].Value<double>())))Add(id,Outside,"native group frame");}}return result;}
}}
