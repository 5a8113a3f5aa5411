/*
 * Static helpers over a canvas JSON snapshot held as Newtonsoft objects. They expand group
 * membership, estimate node rectangles, trace a signal back through pass-through parameters, pick
 * between two snapshots, and validate zone definitions. They share no state. SignalOrigin depends
 * on IdentityForwarder, which in turn depends on neutral to decide whether a setting changes data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services {
internal static class RavenCanvasContracts {
 /// <summary>
 /// Walks nested groups depth-first and collects node IDs from every reachable group. The seen set
 /// visits cyclic or shared subgroups only once, and unknown group IDs are skipped. ToDictionary
 /// throws ArgumentException if two groups share an ID.
 /// </summary>
 public static HashSet<string> GroupMembers(JObject canvas,string id){var groups=((canvas["Groups"] as JArray)??new JArray()).OfType<JObject>().ToDictionary(g=>g["ID"]!.ToString());var nodes=new HashSet<string>();var seen=new HashSet<string>();var stack=new Stack<string>();stack.Push(id);
  while(stack.Count>0){var group=stack.Pop();if(!seen.Add(group)||!groups.TryGetValue(group,out var item))continue;foreach(var node in(item["Nodes"] as JArray)??new JArray())nodes.Add(node.ToString());foreach(var child in(item["Groups"] as JArray)??new JArray())stack.Push(child.ToString());}
  return nodes;}
 /// <summary>
 /// Bounds takes priority. Otherwise width falls back to W, then 64, and height falls back to H,
 /// then an estimate from the larger port count: 3 inputs and 2 outputs give 16+15*3=61. Without
 /// Bounds the location is a pivot that is shifted by PivotDX/PivotDY or by half the size. For
 /// example, location (100,50) with size 64×61 gives x=68, y=19.5.
 /// </summary>
 public static RectangleF NodeBounds(JObject node){var geometry=node["Geometry"] as JObject;var bounds=geometry?["Bounds"] as JObject;var location=node["CanvasLocation"] as JObject;float width=(float?)bounds?["Width"]??(float?)geometry?["W"]??64;float height=(float?)bounds?["Height"]??(float?)geometry?["H"]??Math.Max(20,16+15*Math.Max(1,Math.Max((node["Inputs"] as JArray)?.Count??0,(node["Outputs"] as JArray)?.Count??0)));float x=(float?)bounds?["X"]??(float?)location?["X"]??0,y=(float?)bounds?["Y"]??(float?)location?["Y"]??0;if(bounds is null){x+=(float?)geometry?["PivotDX"]??-width/2;y+=(float?)geometry?["PivotDY"]??-height/2;}return new RectangleF(x,y,width,height);}
 /// <summary>
 /// Only a relay or data parameter with exactly one input carrying exactly one wire can count as a
 /// pass-through.
 /// </summary>
 public static bool IdentityForwarder(JObject node){if((string?)node["QualifiedName"] is not("Params.Util.Relay"or"Params.Primitive.Data"))return false;if(node["Inputs"] is not JArray inputs||inputs.Count!=1||inputs[0]?["Connections"] is not JArray wires||wires.Count!=1)return false;
  // Every object in the node's subtree is checked. A nonempty Internal value, or any modifier that
  // is not neutral, disqualifies the node.
  foreach(var token in node.DescendantsAndSelf().OfType<JObject>()){if(token["Internal"] is{} value&&value.Type!=JTokenType.Null&&(value is JContainer c?c.Count>0:!neutral(value)))return false;if(token["Modifiers"] is{} modifiers&&modifiers.Type!=JTokenType.Null&&(modifiers is not JObject values||values.Properties().Any(p=>!neutral(p.Value))))return false;
   // Persistent data or an expression always disqualifies the node. The listed data operations
   // disqualify it only when their value is not neutral.
   var op=token["name"]?.ToString().ToLowerInvariant();if(op=="persistentdata"||op=="expression")return false;if((new[]{"datamapping","simplify","reverse","flatten","graft"}).Contains(op)&&!neutral(token["value"]))return false;}
  return true;}
 /// <summary>
 /// A value is neutral when it is missing, JSON null, or its text is, case-insensitively, "", "0",
 /// "false" or "none".
 /// </summary>
 internal static bool neutral(JToken? v)=>v is null||v.Type==JTokenType.Null||new[]{"","0","false","none"}.Contains(v.ToString().ToLowerInvariant());
 /// <summary>
 /// The starting parameter name is the first output name of the start node, or "" if there is none.
 /// If the start node is not a forwarder, it is returned unchanged with that name.
 /// </summary>
 public static (string Component,string Parameter) SignalOrigin(string nodeId,IReadOnlyDictionary<string,JObject> nodes){var result=nodes.TryGetValue(nodeId,out var first)?first["Outputs"] is JArray a?a.FirstOrDefault()?["Name"]?.ToString()??"":"":"";var seen=new HashSet<string>();
  // The walk moves upstream one wire at a time while nodes keep forwarding. The seen set stops
  // loops, and the result is the last node reached together with the source parameter name.
  while(seen.Add(nodeId)&&nodes.TryGetValue(nodeId,out var node)&&IdentityForwarder(node)){var source=node["Inputs"]![0]!["Connections"]![0]!;nodeId=source["NodeID"]!.ToString();result=source["ParamName"]?.ToString()??"";}return(nodeId,result);}
 /// <summary>
 /// A newer stamp wins. On equal stamps the ordinally smaller path wins, so "a/x" beats "b/x".
 /// Identical stamp and path return false.
 /// </summary>
 public static bool PreferSnapshot(long candidateStamp,string candidatePath,long previousStamp,string previousPath)=>candidateStamp>previousStamp||(candidateStamp==previousStamp&&StringComparer.Ordinal.Compare(candidatePath,previousPath)<0);
 public static JArray ValidateZones(string text){var value=JObject.Parse(text);var zones=value["zones"] as JArray??throw new FormatException("zones must be an array");var ids=new HashSet<string>();foreach(var item in zones){if(item is not JObject z||z["mode"]?.ToString()is not("locked"or"workspace"))throw new FormatException("zone mode must be locked or workspace");
  // A component lock needs an integer ID from 1 to int.MaxValue.
  var group=z["group"];var node=z["node"];if(node is not null&&node.Type!=JTokenType.Null&&(node.Type!=JTokenType.Integer||node.Value<long>()<=0||node.Value<long>()>int.MaxValue))throw new FormatException("zone node must be a positive component ID");
  // A node binding is allowed only in locked mode and never together with a group.
  // allowReferences, if present, must be a boolean, and JSON null is rejected there too.
  if(node is not null&&node.Type!=JTokenType.Null&&(group is not null&&group.Type!=JTokenType.Null||z["mode"]!.ToString()!="locked"))throw new FormatException("component locks cannot also bind a group or workspace");if(z["allowReferences"] is{} refs&&refs.Type!=JTokenType.Boolean)throw new FormatException("allowReferences must be boolean");
  if(group is not null&&group.Type!=JTokenType.Null&&(group.Type!=JTokenType.String||string.IsNullOrWhiteSpace(group.ToString())))throw new FormatException("invalid zone group");
  // A rect needs four finite numbers within float range, so 1e39 is rejected. A zone with no rect
  // must name a group or a node instead.
  if(z["rect"] is{} r&&r.Type!=JTokenType.Null){if(r is not JArray rect||rect.Count!=4||rect.Any(v=>(v.Type is not(JTokenType.Integer or JTokenType.Float))||double.IsNaN(v.Value<double>())||double.IsInfinity(v.Value<double>())||Math.Abs(v.Value<double>())>float.MaxValue))throw new FormatException("zone rect needs four finite coordinates");}
  else if((group is null||group.Type==JTokenType.Null)&&(node is null||node.Type==JTokenType.Null))throw new FormatException("zone needs a rectangle, group, or component");
  // An ID is optional but must be a nonblank string unique across zones. The array is returned as
  // parsed.
  if(z["id"] is{} id&&id.Type!=JTokenType.Null&&(id.Type!=JTokenType.String||string.IsNullOrWhiteSpace(id.ToString())||!ids.Add(id.ToString())))throw new FormatException("zone IDs must be unique nonempty strings");}return zones;}
}
}
