/*
 * Answers JSON requests that walk a Rhino document's object graph through public .NET reflection
 * and return each reached value as a JSON node carrying a locator that can be sent back to reach
 * it again. ExecuteJson supplies a root resolver bound to one document. Execute parses the path
 * and, for every input, opens a Scope, resolves the input locator, follows the path steps,
 * optionally invokes a method, and hands the result to an Expansion. The Scope disposes the object
 * references and free geometry it collected once that input is done. A failing input becomes an
 * error line instead of stopping the remaining inputs.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CybeBex
{
    // Pure object engine: public .NET reflection, serializable locators, bounded recursion, no RhinoCode dependency.
    public static class RavenRhinoInspector
    {
        /// <summary>
        /// Only public instance members are used for traversal, binding and listing, so static
        /// members are never reached.
        /// </summary>
        const BindingFlags Public = BindingFlags.Instance | BindingFlags.Public;
        /// <summary>
        /// Shared options for output and for argument values; IncludeFields lets field-based values
        /// serialize and bind, and enums are written as their names.
        /// </summary>
        static readonly JsonSerializerOptions Json = new()
        {
            IncludeFields = true,
            MaxDepth = 128,
            Converters = { new JsonStringEnumConverter() }
        };
        /// <summary>
        /// Used only for the request itself, so request keys match case-insensitively; locators
        /// inside inputs are read with the case-sensitive options above.
        /// </summary>
        static readonly JsonSerializerOptions InputJson = new(Json)
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Serializable address of a value: a document, an optional object, an optional
        /// sub-component, then the steps replayed from that root in order.
        /// </summary>
        public sealed class Locator
        {
            /// <summary>
            /// Zero is accepted by any document; ExecuteJson fills in the serial of the document it
            /// runs against.
            /// </summary>
            public uint DocumentSerial { get; set; }
            /// <summary>
            /// Null makes the document itself the root.
            /// </summary>
            public string ObjectId { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public ComponentIdentity GeometryComponentIndex { get; set; }
            public List<Step> Steps { get; set; } = new();
        }

        public sealed class ComponentIdentity
        {
            public string ComponentIndexType { get; set; } = "InvalidType";
            public int Index { get; set; } = -1;
        }

        /// <summary>
        /// One hop: a Member name, or an Index group, or a method Call with Args and the exact
        /// Signature that was bound.
        /// </summary>
        public sealed class Step
        {
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string Member { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public JsonElement[] Index { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
            public bool Call { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
            public bool Ordinal { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public JsonElement[] Args { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string[] Signature { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string Out { get; set; }
        }

        public sealed class Request
        {
            public string Mode { get; set; } = "inspect"; // inspect or call
            public string Path { get; set; } = "";
            public string Id { get; set; }
            /// <summary>
            /// Validated in Execute as 0..8; Offset must be 0..1000000 and Limit 1..1000.
            /// </summary>
            public int Depth { get; set; } = 1;
            public int Offset { get; set; }
            public int Limit { get; set; } = 50;
            /// <summary>
            /// When set, the target's properties, fields and methods are listed and paged instead
            /// of its values.
            /// </summary>
            public bool Members { get; set; }
            /// <summary>
            /// Required for resolving any locator that contains Call steps, because resolving it
            /// runs the method again.
            /// </summary>
            public bool Replay { get; set; }
            public JsonElement[] Args { get; set; } = Array.Empty<JsonElement>();
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string[] Signature { get; set; }
            /// <summary>
            /// When null, a single locator built from Id is used.
            /// </summary>
            public JsonElement[] Inputs { get; set; }
        }

        public static string ExecuteJson(RhinoDoc document, string arguments)
        {
            var request = JsonSerializer.Deserialize<Request>(arguments, InputJson) ?? new Request();
            return Execute(request, locator =>
            {
                // A locator from a different document is rejected instead of being resolved
                // against the wrong one.
                if (locator.DocumentSerial != 0 && locator.DocumentSerial != document.RuntimeSerialNumber)
                    throw new InvalidOperationException("Locator belongs to another document. Route the request to its DocumentSerial.");
                locator.DocumentSerial = document.RuntimeSerialNumber;
                if (locator.ObjectId == null) return (document, null);
                var identity = locator.GeometryComponentIndex;
                // A component reference is built only for a non-negative index; the component type
                // name must parse as a ComponentIndexType member or Enum.Parse throws.
                var reference = identity == null || identity.Index < 0 ? new ObjRef(document, Guid.Parse(locator.ObjectId))
                    : new ObjRef(document, Guid.Parse(locator.ObjectId), new ComponentIndex(
                        (ComponentIndexType)Enum.Parse(typeof(ComponentIndexType), identity.ComponentIndexType), identity.Index));
                try
                {
                    // A component locator resolves to that component's geometry, otherwise to the
                    // document object; the ObjRef is returned as the ownership so Scope disposes
                    // it later.
                    object value = identity != null && identity.Index >= 0 ? (object)reference.Geometry() : reference.Object();
                    return value == null ? throw new InvalidOperationException("Object or component no longer exists: " + locator.ObjectId) : (value, reference);
                }
                catch
                {
                    // On failure the reference is not handed to a Scope, so it is disposed here
                    // before rethrowing.
                    reference.Dispose();
                    throw;
                }
            });
        }

        internal static string Execute(Request request, Func<Locator, (object Root, IDisposable Ownership)> root)
        {
            // All validation happens before any input is touched, so a bad request fails as a
            // whole rather than per input.
            if (request.Mode != "inspect" && request.Mode != "call") throw new ArgumentException("Mode must be inspect or call.");
            if (request.Depth < 0 || request.Depth > 8 || request.Offset < 0 || request.Offset > 1_000_000 || request.Limit < 1 || request.Limit > 1000)
                throw new ArgumentException("Depth must be 0..8, offset 0..1000000, and limit 1..1000.");
            var steps = ParsePath(request.Path);
            // Call mode keeps its last step for Invoke, so that step must be a member name, not an
            // index group.
            if (request.Mode == "call" && (steps.Count == 0 || steps.Last().Member == null || steps.Last().Index != null))
                throw new ArgumentException("call requires a path ending in a method name (without parentheses).");
            var outputs = new List<string>();
            var ok = true;
            // Each input gets its own Scope and Expansion, so owned objects are disposed and the
            // node budget restarts per input.
            foreach (var input in request.Inputs ?? new[] { ObjectToJson(new Locator { ObjectId = request.Id }) })
            {
                Locator current = null;
                using var scope = new Scope(root, request.Replay);
                try
                {
                    current = LocatorFromJson(input, request.Id);
                    var value = scope.Resolve(current);
                    // In call mode the final step is left out here because it names the method to
                    // invoke.
                    foreach (var step in steps.Take(request.Mode == "call" ? steps.Count - 1 : steps.Count))
                    {
                        value = Follow(value, step);
                        // The locator grows alongside the value so the output node records the
                        // exact route taken.
                        current = Append(current, step);
                    }
                    var expansion = new Expansion(request);
                    if (request.Mode == "call")
                    {
                        // The requested signature is overwritten below with the one actually
                        // bound, so replaying the locator selects that same overload.
                        var called = new Step { Member = steps.Last().Member, Call = true, Args = request.Args, Signature = request.Signature };
                        var invocation = Invoke(value, called, scope);
                        // Returned geometry not controlled by the document is disposed when this
                        // input's scope ends.
                        scope.Own(invocation.Value);
                        called.Signature = invocation.Signature;
                        current = Append(current, called);
                        var node = expansion.Expand(invocation.Value, current, request.Depth, request.Offset);
                        var outs = new Dictionary<string, object>();
                        foreach (var pair in invocation.Out)
                        {
                            scope.Own(pair.Value);
                            var s = new Step { Member = called.Member, Call = true, Args = called.Args, Signature = called.Signature, Out = pair.Key };
                            // By-ref outputs are addressed from the locator before the call step,
                            // plus a copy of that step with Out set to the parameter name.
                            var locator = new Locator { DocumentSerial = current.DocumentSerial, ObjectId = current.ObjectId, GeometryComponentIndex = current.GeometryComponentIndex, Steps = current.Steps.Take(current.Steps.Count - 1).ToList() };
                            // Out values are always expanded from offset zero; the request offset
                            // applies only to the return value.
                            outs[pair.Key] = expansion.Expand(pair.Value, Append(locator, s), request.Depth, 0);
                        }
                        if (outs.Count > 0) node["out"] = outs;
                        node["ok"] = true;
                        outputs.Add(JsonSerializer.Serialize(node, Json));
                    }
                    else
                    {
                        var node = expansion.Expand(value, current, request.Depth, request.Offset);
                        node["ok"] = true;
                        outputs.Add(JsonSerializer.Serialize(node, Json));
                    }
                }
                catch (Exception ex) { ok = false; outputs.Add(JsonSerializer.Serialize(new { ok = false, input = current, raw = input, error = Error(ex) }, Json)); }
            }
            // The overall ok is false if any input failed; result holds one JSON line per input,
            // ending with a newline when non-empty.
            return JsonSerializer.Serialize(new { ok, result = string.Join("\n", outputs) + (outputs.Count > 0 ? "\n" : "") }, Json);
        }

        // --- locator, import, and runtime path primitives -----------------------------------------
        static JsonElement ObjectToJson(object value) => JsonSerializer.SerializeToElement(value, Json);
        /// <summary>
        /// Accepts a full locator, an output node (its locator property is used), or a loose record
        /// with ObjectId, Id, DocumentSerial or RuntimeSerialNumber.
        /// </summary>
        static Locator LocatorFromJson(JsonElement input, string id = null)
        {
            if (input.ValueKind != JsonValueKind.Object) throw new ArgumentException("Each input must be an object or locator record.");
            // Error lines from an earlier run carry ok false and are refused instead of being read
            // as locators.
            if (input.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) throw new ArgumentException("Cannot traverse a failed input record.");
            if (input.TryGetProperty("locator", out var nested)) input = nested;
            // A record with Steps is taken as a complete locator, read with the case-sensitive
            // options, and the fallback id is ignored.
            if (input.TryGetProperty("Steps", out _)) return JsonSerializer.Deserialize<Locator>(input.GetRawText(), Json);
            if (!input.TryGetProperty("ObjectId", out _) && !input.TryGetProperty("Id", out _) && !input.TryGetProperty("DocumentSerial", out _)
                && !input.TryGetProperty("RuntimeSerialNumber", out _))
                throw new ArgumentException("Input has no locator, ObjectId, Id, or document identity.");
            var objectId = id;
            if (input.TryGetProperty("ObjectId", out var o) || input.TryGetProperty("Id", out o))
                objectId = o.ValueKind == JsonValueKind.Null ? null : o.GetString();
            var locator = new Locator { ObjectId = objectId };
            // RuntimeSerialNumber is used only when no object id is present, so it is taken from a
            // document record, not from an object that happens to carry one.
            if (input.TryGetProperty("DocumentSerial", out var serial) || (objectId == null && input.TryGetProperty("RuntimeSerialNumber", out serial)))
                locator.DocumentSerial = serial.GetUInt32();
            if (input.TryGetProperty("GeometryComponentIndex", out var component))
                locator.GeometryComponentIndex = JsonSerializer.Deserialize<ComponentIdentity>(component.GetRawText(), Json);
            return locator;
        }
        /// <summary>
        /// Builds a new locator instead of mutating, so Execute can keep the previous locator and
        /// derive both the call result and out-parameter locators from it.
        /// </summary>
        static Locator Append(Locator locator, Step step)
        {
            return new Locator { DocumentSerial = locator.DocumentSerial, ObjectId = locator.ObjectId, GeometryComponentIndex = locator.GeometryComponentIndex, Steps = locator.Steps.Concat(new[] { step }).ToList() };
        }
        /// <summary>
        /// Turns a path such as Layers[0].Name into three steps: Member Layers, Index [0], Member
        /// Name. An empty path yields no steps.
        /// </summary>
        internal static List<Step> ParsePath(string path)
        {
            var result = new List<Step>();
            int i = 0; bool first = true;
            while (i < path.Length)
            {
                // A bracket may open the path or follow any step without a dot.
                if (path[i] == '[' && (!first || i == 0))
                {
                    int start = ++i; bool inQuotes = false, escaped = false;
                    for (; i < path.Length; i++)
                    {
                        var c = path[i];
                        // Inside quotes a backslash escapes the next character, so a quoted key
                        // such as "a]b" does not end the group.
                        if (escaped) escaped = false;
                        else if (inQuotes && c == '\\') escaped = true;
                        else { if (c == '"') inQuotes = !inQuotes; if (!inQuotes && c == ']') break; }
                    }
                    if (i == path.Length) throw new ArgumentException("Unclosed index in path.");
                    // The bracket body is parsed as a JSON array, so [1, 2] gives two indices and
                    // ["key"] one string index.
                    var indices = JsonSerializer.Deserialize<JsonElement[]>("[" + path.Substring(start, i - start) + "]");
                    if (indices.Length == 0 || indices.Any(x => x.ValueKind != JsonValueKind.Number && x.ValueKind != JsonValueKind.String))
                        throw new ArgumentException("Indices must be JSON numbers or quoted strings.");
                    result.Add(new Step { Index = indices }); first = false; i++; continue;
                }
                // After the first step every member needs a leading dot, and a trailing dot is
                // rejected.
                if (!first) { if (path[i++] != '.' || i == path.Length) throw new ArgumentException("Expected a member after '.'."); }
                // Only identifier characters are read, so a method call written with parentheses
                // fails on the next iteration.
                var match = Regex.Match(path.Substring(i), @"^[A-Za-z_][A-Za-z0-9_]*");
                if (!match.Success) throw new ArgumentException("Use native member names and brackets; method parentheses are not part of a path.");
                result.Add(new Step { Member = match.Value }); i += match.Length; first = false;
            }
            return result;
        }
        static object Follow(object target, Step step)
        {
            if (target == null) throw new InvalidOperationException("Cannot follow a member of null.");
            var type = target.GetType();
            // Pointers, handles, delegates and Type objects end traversal instead of being
            // reflected into.
            if (UnsafeType(type)) throw new ArgumentException("Native pointers and runtime infrastructure cannot be traversed.");
            if (step.Index != null)
            {
                if (step.Ordinal)
                {
                    // Ordinal steps walk the enumerator from the start, so reaching position n
                    // costs n+1 moves.
                    if (target is not IEnumerable sequence || step.Index.Length != 1) throw new ArgumentException("Ordinal requires an enumerable.");
                    var wanted = step.Index[0].GetInt32();
                    if (wanted < 0 || wanted > 1_000_000) throw new ArgumentOutOfRangeException("ordinal");
                    int ordinal = 0;
                    foreach (var item in sequence) { if (ordinal == wanted) return item; ordinal++; }
                    throw new IndexOutOfRangeException();
                }
                // Arrays take one integer per dimension; a non-integer index throws from GetInt32.
                if (target is Array array) return array.GetValue(step.Index.Select(x => x.GetInt32()).ToArray());
                // The first public indexer whose arity matches and whose parameters bind wins; no
                // Scope is passed, so a $ref cannot be an index.
                foreach (var property in type.GetProperties(Public).Where(p => (p.GetMethod?.IsPublic ?? false) && p.GetIndexParameters().Length == step.Index.Length))
                    if (TryBind(property.GetIndexParameters(), step.Index, null, out var args, out _)) return property.GetValue(target, args);
                // When no indexer binds, a single non-negative integer on an enumerable falls back
                // to enumeration position.
                if (step.Index.Length == 1 && step.Index[0].ValueKind == JsonValueKind.Number && step.Index[0].TryGetInt32(out var ordinalIndex) && ordinalIndex >= 0 && ordinalIndex <= 1_000_000
                    && target is IEnumerable list)
                {
                    int ordinal = 0;
                    foreach (var item in list) { if (ordinal == ordinalIndex) return item; ordinal++; }
                    throw new IndexOutOfRangeException();
                }
                throw new ArgumentException("No public indexer accepts these indices.");
            }
            var member = step.Member ?? throw new ArgumentException("Missing member name.");
            var prop = type.GetProperty(member, Public);
            // A property with a public getter and no index parameters is preferred over a field of
            // the same name.
            if (prop?.GetMethod?.IsPublic == true && prop.GetIndexParameters().Length == 0) return prop.GetValue(target);
            var field = type.GetField(member, Public);
            if (field != null) return field.GetValue(target);
            throw new MissingMemberException(type.FullName ?? type.Name, member);
        }
        /// <summary>
        /// Holds everything that must be disposed after one input, and resolves locators by
        /// replaying their steps from the root.
        /// </summary>
        sealed class Scope : IDisposable
        {
            readonly Func<Locator, (object Root, IDisposable Ownership)> _root;
            readonly bool _replay;
            readonly List<IDisposable> _owned = new();
            public Scope(Func<Locator, (object Root, IDisposable Ownership)> root, bool replay) { _root = root; _replay = replay; }
            /// <summary>
            /// Only free geometry is owned; document-controlled geometry and non-geometry values
            /// are left alone, and the same instance is never added twice.
            /// </summary>
            public void Own(object value) { if (value is GeometryBase g && !g.IsDocumentControlled && !_owned.Any(x => ReferenceEquals(x, g))) _owned.Add(g); }
            public object Resolve(Locator locator)
            {
                // Replay defaults to off because resolving Call steps re-runs methods that may
                // have side effects.
                if (locator.Steps.Any(x => x.Call) && !_replay) throw new InvalidOperationException("This locator re-executes a method. Pass --replay only when repeating that call is intended.");
                // The root's ownership is recorded even if a later step throws, so Dispose still
                // releases it.
                var resolved = _root(locator); if (resolved.Ownership != null) _owned.Add(resolved.Ownership);
                var current = resolved.Root;
                foreach (var step in locator.Steps)
                {
                    if (!step.Call) { current = Follow(current, step); continue; }
                    var invocation = Invoke(current, step, this); Own(invocation.Value);
                    // All out values are owned, including those not selected by step.Out.
                    foreach (var output in invocation.Out.Values) Own(output);
                    current = step.Out == null ? invocation.Value : invocation.Out[step.Out];
                }
                return current;
            }
            /// <summary>
            /// Disposal runs in reverse order of acquisition, so later-derived objects are released
            /// before the references they came from.
            /// </summary>
            public void Dispose() { for (int i = _owned.Count - 1; i >= 0; i--) _owned[i].Dispose(); }
        }
        /// <summary>
        /// Value is the return value, Signature the bound parameter types, and Out holds by-ref
        /// parameter values keyed by parameter name.
        /// </summary>
        sealed class Invocation { public object Value; public string[] Signature = Array.Empty<string>(); public Dictionary<string,object> Out = new(); }
        static Invocation Invoke(object target, Step step, Scope scope)
        {
            if (target == null) throw new InvalidOperationException("Cannot call a method on null.");
            // Property accessors, operators and open generic methods are excluded from overload
            // resolution.
            var candidates = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name == step.Member && !m.IsSpecialName && !m.ContainsGenericParameters).ToArray();
            var bound = new List<(MethodInfo Method, object[] Args, int Cost)>();
            foreach (var method in candidates)
            {
                var parameters = method.GetParameters();
                // A given signature must match the full parameter type names exactly and in order.
                if (step.Signature != null && !parameters.Select(p => TypeName(p.ParameterType)).SequenceEqual(step.Signature)) continue;
                if (TryBind(parameters, step.Args ?? Array.Empty<JsonElement>(), scope, out var args, out var cost))
                    bound.Add((method, args, cost));
            }
            var ordered = bound.OrderBy(m => m.Cost).ToArray();
            // The lowest binding cost must be unique; for example, with Foo(int) and Foo(double)
            // and argument 3, int costs 0 and double costs 2, so Foo(int) is chosen.
            if (ordered.Length == 0 || (ordered.Length > 1 && ordered[0].Cost == ordered[1].Cost))
                throw new ArgumentException("No unique overload. Use --signature with a JSON array of full parameter types from --members. Candidates: " +
                    string.Join("; ", candidates.Select(Signature)));
            var chosen = ordered[0];
            var result = new Invocation
            {
                Value = chosen.Method.Invoke(target, chosen.Args),
                Signature = chosen.Method.GetParameters().Select(p => TypeName(p.ParameterType)).ToArray()
            };
            var chosenParameters = chosen.Method.GetParameters();
            // Reflection writes by-ref results back into the argument array, so both ref and out
            // parameters are read from it after the call.
            for (int i = 0; i < chosenParameters.Length; i++) if (chosenParameters[i].ParameterType.IsByRef) result.Out[chosenParameters[i].Name] = chosen.Args[i];
            return result;
        }
        /// <summary>
        /// Returns false instead of throwing when a candidate cannot take the values; the cost
        /// ranks how closely JSON values match parameter types.
        /// </summary>
        static bool TryBind(ParameterInfo[] parameters, JsonElement[] values, Scope scope, out object[] args, out int cost)
        {
            args = new object[parameters.Length]; cost = 0;
            int next = 0;
            try
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i]; var type = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
                    // Out parameters consume no JSON value and start from the type's default.
                    if (parameter.IsOut) { args[i] = type.IsValueType ? Activator.CreateInstance(type) : null; continue; }
                    // Running out of values is allowed only for optional parameters, and each
                    // default used adds 10 so overloads using fewer defaults win.
                    if (next == values.Length) { if (!parameter.IsOptional) return false; args[i] = parameter.DefaultValue; cost += 10; continue; }
                    var value = values[next++];
                    if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("$ref", out var reference))
                    {
                        // A $ref needs a Scope, so indexer binding, which passes none, rejects it.
                        if (scope == null) return false;
                        var locator = LocatorFromJson(reference);
                        if (locator.Steps.Any(x => x.Call)) throw new ArgumentException("Method-result arguments require a script; argument binding never replays calls.");
                        // The reference's root stays owned by the scope even if this candidate is
                        // later rejected.
                        args[i] = scope.Resolve(locator);
                        if (args[i] != null && !type.IsInstanceOfType(args[i])) return false;
                        continue;
                    }
                    if (UnsafeType(type)) return false;
                    args[i] = JsonSerializer.Deserialize(value.GetRawText(), type, Json);
                    // An integer literal costs 0 for int, 1 for long, 2 for other numeric types; a
                    // non-integer costs 0 for double and 1 otherwise.
                    if (value.ValueKind == JsonValueKind.Number) cost += value.TryGetInt32(out _) ? (type == typeof(int) ? 0 : type == typeof(long) ? 1 : 2) : type == typeof(double) ? 0 : 1;
                    // Binding to object accepts almost anything, so it is penalized to lose to any
                    // typed overload.
                    if (type == typeof(object)) cost += 20;
                }
                // Unused extra values reject the candidate; deserialization failures are caught
                // below and also reject it.
                return next == values.Length;
            }
            catch { return false; }
        }
        static string Signature(MethodInfo m) => TypeName(m.ReturnType) + " " + m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => TypeName(p.ParameterType) + " " + p.Name)) + ")";

        // --- serialization, safety, and object graph ----------------------------------------------
        static bool Scalar(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
        static bool UnsafeType(Type type) => type.IsPointer || type.IsByRef || type == typeof(IntPtr) || type == typeof(UIntPtr) || typeof(Delegate).IsAssignableFrom(type) || typeof(Type).IsAssignableFrom(type) || typeof(System.Runtime.InteropServices.SafeHandle).IsAssignableFrom(type);
        /// <summary>
        /// Reflection wraps exceptions from invoked code; unwrapping reports the method's own
        /// exception.
        /// </summary>
        static Exception Unwrap(Exception ex) => ex is TargetInvocationException { InnerException: not null } wrapped ? Unwrap(wrapped.InnerException) : ex;
        static object Error(Exception exception) => new { type = TypeName(Unwrap(exception).GetType()), message = Unwrap(exception).Message };
        static string TypeName(Type type) => type.FullName ?? type.Name;
        sealed class Expansion
        {
            /// <summary>
            /// The node budget of 10000 is shared by every node of one input's expansion; ancestors
            /// hold the objects being expanded on the current path, for cycle detection.
            /// </summary>
            readonly Request _request; readonly List<object> _ancestors = new(); int _remaining = 10000;
            public Expansion(Request request) { _request = request; }
            public Dictionary<string, object> Expand(object value, Locator locator, int depth, int offset)
            {
                var node = new Dictionary<string, object> { ["locator"] = locator, ["_type"] = value == null ? "null" : TypeName(value.GetType()) };
                // Every node spends one unit of budget, null and scalar nodes included.
                if (_remaining-- <= 0) { node["_omitted"] = "node-budget"; return node; }
                if (value == null) { node["value"] = null; return node; }
                var type = value.GetType(); if (UnsafeType(type)) { node["_omitted"] = "unsupported-runtime-type"; return node; }
                if (Scalar(type)) { try { node["value"] = ObjectToJson(value); } catch (Exception ex) { node["error"] = Error(ex); } return node; }
                // Reference identity is used, so only the same instance on the current path counts
                // as a cycle, not an equal value elsewhere.
                if (_ancestors.Any(x => ReferenceEquals(x, value))) { node["_omitted"] = "cycle"; return node; }
                if (_request.Members)
                {
                    var members = type.GetProperties(Public).Where(p => p.GetMethod?.IsPublic == true).Select(p => (object)new
                    {
                        kind = "property", name = p.Name, type = TypeName(p.PropertyType),
                        indices = p.GetIndexParameters().Select(x => new { name = x.Name, type = TypeName(x.ParameterType) }).ToArray()
                    }).Concat(type.GetFields(Public).Select(f => (object)new { kind = "field", name = f.Name, type = TypeName(f.FieldType) }))
                     .Concat(type.GetMethods(Public).Where(m => !m.IsSpecialName).OrderBy(m => m.Name).ThenBy(Signature)
                     .Select(m => (object)new { kind = "method", name = m.Name, returns = TypeName(m.ReturnType),
                        parameterTypes = m.GetParameters().Select(p => TypeName(p.ParameterType)).ToArray(),
                        parameters = m.GetParameters().Select(p => new { name = p.Name, type = TypeName(p.ParameterType), byRef = p.IsOut, optional = p.IsOptional }).ToArray() })).ToArray();
                    node["members"] = members.Skip(offset).Take(_request.Limit).ToArray();
                    // With 120 members, offset 50 and limit 50, next is 100; at offset 100 it is
                    // null because 150 is not below 120.
                    node["page"] = new { offset, limit = _request.Limit, count = members.Length, next = offset + _request.Limit < members.Length ? offset + _request.Limit : (int?)null };
                    return node;
                }
                // Depth counts levels below this node, so zero returns only the type and locator.
                if (depth == 0) { node["_omitted"] = "depth"; return node; }
                _ancestors.Add(value);
                try
                {
                    if (value is IEnumerable enumerable)
                    {
                        var items = new List<object>(); int index = 0; bool more = false;
                        // Child locators use the absolute position as an Ordinal step, so each
                        // item can be reached again even without an indexer; with offset 10 and
                        // limit 5, items 10 to 14 are kept and meeting item 15 sets more and next
                        // to 15.
                        foreach (var item in enumerable) { if (index++ < offset) continue; if (items.Count == _request.Limit || _remaining <= 0) { more = true; break; } var step = new Step { Index = new[] { ObjectToJson(index - 1) }, Ordinal = true }; items.Add(Expand(item, Append(locator, step), depth - 1, 0)); }
                        node["items"] = items;
                        int? count = (value as ICollection)?.Count;
                        // Count is null when the sequence is neither an ICollection nor has a
                        // public int Count property.
                        if (count == null) { var property = type.GetProperty("Count", Public); if (property?.PropertyType == typeof(int)) try { count = (int)property.GetValue(value); } catch { } }
                        node["page"] = new { offset, limit = _request.Limit, count, next = more ? offset + items.Count : (int?)null };
                        if (more && _remaining <= 0) node["_omitted"] = "node-budget";
                    }
                    else
                    {
                        var properties = new Dictionary<string, object>();
                        // Members are emitted in name order, properties first; a field sharing a
                        // property's name overwrites its entry.
                        foreach (var p in type.GetProperties(Public).Where(x => x.GetMethod?.IsPublic == true && x.GetIndexParameters().Length == 0).OrderBy(x => x.Name))
                            properties[p.Name] = Slot(locator, p.Name, p.PropertyType, () => p.GetValue(value), depth);
                        foreach (var f in type.GetFields(Public).OrderBy(x => x.Name))
                            properties[f.Name] = Slot(locator, f.Name, f.FieldType, () => f.GetValue(value), depth);
                        node["value"] = properties;
                    }
                }
                finally { _ancestors.RemoveAt(_ancestors.Count - 1); }
                return node;
            }
            /// <summary>
            /// Expands one property or field; a getter that throws becomes an error entry instead
            /// of failing the whole node.
            /// </summary>
            object Slot(Locator locator, string name, Type type, Func<object> getter, int depth)
            {
                var child = Append(locator, new Step { Member = name });
                // At the last depth level only scalar slots are read; other slots return just a
                // locator to follow later, and the getter is never called for them. The check uses
                // the declared type, not the runtime type.
                if (_remaining <= 0 || UnsafeType(type) || (depth == 1 && !Scalar(type))) return new { locator = child, type = TypeName(type), omitted = _remaining <= 0 ? "node-budget" : UnsafeType(type) ? "unsupported-runtime-type" : "depth" };
                try { return Expand(getter(), child, depth - 1, 0); } catch (Exception ex) { return new { locator = child, type = TypeName(type), error = Error(ex) }; }
            }
        }
    }
}
