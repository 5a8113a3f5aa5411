/*
 * Turns a canvas JSON document into a layout description, then writes a cleanup plan back into a
 * copy of that canvas. Inspect measures each node through Shape and emits objects with bounds, pin
 * pivots and resolved wire sources, plus a tree of non-empty groups. Shape prefers stored or
 * legacy geometry and otherwise estimates size and pin positions. Apply moves nodes, appends relay
 * and data marker nodes, rewires and hides connections, then renames and describes markers
 * relative to their groups. Inspect adds Shape's pivot offsets to a location and Apply subtracts
 * them, so positions travel between the two as bounds corners. Apply ends with ValidateCleanup,
 * which throws FormatException instead of returning a canvas whose wires or input signals broke.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services;

/// <summary>JSON edge for canvas cleanup: node geometry and groups for layout, then applying a
/// cleanup plan with relay and data marker components.</summary>
internal sealed class RavenCleanupAdapter(RavenCanvasSettings settings)
{
  /// <summary>
  /// QualifiedName values that mark pass-through nodes. Apply creates nodes of these two types and
  /// relabels and describes only these; Inspect flags them as passthrough.
  /// </summary>
  internal const string RelayType = "Params.Util.Relay";
  internal const string DataType = "Params.Primitive.Data";
  /// <summary>
  /// Consulted only for the "layout.cleanup.tagRoom" flag in Inspect.
  /// </summary>
  private readonly RavenCanvasSettings _settings = settings;
  /// <summary>
  /// Fixed width and height for objects whose display name (the last dotted segment of
  /// QualifiedName) matches a key. Used only when no usable measured geometry exists; every entry
  /// gets a single pin at mid-height on each side.
  /// </summary>
  private static readonly Dictionary<string, (double Width, double Height)> Special = new()
  {
    ["Number Slider"] = (172, 20),
    ["Boolean Toggle"] = (110, 22),
    ["Button"] = (110, 22),
    ["Value List"] = (120, 22),
    ["Colour Swatch"] = (60, 20),
    ["MD Slider"] = (160, 160),
    ["Gene Pool"] = (160, 140),
    ["Panel"] = (100, 60),
    ["Scribble"] = (160, 40),
    ["Sketch"] = (160, 100),
  };

  private static string Id(JObject n)
    => n["ID"]!.ToString();
  /// <summary>
  /// Last dot-separated segment of QualifiedName, or an empty string when the node has none.
  /// </summary>
  private static string Display(JObject n)
    => (n["QualifiedName"]?.ToString() ?? "").Split('.').Last();
  /// <summary>
  /// First non-empty of Nickname and Name; returns "" when both are missing or empty.
  /// </summary>
  private static string ParamNick(JObject p)
    => RavenCleanupRelays.Nonempty(p["Nickname"]) ?? RavenCleanupRelays.Nonempty(p["Name"]) ?? "";
  /// <summary>
  /// Separates multi-pin components from single-pin parameter objects. More than one input or
  /// output means a component. A node with no inputs or no outputs is not one. A node with exactly
  /// one of each is a component only when that input and output differ in Name or Index.
  /// </summary>
  internal static bool IsComponent(JObject node)
  {
    var inputs = RavenCleanupGroups.Objects(node["Inputs"]).ToList();
    var outputs = RavenCleanupGroups.Objects(node["Outputs"]).ToList();
    return inputs.Count > 1 || outputs.Count > 1 ||
      !(inputs.Count == 0 || outputs.Count == 0 ||
        (JToken.DeepEquals(inputs[0]["Name"], outputs[0]["Name"]) &&
        JToken.DeepEquals(inputs[0]["Index"], outputs[0]["Index"])));
  }

  /// <summary>
  /// Counts text elements for width estimates, so a surrogate pair such as an emoji counts once
  /// rather than twice.
  /// </summary>
  private static int Length(string text)
    => text.Count(c => !char.IsLowSurrogate(c));
  /// <summary>
  /// Returns the node's own Geometry when it is a non-empty object. Otherwise it maps the node ID
  /// through legacy Nodes to a shape key and reads that entry from legacy Shapes. Returns null when
  /// neither source yields one.
  /// </summary>
  private static JObject? Measured(JObject n, JObject? legacy)
  {
    if (n["Geometry"] is JObject g && g.Count > 0) return g;
    var key = legacy?["Nodes"]?[Id(n)]?.ToString();
    return key is null ? null : legacy?["Shapes"]?[key] as JObject;
  }

  /// <summary>
  /// Returns size, pin Y offsets, pin X offsets and the pivot offset from the canvas location to
  /// the top-left corner. Non-components are always treated as having one input and one output pin,
  /// whatever their arrays hold.
  /// </summary>
  private static (double W, double H, double[] In, double[] Out, double InX, double OutX, double PivotDX, double PivotDY)
    Shape(JObject node, JObject? legacy)
  {
    var inputs = RavenCleanupGroups.Objects(node["Inputs"]).ToList();
    var outputs = RavenCleanupGroups.Objects(node["Outputs"]).ToList();
    var component = IsComponent(node);
    var inCount = component ? inputs.Count : 1;
    var outCount = component ? outputs.Count : 1;
    var g = Measured(node, legacy);
    double w = 0, h = 0, inX = 0, outX = 0;
    var inP = Array.Empty<double>();
    var outP = Array.Empty<double>();
    var measured = false;
    if (g is not null)
    {
      w = g["W"]!.Value<double>();
      h = g["H"]!.Value<double>();
      var inS = (g["In"] as JArray ?? []).OfType<JArray>().ToList();
      var outS = (g["Out"] as JArray ?? []).OfType<JArray>().ToList();
      // Stored pin lists are trusted only when their counts match the expected pin counts and at
      // least one pin exists; otherwise the estimates below are used. An empty side gets one
      // mid-height pin and an inset of 8 from its edge.
      if (inS.Count == inCount && outS.Count == outCount && inS.Count + outS.Count > 0)
      {
        inP = inS.Count > 0 ? inS.Select(p => p[1]!.Value<double>()).ToArray() : [h / 2];
        outP = outS.Count > 0 ? outS.Select(p => p[1]!.Value<double>()).ToArray() : [h / 2];
        inX = inS.Count > 0 ? inS[0][0]!.Value<double>() : 8;
        outX = outS.Count > 0 ? outS[0][0]!.Value<double>() : w - 8;
        measured = true;
      }
    }
    if (!measured)
    {
      // The Special table wins over the generic estimates, even for components.
      if (Special.TryGetValue(Display(node), out var s))
      {
        w = s.Width;
        h = s.Height;
        inP = outP = [h / 2];
        inX = 8;
        outX = w - 8;
      }
      else if (!component)
      {
        // Width grows with the nickname length, with a floor of 50.
        w = Math.Max(50, 13 + 5.43 * Length(node["Nickname"]?.ToString() ?? "") + 13);
        h = 20;
        inP = outP = [h / 2];
        inX = 8;
        outX = w - 8;
      }
      else
      {
        // Height is 20 per row for the larger pin side plus 4. For example, 3 inputs and 2 outputs
        // give h = 64, and Ys(3) places the inputs at 2 + 60·(i+0.5)/3 = 12, 32 and 52.
        h = 4 + 20 * Math.Max(1, Math.Max(inCount, outCount));
        // Column width for a pin side, sized by its longest parameter nickname with a floor of 14.
        // Pin X offsets sit at the middle of each column, 2 units in from the node edge.
        static double Cap(List<JObject> ps)
          => Math.Max(14, 8 + 5.43 * (ps.Select(p => Length(ParamNick(p))).DefaultIfEmpty(1).Max()));
        var inCap = inCount > 0 ? Cap(inputs) : 0;
        var outCap = outCount > 0 ? Cap(outputs) : 0;
        w = inCap + 34 + outCap;
        inP = Ys(inCount);
        outP = Ys(outCount);
        inX = inCap / 2 + 2;
        outX = w - outCap / 2 - 2;
      }
    }
    // Stored pivot offsets are used only when geometry holds both PivotDX and PivotDY. This also
    // applies when the stored pin lists were rejected. Otherwise the pivot is the centre, -w/2 and
    // -h/2.
    double Get(string key, double fallback)
      => g?["PivotDX"] is null || g["PivotDY"] is null ? fallback : g[key]!.Value<double>();
    double[] Ys(int k)
      => k == 0 ? [h / 2] : Enumerable.Range(0, k).Select(i => 2 + (h - 4) * (i + 0.5) / k).ToArray();
    var pivotDX = Get("PivotDX", -w / 2);
    var pivotDY = Get("PivotDY", -h / 2);
    // Any NaN or infinite value, or a negative size, rejects the whole node with its ID rather
    // than producing a broken layout.
    if ((new[] { w, h, inX, outX, pivotDX, pivotDY }
      .Concat(inP).Concat(outP).Any(v => double.IsNaN(v) || double.IsInfinity(v)))
      || w < 0 || h < 0)
      throw new FormatException("Invalid node geometry: " + Id(node));
    return (w, h, inP, outP, inX, outX, pivotDX, pivotDY);
  }

  /// <summary>
  /// Emits one object per node and a group tree. It throws FormatException for invalid geometry or
  /// cyclic groups, and it fails on duplicate node IDs through ToDictionary.
  /// </summary>
  internal JObject Inspect(JObject canvas, JObject? legacy = null)
  {
    var nodes = RavenCleanupGroups.Objects(canvas["Nodes"]).ToList();
    var byId = nodes.ToDictionary(Id);
    var comps = new JArray();
    foreach (var n in nodes)
    {
      var id = Id(n);
      var (w, h, inP, outP, inX, outX, pivotDX, pivotDY) = Shape(n, legacy);
      var loc = n["CanvasLocation"];
      var cx = loc?["X"]?.Value<double>() ?? 0;
      var cy = loc?["Y"]?.Value<double>() ?? 0;
      // Bounds origin is the canvas location plus the pivot offset; Apply reverses this step.
      var bx = cx + pivotDX;
      var by = cy + pivotDY;
      var inputs = RavenCleanupGroups.Objects(n["Inputs"]).ToList();
      var outputs = RavenCleanupGroups.Objects(n["Outputs"]).ToList();
      var component = IsComponent(n);
      var signals = new JArray();
      // A non-component exposes at most its first input, indexed as "container" instead of a
      // number.
      for (var i = 0; i < (component ? inputs.Count : Math.Min(1, inputs.Count)); i++)
      {
        var p = inputs[i];
        var oy = i < inP.Length ? inP[i] : h / 2;
        signals.Add(new JObject
        {
          ["index"] = component ? i.ToString(CultureInfo.InvariantCulture) : "container",
          ["name"] = p["Name"]?.DeepClone(), ["nickName"] = ParamNick(p),
          ["sources"] = new JArray(RavenCleanupGroups.Objects(p["Connections"])
            .Select(connection =>
            {
              // Raven wire pins can name live outputs.
              var sourceId = connection["NodeID"]?.ToString() ?? "";
              // Sources pointing at unknown nodes yield null and are filtered out below, so
              // dangling wires simply vanish from the layout.
              if (!byId.TryGetValue(sourceId, out var source)) return null;
              var outLive = RavenCleanupGroups.Objects(source["Outputs"]).ToList();
              // Returns the reference as "nodeId:out:j". The ParamName is matched against output
              // Names first, then Nicknames, falling back to output 0. For example, ParamName "B"
              // against outputs named A and B gives ":out:1".
              if (!IsComponent(source) || outLive.Count == 0) return $"{sourceId}:out:0";
              var pin = RavenCleanupRelays.Nonempty(connection["ParamName"]);
              if (pin is not null)
                foreach (var key in new[] { "Name", "Nickname" })
                  for (var j = 0; j < outLive.Count; j++)
                    if (outLive[j][key]?.ToString() == pin) return $"{sourceId}:out:{j}";
              return $"{sourceId}:out:0";
            }).Where(s => s is not null)),
          ["wireDisplay"] = (RavenCleanupRelays.Nonempty(p["WireDisplay"]) ?? "default").ToLowerInvariant(),
          ["pivot"] = new JObject { ["x"] = bx + inX, ["y"] = by + oy },
        });
      }
      // Components list each output pin. A parameter object gets one output named after its own
      // nickname, placed at its single pin.
      var outs = new JArray();
      if (component)
        for (var i = 0; i < outputs.Count; i++)
        {
          var p = outputs[i];
          outs.Add(new JObject
          {
            ["index"] = i.ToString(CultureInfo.InvariantCulture),
            ["name"] = p["Name"]?.DeepClone(), ["nickName"] = ParamNick(p),
            ["instanceGuid"] = id + ":out:" + i, ["pivot"] = new JObject { ["x"] = bx + outX, ["y"] = by + (i < outP.Length ? outP[i] : h / 2) },
          });
        }
      else outs.Add(new JObject
      {
        ["index"] = "0", ["name"] = n["Nickname"]?.DeepClone(), ["nickName"] = n["Nickname"]?.DeepClone(),
        ["instanceGuid"] = id + ":out:0", ["pivot"] = new JObject { ["x"] = bx + outX, ["y"] = by + outP[0] },
      });
      // The node's location is the pivot, and the bounds start at the pivot offset from it. A
      // Relay always counts as passthrough; a Data node counts only while some input has a
      // connection.
      comps.Add(new JObject
      {
        ["index"] = id,
        ["instanceGuid"] = id,
        ["name"] = Display(n),
        ["nickName"] = n["Nickname"]?.DeepClone(),
        ["objectTypeName"] = Display(n),
        ["qualifiedName"] = n["QualifiedName"]?.DeepClone(),
        ["bounds"] = new JObject { ["x"] = bx, ["y"] = by, ["width"] = w, ["height"] = h },
        ["pivot"] = new JObject { ["x"] = cx, ["y"] = cy },
        ["inputs"] = signals,
        ["outputs"] = outs,
        ["passthrough"] = n["QualifiedName"]?.ToString() == RelayType ||
          (n["QualifiedName"]?.ToString() == DataType && inputs.Any(p => RavenCleanupGroups.Objects(p["Connections"]).Any())),
        ["identity"] = RavenCanvasContracts.IdentityForwarder(n),
        ["memberIds"] = new JArray(),
      });
    }

    // Group descendants come from the layout graph. Children are limited to groups present on this
    // canvas, excluding self-references.
    var layoutGraph = new RavenLayoutGraph(canvas);
    var groups = RavenCleanupGroups.Objects(canvas["Groups"]).ToList();
    var order = groups.Select((g, i) => (Id(g), i)).ToDictionary(p => p.Item1, p => p.i);
    var children = groups.ToDictionary(Id, g => RavenCleanupGroups.Ids(g["Groups"]).Where(c => order.ContainsKey(c) && c != Id(g)).ToList());
    var descendants = layoutGraph.Descendants;
    // Throws when any group is its own descendant, that is when two groups contain each other.
    if (descendants.Any(p => p.Value.Any(c => descendants.TryGetValue(c, out var d) && d.Contains(p.Key))))
      throw new FormatException("cyclic group membership cannot be laid out");
    var parents = new Dictionary<string, string>();
    foreach (var g in groups)
    {
      // Among the groups that list g as a child, the parent is the one with the fewest
      // descendants, with ties broken by canvas order. This picks the tightest enclosing group.
      var candidates = groups.Where(r => children[Id(r)].Contains(Id(g))).Select(Id).OrderBy(r => descendants[r].Count).ThenBy(r => order[r]).ToList();
      if (candidates.Count > 0) parents[Id(g)] = candidates[0];
    }
    var member = new Dictionary<string, List<string>>();
    foreach (var n in nodes)
    {
      // A node listed by several groups keeps only the candidates that do not contain another
      // candidate, the innermost ones. The first of those in canvas order becomes its home.
      var candidates = groups.Where(g => RavenCleanupGroups.Ids(g["Nodes"]).Contains(Id(n))).Select(Id).ToList();
      candidates = candidates.Where(c => !candidates.Any(o => o != c && descendants[c].Contains(o))).ToList();
      if (candidates.Count != 0)
      {
        var home = candidates.OrderBy(c => order[c]).First();
        if (!member.ContainsKey(home)) member[home] = [];
        member[home].Add(Id(n));
      }
    }
    var jGroups = new JArray();
    foreach (var g in groups)
    {
      var id = Id(g);
      var mine = member.TryGetValue(id, out var m) ? m : [];
      var kids = children[id].Where(c => parents.TryGetValue(c, out var p) && p == id).ToList();
      // Groups with neither direct members nor child groups are left out of the layout.
      if (mine.Count == 0 && kids.Count == 0) continue;
      jGroups.Add(new JObject
      {
        ["id"] = id, ["name"] = RavenCleanupRelays.Nonempty(g["Nickname"]) ?? RavenCleanupRelays.Nonempty(g["Name"]) ?? "Group",
        ["color"] = g["Color"]?.DeepClone(), ["memberIds"] = new JArray(mine), ["children"] = new JArray(kids),
        ["parentId"] = parents.TryGetValue(id, out var parent) ? parent : null,
      });
    }
    // A second pass removes child and parent references to the groups dropped above, so the
    // emitted tree refers only to emitted groups.
    var groupIds = new HashSet<string>(RavenCleanupGroups.Objects(jGroups).Select(g => g["id"]!.ToString()));
    foreach (var g in RavenCleanupGroups.Objects(jGroups))
    {
      g["children"] = new JArray(RavenCleanupGroups.Ids(g["children"]).Where(groupIds.Contains));
      if (!groupIds.Contains(g["parentId"]?.ToString() ?? "")) g["parentId"] = null;
    }
    JObject? tagBackground = null;
    var backgroundDefaults = canvas["Metadata"]?["TagLabel"] as JObject ?? canvas["CanvasJson"]?["TagLabel"] as JObject ?? legacy?["TagLabel"] as JObject;
    // Tag room is reserved only when the setting is on and the tag label is not explicitly hidden.
    // Style defaults come from canvas metadata, then CanvasJson, then the legacy document.
    if (_settings.Flag("layout.cleanup.tagRoom") && backgroundDefaults?["Visible"]?.Value<bool>() != false)
    {
      // Overhang is half the estimated width of the widest "id · tag" label among tagged nodes. It
      // is capped at 40, and tagLabel stays null when no node has a tag.
      var over = nodes.Where(n => RavenCleanupRelays.Nonempty(n["Tag"]) is not null)
        .Select(n => ((backgroundDefaults?["CharWidth"]?.Value<double>() ?? 8.392) *
          Length(Id(n) + " · " + n["Tag"]!.ToString()) + (backgroundDefaults?["PadX"]?.Value<double>() ?? 10)) / 2)
        .DefaultIfEmpty(0).Max();
      if (over > 0) tagBackground = new JObject { ["height"] = backgroundDefaults?["Height"]?.Value<double>() ?? 20.077, ["gapY"] = backgroundDefaults?["GapY"]?.Value<double>() ?? 7, ["overhang"] = Math.Min(40, over) };
    }
    return new JObject { ["objects"] = comps, ["groups"] = jGroups, ["tagLabel"] = tagBackground };
  }

  /// <summary>Reject a cleanup result if any input no longer names a resolved source, a node
  /// was deleted, or a node's ordered input signals changed.</summary>
  internal static void ValidateCleanup(JObject before, JObject after)
  {
    // Both canvases are read through the layout graph, which supplies the node map and each node's
    // ordered input signals.
    var beforeGraph = new RavenLayoutGraph(before);
    var afterGraph = new RavenLayoutGraph(after);
    foreach (var (nodeId, node) in afterGraph.Nodes)
      foreach (var input in RavenCleanupGroups.Objects(node["Inputs"]))
        foreach (var connection in RavenCleanupGroups.Objects(input["Connections"]))
        {
          var sourceId = connection["NodeID"]?.ToString() ?? "";
          // Each connection after cleanup must name an existing node and an output whose Name or
          // Nickname equals its ParamName.
          if (!afterGraph.Nodes.TryGetValue(sourceId, out var source) ||
            !RavenCleanupGroups.Objects(source["Outputs"]).Any(output =>
              JToken.DeepEquals(connection["ParamName"], output["Name"]) ||
              JToken.DeepEquals(connection["ParamName"], output["Nickname"])))
            throw new FormatException("Unresolved cleanup source on node " + nodeId + ": " + connection.ToString(Newtonsoft.Json.Formatting.None));
        }
    foreach (var (id, node) in beforeGraph.Nodes)
    {
      // Cleanup may add nodes but never remove one. Every original node must keep identical
      // ordered input signals, so rewiring through relays must not change what a node receives.
      if (!afterGraph.Nodes.TryGetValue(id, out var afterNode)) throw new FormatException("Cleanup deleted node " + id);
      // Compare the ordered input signals rather than raw arrays.
      if (!JToken.DeepEquals(beforeGraph.Signals(node), afterGraph.Signals(afterNode)))
        throw new FormatException("Cleanup changed ordered input signals on node " + id);
    }
  }

  /// <summary>Apply a cleanup plan to a copy of the canvas. Relay creates are appended with IDs
  /// after the highest numeric ID; positions for unknown IDs are skipped.</summary>
  internal (JObject Canvas, JObject Diagnostic) Apply(JObject canvas, JObject plan,
    bool decorate = true, JObject? legacy = null)
  {
    // All edits happen on a deep clone; the caller's canvas is left unmodified and is used as the
    // "before" side of validation.
    var edited = (JObject)canvas.DeepClone();
    edited["Nodes"] ??= new JArray();
    var nodes = (JArray)edited["Nodes"]!;
    var byId = RavenCleanupGroups.Objects(nodes).ToDictionary(Id);
    var moved = 0;
    // Plan positions are bounds corners keyed by node ID; subtracting the pivot offset turns them
    // back into canvas locations. IDs that are not on the canvas are skipped.
    foreach (var entry in plan["positions"] as JObject ?? new JObject())
    {
      if (!byId.TryGetValue(entry.Key, out var n)) continue;
      var (_, _, _, _, _, _, pivotDX, pivotDY) = Shape(n, legacy);
      var target = new JObject
      {
        ["X"] = RavenLayoutNumbers.Round(entry.Value!["x"]!.Value<double>() - pivotDX, 2),
        ["Y"] = RavenLayoutNumbers.Round(entry.Value["y"]!.Value<double>() - pivotDY, 2),
      };
      // Leave an unchanged location untouched.
      if (n["CanvasLocation"] is JObject current && current.Count == 2 &&
        current["X"]?.Value<double>() == target["X"]!.Value<double>() &&
        current["Y"]?.Value<double>() == target["Y"]!.Value<double>()) continue;
      n["CanvasLocation"] = target;
      moved++;
    }
    // Only "relay" creates are materialized; a role on a create turns it into a Data marker
    // instead of a Relay.
    var creates = RavenCleanupGroups.Objects(plan["create"]).Where(c => c["kind"]?.ToString() == "relay").ToList();
    // New IDs start one past the largest numeric ID, with non-numeric IDs counting as 0. For
    // example, IDs "3", "7" and "x" give next = 8, so two creates receive 8 and 9. checked makes
    // an overflowing ID throw rather than wrap.
    var next = checked(RavenCleanupGroups.Objects(nodes).Select(n => long.TryParse(Id(n), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0L).DefaultIfEmpty(0).Max() + 1);
    // Maps each create's plan guid to its new numeric ID; a duplicate guid throws.
    var ids = creates.Select((c, i) => (c["guid"]!.ToString(), checked(next + i))).ToDictionary(p => p.Item1, p => p.Item2);
    // Resolves a plan source reference into a connection. A created relay's guid maps to that
    // relay's ID and first output name. Otherwise the reference is "nodeId[:out:j]", and a
    // non-numeric node part throws FormatException.
    JObject SourceConnection(string source)
    {
      if (ids.TryGetValue(source, out var relay))
      {
        var relayName = RavenCleanupGroups.Objects(byId[relay.ToString(CultureInfo.InvariantCulture)]["Outputs"]).FirstOrDefault()?["Name"]?.ToString() ?? "Relay";
        return new JObject { ["NodeID"] = relay, ["ParamName"] = relayName };
      }
      var parts = source.Split(':');
      if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sourceNode))
        throw new FormatException("Unresolved cleanup source: " + source);
      // Output index is read only from a three-part reference. Non-components always use output 0,
      // and an index out of range or an unknown owner leaves ParamName null.
      var index = parts.Length == 3 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 0;
      string? paramName = null;
      if (byId.TryGetValue(sourceNode.ToString(CultureInfo.InvariantCulture), out var owner))
      {
        var outputs = RavenCleanupGroups.Objects(owner["Outputs"]).ToList();
        if (!IsComponent(owner)) index = 0;
        if (index >= 0 && index < outputs.Count) paramName = outputs[index]["Name"]?.ToString();
      }
      return new JObject { ["NodeID"] = sourceNode, ["ParamName"] = paramName };
    }
    var created = new List<long>();
    foreach (var c in creates)
    {
      var id = ids[c["guid"]!.ToString()];
      // JSON is an external trust boundary. Never serialize a corrupt/hostile ID that C# narrows.
      if (id <= 0 || id > int.MaxValue)
        throw new FormatException("Cleanup exhausted the component ID range.");
      var role = RavenCleanupRelays.Nonempty(c["role"]);
      var protoName = role is null ? RelayType : DataType;
      var label = role is null ? "Relay" : "Data";
      var width = c["w"]!.Value<double>();
      // The planned x and y are the marker's top-left corner. The location is its centre, offset
      // by width/2 and 10, matching the stored 20-high geometry and its pivot offsets, so Shape
      // reproduces these bounds.
      var relayNode = new JObject
      {
        ["ID"] = id,
        ["QualifiedName"] = protoName,
        ["Nickname"] = RavenCleanupRelays.Nonempty(c["nick"]) ?? label,
        ["CanvasLocation"] = new JObject { ["X"] = RavenLayoutNumbers.Round(c["x"]!.Value<double>() + width / 2, 2), ["Y"] = RavenLayoutNumbers.Round(c["y"]!.Value<double>() + 10, 2) },
        ["Geometry"] = new JObject { ["W"] = RavenLayoutNumbers.Round(width, 2), ["H"] = 20d, ["PivotDX"] = RavenLayoutNumbers.Round(-width / 2, 2), ["PivotDY"] = -10d, ["In"] = new JArray { new JArray { 0d, 10d } }, ["Out"] = new JArray { new JArray { RavenLayoutNumbers.Round(width, 2), 10d } } },
        ["Inputs"] = new JArray { new JObject { ["Name"] = label, ["Index"] = 0, ["Connections"] = new JArray() } },
        ["Outputs"] = new JArray { new JObject { ["Name"] = label, ["Index"] = 0 } },
      };
      // Data markers are boundary doors shown by name.
      if (role is not null) { relayNode["BoundaryDoor"] = true; relayNode["IconDisplayMode"] = "name"; }
      // Workspace-flagged markers get a fixed exit description. The door pass below can still
      // rewrite it, because it starts with "Exit:".
      if (RavenCleanupRelays.Flag(c, "workspace"))
        relayNode["Description"] = $"Exit: hands \"{RavenCleanupRelays.Nonempty(c["nick"]) ?? label}\" out at the workspace edge.";
      // Registered in byId immediately, because SourceConnection looks relays up there when
      // wiring.
      nodes.Add(relayNode);
      byId[id.ToString(CultureInfo.InvariantCulture)] = relayNode;
      created.Add(id);
    }
    // Wiring runs only after every marker exists, so a marker can take its source from another
    // marker created by the same plan.
    foreach (var c in creates)
      byId[ids[c["guid"]!.ToString()].ToString(CultureInfo.InvariantCulture)]["Inputs"]![0]!["Connections"] = new JArray(SourceConnection(c["source_guid"]!.ToString()));
    // createdIds is the decoration scope used below for boundary display, relabelling and door
    // descriptions.
    var createdIds = new HashSet<string>(created.Select(id => id.ToString(CultureInfo.InvariantCulture)));
    static bool PassType(JObject node)
      => node["QualifiedName"]?.ToString() is RelayType or DataType;
    static List<JObject> Connections(JObject node)
      => RavenCleanupGroups.Objects(node["Inputs"]).SelectMany(p => RavenCleanupGroups.Objects(p["Connections"])).ToList();
    // Without a scope, or when the scope cleaned something, widen to the listed metadata IDs
    // or to every node.
    if (decorate && plan["scope"]?["cleaned"]?.Value<int>() != 0)
      createdIds.UnionWith(plan["metadataIDs"] is JArray metadataIds ? RavenCleanupGroups.Ids(metadataIds) : byId.Keys);
    // With decoration off, the scope is empty, so no relabelling, door descriptions or icon
    // changes happen; groups, rewires and hidden wires still apply.
    if (!decorate) createdIds.Clear();
    // Boundary doors show their nickname.
    foreach (var node in createdIds)
      if (byId.TryGetValue(node, out var marker) && RavenCleanupRelays.Flag(marker, "BoundaryDoor"))
        marker["IconDisplayMode"] = "name";
    // Innermost group of each node.
    var cleanupGroups = RavenCleanupGroups.Objects(edited["Groups"]).ToList();
    // Fails on duplicate group IDs. groupOf holds each listed node's innermost owning group, the
    // first such group in canvas order.
    var groupById = cleanupGroups.ToDictionary(Id);
    var descendants = new RavenLayoutGraph(edited).Descendants;
    var groupOf = new Dictionary<string, JObject>();
    var owners = new Dictionary<string, List<string>>();
    foreach (var group in cleanupGroups)
      foreach (var member in RavenCleanupGroups.Ids(group["Nodes"]))
      {
        if (!owners.ContainsKey(member)) owners[member] = [];
        owners[member].Add(Id(group));
      }
    foreach (var p in owners)
    {
      var candidates = p.Value.Where(c => !p.Value.Any(o => o != c &&
        descendants[c].Contains(o))).ToList();
      if (candidates.Count > 0) groupOf[p.Key] = groupById[candidates[0]];
    }
    // Adds the relay ID to home and to every group whose descendants include home. This keeps
    // ancestor member lists complete, and the check avoids duplicates.
    void AddRelayToGroup(JObject home, long relay)
    {
      var relayKey = relay.ToString(CultureInfo.InvariantCulture);
      foreach (var enclosing in cleanupGroups.Where(g => g == home || descendants[Id(g)].Contains(Id(home))))
      {
        enclosing["Nodes"] ??= new JArray();
        if (!RavenCleanupGroups.Ids(enclosing["Nodes"]).Contains(relayKey))
          ((JArray)enclosing["Nodes"]!).Add(relay);
      }
      groupOf[relayKey] = home;
    }
    // Group placement is attempted only when at least one node belongs to a group.
    if (groupOf.Count > 0)
    {
      // Rewires are [anchor, old source, new source]; this maps each new source to the anchors it
      // will feed.
      var memberPlan = (plan["rewires"] as JArray ?? []).OfType<JArray>()
        .GroupBy(r => r[2]!.ToString()).ToDictionary(g => g.Key, g => g.Select(r => r[0]!.ToString()).ToList());
      foreach (var create in RavenCleanupGroups.Objects(plan["create"]))
      {
        var source = create["guid"]!.ToString();
        // Workspace markers never join a group. An explicit, known group on the create wins.
        if (ids.TryGetValue(source, out var relay) && !RavenCleanupRelays.Flag(create, "workspace"))
        {
          var group = RavenCleanupRelays.Nonempty(create["group"]);
          if (group is not null && groupById.TryGetValue(group, out var home)) AddRelayToGroup(home, relay);
          else
          {
            // Otherwise the marker joins its source's innermost group, or the group of a source
            // relay created by this plan. This happens only when every rewired target of the
            // marker lies in that same group, or when no rewire targets it at all.
            var sourceGuid = create["source_guid"]?.ToString() ?? "";
            var boxId = sourceGuid.Split(':')[0];
            groupOf.TryGetValue(boxId, out var sourceHome);
            if (sourceHome is null && ids.TryGetValue(sourceGuid, out var relayId))
              groupOf.TryGetValue(relayId.ToString(CultureInfo.InvariantCulture), out sourceHome);
            if (sourceHome is not null && (!memberPlan.TryGetValue(source, out var targets) ||
                !targets.Any(t => !groupOf.TryGetValue(t, out var target) || target != sourceHome)))
              AddRelayToGroup(sourceHome, relay);
          }
        }
      }
    }
    // Relabel unnamed markers in scope after the first named source upstream.
    var relabelled = 0;
    // Relabelling applies only to in-scope markers whose nickname is blank, "Relay" or "Data";
    // unconnected Data markers are skipped.
    foreach (var node in RavenCleanupGroups.Objects(nodes))
    {
      if (!createdIds.Contains(Id(node)) || !PassType(node) ||
        (node["QualifiedName"]?.ToString() == DataType && Connections(node).Count == 0)) continue;
      var nickname = (node["Nickname"]?.ToString() ?? "").Trim();
      if (nickname is not ("" or "Relay" or "Data")) continue;
      var connections = Connections(node);
      var current = node;
      // Walks upstream while exactly one connection exists, passing through unnamed or "Relay"
      // relays and data nodes. The depth cap of 12 also stops a loop of passthroughs.
      for (var depth = 0; connections.Count == 1 && depth < 12; depth++)
      {
        byId.TryGetValue(connections[0]["NodeID"]!.ToString(), out current!);
        if (current is null || !PassType(current)) break;
        var currentNickname = (current["Nickname"]?.ToString() ?? "").Trim();
        if (currentNickname is not ("" or "Relay")) break;
        connections = Connections(current);
      }
      // After the walk, connections holds the edge into current, so its ParamName is the pin the
      // chain actually reads.
      if (current is null || current == node || connections.Count != 1) continue;
      var displayOwner = (RavenCleanupRelays.Nonempty(current["Nickname"]) ??
        RavenCleanupRelays.Nonempty(current["Name"]) ?? "").Trim();
      if (displayOwner == "") continue;
      // Keep the parameter name when the source has several outputs.
      var sourceParamName = RavenCleanupRelays.Nonempty(connections[0]["ParamName"]);
      // For example, a marker fed through an unnamed relay from component "Area" with two outputs,
      // reading pin "C", is renamed "Area (C)". A named passthrough lends its name without a pin
      // suffix.
      if (RavenCleanupGroups.Objects(current["Outputs"]).Count() > 1 && sourceParamName is not null && !PassType(current))
        displayOwner += " (" + sourceParamName + ")";
      node["Nickname"] = displayOwner;
      relabelled++;
    }
    var rewired = 0;
    foreach (var rewire in (plan["rewires"] as JArray ?? []).OfType<JArray>())
    {
      // Unknown anchors are skipped. Both the old and the new source go through SourceConnection,
      // so relay guids and "id:out:j" references both work, and a malformed reference throws.
      if (!byId.TryGetValue(rewire[0]!.ToString(), out var anchor)) continue;
      var oldS = SourceConnection(rewire[1]!.ToString());
      var newS = SourceConnection(rewire[2]!.ToString());
      foreach (var conn in Connections(anchor))
      {
        // Match both node and parameter identity; do not redirect every edge that happens to
        // share this node.
        if (conn["NodeID"]?.ToString() != oldS["NodeID"]!.ToString()) continue;
        // ParamName is compared only when both the plan side and the connection know one; a
        // missing name on either side matches any pin.
        if (oldS["ParamName"].Type != JTokenType.Null && conn["ParamName"] is not null &&
          conn["ParamName"].Type != JTokenType.Null &&
          conn["ParamName"]!.ToString() != oldS["ParamName"]!.ToString()) continue;
        conn["NodeID"] = newS["NodeID"]!.DeepClone();
        // A new source with no resolvable pin name drops ParamName rather than storing null.
        if (newS["ParamName"]!.Type != JTokenType.Null) conn["ParamName"] = newS["ParamName"]!.DeepClone();
        else conn.Remove("ParamName");
        rewired++;
      }
    }
    // Hide only the planned component -> marker connections.
    var hiddenCount = 0;
    foreach (var wire in (plan["hidden"] as JArray ?? []).OfType<JArray>())
    {
      // The box may be a marker created by this plan, in which case its guid maps to the new ID.
      var hiddenBoxKey = ids.TryGetValue(wire[0]!.ToString(), out var newHidden)
        ? newHidden.ToString(CultureInfo.InvariantCulture) : wire[0]!.ToString();
      if (!byId.TryGetValue(hiddenBoxKey, out var box)) continue;
      var relayS = SourceConnection(wire[1]!.ToString());
      // Only the first input wired from the source node is marked hidden, and each plan entry
      // counts at most once.
      foreach (var input in RavenCleanupGroups.Objects(box["Inputs"]))
      {
        if (RavenCleanupGroups.Objects(input["Connections"]).Any(c => c["NodeID"]?.ToString() == relayS["NodeID"]!.ToString()))
        {
          input["WireDisplay"] = "hidden";
          hiddenCount++;
          break;
        }
      }
    }
    // Describe each in-scope marker as an entry into or an exit from its group.
    var describedDoors = 0;
    foreach (var node in RavenCleanupGroups.Objects(nodes))
    {
      if (!createdIds.Contains(Id(node)) || !PassType(node)) continue;
      var conns = Connections(node);
      if (conns.Count == 0) continue;
      var current = (node["Description"]?.ToString() ?? "").Trim();
      // Existing descriptions are replaced only when empty or when they were written in this
      // Entry/Exit form.
      if (current != "" && !current.StartsWith("Entry:", StringComparison.Ordinal) &&
        !current.StartsWith("Exit:", StringComparison.Ordinal)) continue; // another tool's prose
      if (!groupOf.TryGetValue(Id(node), out var outer)) continue;
      groupOf.TryGetValue(conns[0]["NodeID"]!.ToString(), out var peer);
      // A marker fed from inside its own group, that group or a descendant, is an exit. Any other
      // source, including ungrouped ones, makes it an entry.
      var isExit = peer is not null && (Id(peer) == Id(outer) || descendants[Id(outer)].Contains(Id(peer)));
      var door = (node["Nickname"]?.ToString() ?? "").Trim();
      if (door == "") door = "this signal";
      var enclosing = (outer["Nickname"]?.ToString() ?? "").Trim();
      if (enclosing == "") enclosing = "its group";
      var description = isExit ? $"Exit: carries \"{door}\" out of {enclosing}."
        : $"Entry: brings \"{door}\" into {enclosing}.";
      // Only changed text is written and counted, so repeated runs report zero described doors.
      if (description != current) { node["Description"] = description; describedDoors++; }
    }
    // Counts describe the work done; plan fields such as gated, crossings and groupIo pass through
    // unchanged. doors lists each created Data marker with its new ID.
    var diagnostic = new JObject
    {
      ["moved"] = moved, ["relaysCreated"] = new JArray(created), ["rewired"] = rewired,
      ["doorsDescribed"] = describedDoors,
      ["gated"] = RavenCleanupRelays.Flag(plan, "gated"), ["crossings"] = plan["crossings"]?.DeepClone(),
      ["groupIo"] = plan["groupIo"]?.DeepClone(),
      ["wiresHidden"] = hiddenCount, ["relaysRelabelled"] = relabelled,
      ["doors"] = new JArray(creates.Where(c => RavenCleanupRelays.Nonempty(c["role"]) is not null).Select(c => new JObject { ["id"] = ids[c["guid"]!.ToString()], ["role"] = c["role"]!.DeepClone(), ["group"] = c["group"]?.DeepClone(), ["nick"] = c["nick"]?.DeepClone() })),
    };
    // Compared against the untouched input canvas; an exception here means no edited canvas is
    // returned.
    ValidateCleanup(canvas, edited);
    return (edited, diagnostic);
  }
}
