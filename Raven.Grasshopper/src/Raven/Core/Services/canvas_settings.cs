/*
 * Works out canvas layout and display settings from four layers: overrides stored in a Grasshopper
 * document, a per-account preferences file, older Grasshopper settings, and built-in defaults. It
 * checks them against a fixed rule table and reads and writes them. RavenCanvasSettings does the
 * pure JSON work: parsing, validation, dotted-key access, patching where null removes a key,
 * resolution with a per-key origin, and a SHA-256 revision over all inputs.
 * RavenCanvasSettingsService connects that to storage through cached visibility lookups, undoable
 * document writes, atomic file writes, and a command entry point with revision checks and a lock
 * file. RavenCanvasPositionPatch separately turns two layout snapshots into pure position moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using CybeBex;

namespace Raven.Core.Services
{
    /// <summary>
    /// Builds a map of node id to new position from two layout snapshots, but only when position is
    /// the sole difference between them; any other difference yields null.
    /// </summary>
    internal static class RavenCanvasPositionPatch
    {
        /// <summary>
        /// Returns null when groups or DocumentGuid differ, when the node key sets differ, or when
        /// a key is not an integer. It also returns null when either node lacks a point from
        /// RavenLayoutGraph.Point, or when anything outside the fields stripped by Without differs.
        /// Unmoved nodes are left out, so an empty dictionary means the snapshots match.
        /// </summary>
        internal static Dictionary<int, System.ValueTuple<double, double>> Create(JObject before, JObject after)
        {
            if (!JToken.DeepEquals(before["Groups"], after["Groups"]) || !JToken.DeepEquals(before["DocumentGuid"], after["DocumentGuid"])) return null;
            var oldGraph = new RavenLayoutGraph(before); var newGraph = new RavenLayoutGraph(after);
            if (!new HashSet<string>(oldGraph.Nodes.Keys).SetEquals(newGraph.Nodes.Keys)) return null;
            var changes = new Dictionary<int, System.ValueTuple<double, double>>();
            foreach (var item in newGraph.Nodes)
            {
                var old = oldGraph.Nodes[item.Key]; var next = item.Value;
                if (int.TryParse(item.Key, out int id) && RavenLayoutGraph.Point(old) is var oldPoint && oldPoint.HasValue &&
                    RavenLayoutGraph.Point(next) is var nextPoint && nextPoint.HasValue && JToken.DeepEquals(Without(old), Without(next)))
                {
                    // A double beyond float range would cast to infinity in the comparison below,
                    // so such a snapshot is rejected rather than compared.
                    if (Math.Abs(nextPoint.Value.Item1) > float.MaxValue || Math.Abs(nextPoint.Value.Item2) > float.MaxValue) return null;
                    // Pivots are floats, so a point moves only when it differs at float precision.
                    if (((float)oldPoint.Value.Item1, (float)oldPoint.Value.Item2) != ((float)nextPoint.Value.Item1, (float)nextPoint.Value.Item2)) changes[id] = nextPoint.Value;
                    else if (!JToken.DeepEquals(old["Geometry"], next["Geometry"])) return null;
                }
                else return null;
            }
            return changes;
        }

        /// <summary>
        /// Works on a deep clone, so the caller's node is untouched. It drops CanvasLocation,
        /// Runtime and Geometry.Bounds, which can change when a node only moves.
        /// </summary>
        internal static JObject Without(JObject node)
        {
            var clone = (JObject)node.DeepClone(); clone.Remove("CanvasLocation"); clone.Remove("Runtime");
            if (clone["Geometry"] is JObject geometry) geometry.Remove("Bounds");
            return clone;
        }
    }

    /// <summary>
    /// Immutable result of Resolve. Values and Origins store each dotted key as nested objects, and
    /// their getters hand out deep clones so callers cannot alter the snapshot.
    /// </summary>
    public sealed class RavenCanvasSettings
    {
        /// <summary>
        /// The JSON type of Default decides how a value is checked: boolean or number. Minimum is
        /// the lower bound for numbers, while the upper bound of 10000 is fixed in ValidateValue.
        /// </summary>
        sealed class Rule { internal readonly JValue Default; internal readonly double Minimum; internal Rule(object value, double minimum = 0) { Default = new JValue(value); Minimum = minimum; } }
        /// <summary>
        /// Keys are dotted paths, so "layout.cleanup.columnGap" lives at
        /// {"layout":{"cleanup":{"columnGap":80}}}. Patch accepts only these keys, and Validate
        /// ignores any other property.
        /// </summary>
        static readonly IReadOnlyDictionary<string, Rule> Rules = new Dictionary<string, Rule>
        {
            ["layout.cleanup.columnGap"]=new Rule(80.0), ["layout.cleanup.rowGap"]=new Rule(20.0), ["layout.cleanup.doorLaneWidth"]=new Rule(180.0,1), ["layout.cleanup.doorEdgeGap"]=new Rule(24.0),
            ["layout.cleanup.doorStackGap"]=new Rule(6.0), ["layout.cleanup.relaySpan"]=new Rule(200.0,1), ["layout.cleanup.attachInputs"]=new Rule(false),
            ["layout.cleanup.tagRoom"]=new Rule(false), ["layout.columns.columnGap"]=new Rule(100.0), ["layout.columns.groupGap"]=new Rule(60.0),
            ["layout.columns.autoAssign"]=new Rule(true), ["layout.placement.columnStep"]=new Rule(260.0,1), ["layout.placement.rowStep"]=new Rule(115.0,1),
            ["layout.placement.minimumXGap"]=new Rule(170.0,1), ["layout.placement.minimumYGap"]=new Rule(82.0,1), ["layout.placement.snapTolerance"]=new Rule(40.0),
            ["layout.placement.boxGap"]=new Rule(12.0), ["layout.placement.horizontalGap"]=new Rule(40.0), ["ui.groupCardsVisible"]=new Rule(true),
            ["ui.tagsVisible"]=new Rule(true), ["ui.utilitiesVisible"]=new Rule(true)
        };
        readonly JObject _values, _origins;
        public string Revision { get; }
        public JObject Values { get => (JObject)_values.DeepClone(); }
        public JObject Origins { get => (JObject)_origins.DeepClone(); }
        RavenCanvasSettings(JObject values, JObject origins, string revision) { _values = values; _origins = origins; Revision = revision; }
        /// <summary>
        /// Resolve writes every rule key, so these accessors are meant for keys from Rules.
        /// </summary>
        public double Number(string key) => Read(_values, key).Value<double>();
        public bool Flag(string key) => Read(_values, key).Value<bool>();

        public static JObject Empty() => new JObject { ["schemaVersion"] = 1 };
        /// <summary>
        /// Null text stands for "no settings". Date-like strings stay strings, and a repeated
        /// property name raises an error instead of the last one winning.
        /// </summary>
        public static JObject Parse(string text)
        {
            if (text == null) return Empty();
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            var value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            Validate(value);
            return value;
        }
        public static void Validate(JObject value)
        {
            // The token type must be Integer, so 1.0 or "1" is rejected even though it equals 1.
            if (value["schemaVersion"] == null || value["schemaVersion"].Type!=JTokenType.Integer || value["schemaVersion"].Value<long>()!=1)
                throw new FormatException("Unsupported canvas settings schemaVersion; expected 1. Saved settings were not changed.");
            // Keys that are absent are skipped; only present rule keys are type-checked.
            foreach (var pair in Rules) { var token=Read(value,pair.Key); if (token!=null) ValidateValue(pair.Key,pair.Value,token); }
        }
        /// <summary>
        /// For example, doorLaneWidth 0 fails because its minimum is 1, while columnGap 0 passes. A
        /// string such as "80" fails for any numeric rule.
        /// </summary>
        static void ValidateValue(string key, Rule rule, JToken value)
        {
            if (rule.Default.Type==JTokenType.Boolean) { if (value.Type==JTokenType.Boolean) return; throw new FormatException(key+" must be a boolean."); }
            if ((value.Type==JTokenType.Float || value.Type==JTokenType.Integer)) { var number=value.Value<double>(); if (!double.IsNaN(number) && !double.IsInfinity(number) && number>=rule.Minimum && number<=10000) return; }
            throw new FormatException($"{key} must be a finite number between {rule.Minimum} and 10000 canvas units.");
        }
        /// <summary>
        /// Returns null as soon as a path segment is missing. It throws if a segment lands on a
        /// non-object, such as "layout": 5.
        /// </summary>
        static JToken Read(JObject root,string key)
        {
            JToken current=root;
            foreach(var part in key.Split('.')) { if (current==null) return null; if(!(current is JObject obj)) throw new FormatException(key+" has a non-object parent."); current=obj[part]; }
            return current;
        }
        /// <summary>
        /// Creates missing intermediate objects and stores a deep clone, so the written token is
        /// never shared with its source.
        /// </summary>
        static void Write(JObject root,string key,JToken value)
        {
            var parts=key.Split('.'); JObject obj=root;
            foreach(var part in parts.Take(parts.Length-1)) { if(obj[part]==null) obj[part]=new JObject(); obj=obj[part] as JObject ?? throw new FormatException(key+" has a non-object parent."); }
            obj[parts[parts.Length-1]]=value.DeepClone();
        }
        /// <summary>
        /// Validates the base and patches a clone, so a throw partway through leaves current
        /// untouched. Null deletes an override and any other value replaces it after validation.
        /// </summary>
        public static JObject Patch(JObject current,JObject changes)
        {
            Validate(current); var merged=(JObject)current.DeepClone();
            foreach(var prop in changes.Properties())
            {
                if(!Rules.TryGetValue(prop.Name,out var rule)) throw new FormatException("Unknown canvas setting: "+prop.Name);
                // After removing the property, empty parent objects are pruned upward, stopping at
                // the root. For example, removing ui.tagsVisible from
                // {"schemaVersion":1,"ui":{"tagsVisible":false}} leaves {"schemaVersion":1}.
                if(prop.Value.Type==JTokenType.Null) { var existing=Read(merged,prop.Name)?.Parent as JProperty; if(existing!=null) { var owner=existing.Parent as JObject; existing.Remove(); while(owner!=null && owner!=merged && !owner.HasValues){ var parentProp=owner.Parent as JProperty; if(parentProp==null) break; owner=parentProp.Parent as JObject; parentProp.Remove(); } } continue; }
                ValidateValue(prop.Name,rule,prop.Value); Write(merged,prop.Name,prop.Value);
            }
            return merged;
        }
        /// <summary>
        /// Per key, the order of precedence is definition, then user, then legacy, then the
        /// built-in default, and Origins records which source supplied each value.
        /// </summary>
        public static RavenCanvasSettings Resolve(JObject user, JObject definition, JObject legacy=null)
        {
            Validate(user); Validate(definition); if(legacy!=null) Validate(legacy);
            var values=new JObject(); var origins=new JObject();
            foreach(var pair in Rules)
            {
                var token=Read(definition,pair.Key); var origin="definition";
                if(token==null){token=Read(user,pair.Key);origin="user";}
                if(token==null && legacy!=null){token=Read(legacy,pair.Key);origin="legacyUser";}
                if(token==null){token=pair.Value.Default;origin="builtIn";}
                Write(values,pair.Key,token); Write(origins,pair.Key,new JValue(origin));
            }
            // The revision hashes all three whole inputs, not just the resolved values. A change
            // in any source, including keys outside Rules, therefore changes the revision; a
            // missing legacy input hashes as JSON null.
            return new RavenCanvasSettings(values,origins,Hash(new JObject{["user"]=user.DeepClone(),["definition"]=definition.DeepClone(),["legacy"]=legacy?.DeepClone()}));
        }
        /// <summary>
        /// Produces 64 lowercase hex characters from the SHA-256 of the canonical JSON with no
        /// whitespace.
        /// </summary>
        public static string Hash(JToken value)
        {
            using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Canon(value).ToString(Formatting.None)))).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Object properties are sorted ordinally at every depth while array order is kept, so
        /// property order does not affect Hash.
        /// </summary>
        internal static JToken Canon(JToken token)
        {
            if(token is JObject o)return new JObject(o.Properties().OrderBy(p=>p.Name,StringComparer.Ordinal).Select(p=>new JProperty(p.Name,Canon(p.Value))));
            if(token is JArray a)return new JArray(a.Select(Canon));
            return token.DeepClone();
        }
    }

    public static class RavenCanvasSettingsService
    {
        public const string DocumentKey="Raven.Canvas.Settings";
        /// <summary>
        /// A weak table, so a cache entry lives only as long as its document.
        /// </summary>
        static readonly ConditionalWeakTable<GH_Document,ViewCache> Views=new ConditionalWeakTable<GH_Document,ViewCache>();
        /// <summary>
        /// Checked is the time of the last refresh. Error holds the last reported message so a
        /// repeated failure is not reported again.
        /// </summary>
        sealed class ViewCache { internal DateTime Checked; internal RavenCanvasSettings Settings; internal string Error; }
        public static string PreferencesPath => Path.Combine(CybeBexServer.ResolveAccountPreferencesDirectory(),"canvas-settings.json");

        /// <summary>
        /// Reads three older Grasshopper settings, each defaulting to true when unset.
        /// </summary>
        static JObject Legacy() => new JObject { ["schemaVersion"]=1, ["ui"]=new JObject { ["groupCardsVisible"]=Instances.Settings.GetValue("Widget.Raven.GroupCards.Visible",true), ["tagsVisible"]=Instances.Settings.GetValue("Widget.Raven.Tags.Visible",true), ["utilitiesVisible"]=Instances.Settings.GetValue("Widget.Raven.Utilities.Visible",true) } };
        /// <summary>
        /// A null document, a missing entry or a non-string value all become Empty through
        /// Parse(null).
        /// </summary>
        internal static JObject Definition(GH_Document document)=>RavenCanvasSettings.Parse(document!=null && document.ValueTable.ConstainsEntry(DocumentKey)?document.ValueTable.GetValue(DocumentKey,"") as string:null);
        static JObject User(string path)
        {
            // A missing file counts as empty preferences. Files over 64 KiB are rejected before
            // reading, and parse errors are rethrown with the path added.
            if(!File.Exists(path))return RavenCanvasSettings.Empty();
            if(new FileInfo(path).Length>65536)throw new FormatException("Canvas preferences exceed 64 KiB.");
            try{return RavenCanvasSettings.Parse(File.ReadAllText(path));}
            catch(Exception ex) when(ex is Newtonsoft.Json.JsonException || ex is FormatException){throw new FormatException("Invalid canvas preferences at "+path+": "+ex.Message,ex);}
        }
        public static RavenCanvasSettings Get(GH_Document document)=>RavenCanvasSettings.Resolve(User(PreferencesPath),Definition(document),Legacy());
        /// <summary>
        /// With no document, only legacy values and defaults apply. Otherwise the result is cached
        /// per document and re-resolved at most every 250 ms.
        /// </summary>
        public static bool Visible(GH_Document document,string key)
        {
            if(document==null)return RavenCanvasSettings.Resolve(RavenCanvasSettings.Empty(),RavenCanvasSettings.Empty(),Legacy()).Flag(key);
            var view=Views.GetOrCreateValue(document);
            if(view.Settings==null || DateTime.UtcNow-view.Checked>=TimeSpan.FromMilliseconds(250))
            {
                // On failure, the last good settings are kept; if there are none, it falls back to
                // legacy values and defaults so the canvas can still draw.
                view.Checked=DateTime.UtcNow; try{view.Settings=Get(document);view.Error=null;}
                catch(Exception ex){if(view.Error!=ex.Message)CybeBexDiagnostics.Report("canvas_settings_invalid",ex.Message,RavenLogLevel.Error,ex);view.Error=ex.Message;view.Settings??=RavenCanvasSettings.Resolve(RavenCanvasSettings.Empty(),RavenCanvasSettings.Empty(),Legacy());}
            }
            return view.Settings.Flag(key);
        }
        /// <summary>
        /// The key must be one of Rules and a boolean key at that, because Patch rejects other keys
        /// and non-boolean values.
        /// </summary>
        public static void SetVisible(GH_Document document,string key,bool value)
        {
            if(document==null)return; var before=Definition(document); var after=RavenCanvasSettings.Patch(before,new JObject{[key]=value}); Publish(document,before,after,true);
        }
        /// <summary>
        /// Nulls remove the three display overrides. When none are present, Patch returns an equal
        /// object and Publish does nothing.
        /// </summary>
        public static void ResetDisplayOverrides(GH_Document document){var before=Definition(document);Publish(document,before,RavenCanvasSettings.Patch(before,new JObject{["ui.tagsVisible"]=null,["ui.groupCardsVisible"]=null,["ui.utilitiesVisible"]=null}),true);}

        /// <summary>
        /// Writes nothing when the result equals before. The cache entry is removed so the next
        /// Visible call re-reads at once instead of waiting up to 250 ms.
        /// </summary>
        static void Publish(GH_Document document,JObject before,JObject after,bool undo)
        {
            RavenCanvasSettings.Validate(after); if(JToken.DeepEquals(before,after))return;
            var oldText=before.ToString(Formatting.None); var text=after.ToString(Formatting.None);
            document.ValueTable.SetValue(DocumentKey,text); document.Modified(); Views.Remove(document);
            // The undo entry stores text snapshots, not JObject references, so later edits cannot
            // alter them.
            if(undo)document.UndoUtil.RecordEvent("Raven canvas settings",new SettingsUndo(oldText,text));
            Instances.ActiveCanvas?.Refresh();
        }
        /// <summary>
        /// The temporary file sits beside the target and is written as UTF-8 without a BOM, then
        /// replaces or moves into place. The finally block removes it if anything fails before the
        /// move.
        /// </summary>
        static void AtomicWrite(string path,JObject value)
        {
            var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{File.WriteAllText(tmp,value.ToString(Formatting.Indented)+Environment.NewLine,new UTF8Encoding(false)); if(File.Exists(path))File.Replace(tmp,path,null); else File.Move(tmp,path);}
            finally{if(File.Exists(tmp))File.Delete(tmp);}
        }

        /// <summary>
        /// Handles get, set and reset for either the definition or the user scope. Action defaults
        /// to get and scope defaults to definition. Only the user scope skips document resolution,
        /// and a doc argument with it is refused.
        /// </summary>
        internal static RavenNativeResult Run(Rhino.RhinoDoc owner, JsonElement args)
        {
            var action=RavenGhNativeDocument.Text(args,"action","get"); var scope=RavenGhNativeDocument.Text(args,"scope","definition");
            if(scope!="definition" && scope!="user") throw new FormatException("Settings scope must be definition or user.");
            if(scope=="user" && RavenGhNativeDocument.Text(args,"doc","").Length>0) throw new FormatException("User preferences do not take a document selector.");
            if(action!="get" && action!="set" && action!="reset") throw new FormatException("Settings action must be get, set or reset.");
            GH_Document doc=null; if(scope=="definition"){doc=RavenGhNativeDocument.Resolve(owner,args,out var failure); if(doc==null)return failure;}
            var path=PreferencesPath; JObject changes=new JObject();
            if(action!="get")
            {
                var key=RavenGhNativeDocument.Text(args,"key","");
                // A "changes" batch is allowed only with set and no key. A single key needs a
                // value for set, where null is refused and reset must be used instead; for reset
                // the key is queued as null for removal.
                if(args.TryGetProperty("changes",out var batch)){ if(key.Length>0 || action!="set")throw new FormatException("Use either a set batch or a single key."); changes=JObject.Parse(batch.GetRawText()); }
                else { if(key.Length==0)throw new FormatException("A settings key is required."); if(action=="reset")changes[key]=JValue.CreateNull(); else if(args.TryGetProperty("value",out var value)){ if(value.ValueKind==JsonValueKind.Null)throw new FormatException("Use reset to remove an override."); changes[key]=JToken.Parse(value.GetRawText()); } else throw new FormatException("A settings value is required."); }
            }
            if(action!="get")Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writers hold the lock file open with FileShare.None, so a second concurrent writer
            // fails to open it. Get skips the lock because using accepts null.
            using (action=="get"?null:new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                var user=User(path); var definition=Definition(doc); var legacy=Legacy(); var before=RavenCanvasSettings.Resolve(user,definition,legacy);
                // An optional expectedRevision lets a caller refuse to overwrite settings it has
                // not seen; get ignores it.
                var expected=RavenGhNativeDocument.Text(args,"expectedRevision",""); if(action!="get" && expected.Length>0 && expected!=before.Revision)return RavenNativeResult.Failure("Canvas settings changed. Read the current settings and retry.",1,new{ok=false,conflict=true,revision=before.Revision});
                var changed=false;
                if(action!="get")
                {
                    // Only the chosen scope is patched. A patch that changes nothing skips the
                    // write and reports changed=false.
                    var baseline=scope=="user"?user:definition; var patched=RavenCanvasSettings.Patch(baseline,changes); changed=!JToken.DeepEquals(baseline,patched);
                    if(changed)
                    {
                        // Every source is re-resolved just before writing, so a change made since
                        // the request began, such as a document edit, aborts the write.
                        var latest=RavenCanvasSettings.Resolve(User(path),Definition(doc),Legacy());
                        if(latest.Revision!=before.Revision)return RavenNativeResult.Failure("Canvas settings changed during this request. Read the current settings and retry.",1);
                        if(scope=="user"){AtomicWrite(path,patched);user=patched;} else {Publish(doc,baseline,patched,true);definition=patched;}
                        // Resolves again so the reply carries the post-write revision and
                        // effective values.
                        before=RavenCanvasSettings.Resolve(user,definition,legacy);
                    }
                }
                var payload=new JObject { ["ok"]=true, ["changed"]=changed, ["scope"]=scope, ["documentGuid"]=doc?.DocumentID.ToString(), ["preferencesPath"]=path, ["schemaVersion"]=1, ["revision"]=before.Revision, ["effective"]=before.Values, ["origins"]=before.Origins, ["userPreferences"]=user, ["definitionOverrides"]=definition };
                // Clone keeps the root element valid after the JsonDocument is disposed.
                using(var parsed=JsonDocument.Parse(payload.ToString(Formatting.None))) return RavenNativeResult.FromPayload(parsed.RootElement.Clone(),true);
            }
        }
        /// <summary>
        /// Undo and redo republish the stored text with undo=false, so restoring a state records no
        /// new undo entry. Validation still runs, so a snapshot that no longer validates throws.
        /// </summary>
        sealed class SettingsUndo:GH_UndoAction
        {
            readonly string _before,_after;
            internal SettingsUndo(string before,string after){_before=before;_after=after;}
            static void Restore(GH_Document document,string text)=>RavenCanvasSettingsService.Publish(document,RavenCanvasSettingsService.Definition(document),RavenCanvasSettings.Parse(text),false);
            protected override void Internal_Undo(GH_Document document){Restore(document,_before);}
            protected override void Internal_Redo(GH_Document document){Restore(document,_after);}
        }
    }
}
