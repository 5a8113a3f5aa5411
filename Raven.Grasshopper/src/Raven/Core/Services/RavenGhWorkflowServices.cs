/*
 * Keeps Grasshopper definitions, embedded script sources and canvas geometry in step with on-disk
 * workflow files. RavenGhUndoAction serializes a definition into an in-memory binary archive and
 * writes before/after GHX snapshots. Undo and redo swap that archive with the live document, so a
 * single buffer alternates between the two states. RavenGhScriptFiles mirrors embedded Python 3
 * and C# component source into managed "scripts/node-<guid>" files, checking them against SHA-256
 * hashes from an exported canvas JSON and an optional baseline. RavenGhSolveState reports whether
 * a solve can run or has finished, and CanvasRect models the axis-aligned bounds used in canvas
 * JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo;
using Newtonsoft.Json.Linq;
using Raven.Core.Services;
using CybeBex;
using Rhino;

namespace Raven.Core.Services
{
    /// <summary>
    /// An undo record for one Raven action on a Grasshopper document; all restores go through
    /// Restore, which validates the archive before clearing the target.
    /// </summary>
    public sealed class RavenGhUndoAction : GH_UndoAction
    {
        /// <summary>
        /// Holds the definition that the next undo or redo puts back: the pre-apply state at first,
        /// then whatever the last Swap replaced.
        /// </summary>
        private byte[] _state;
        /// <summary>
        /// Held weakly so the record does not keep a closed document alive; it stays null until
        /// Attach is called.
        /// </summary>
        private WeakReference<GH_Document> _document;
        internal RavenGhUndoAction(GH_Document document, string runId, string actionId)
        {
            RunId = runId ?? throw new ArgumentNullException(nameof(runId));
            ActionId = actionId ?? throw new ArgumentNullException(nameof(actionId));
            // The owning Rhino document is required because the action directory is derived from
            // it.
            if (!(document.RhinoDocument is RhinoDoc owner)) throw new InvalidOperationException("Grasshopper document has no owning Rhino document.");
            DocumentId=document.DocumentID; DocumentPath=document.FilePath ?? ""; Order=DateTime.UtcNow.Ticks;
            // RunDirectory is taken two levels above the action directory, normalized to a full
            // path.
            string dir=RavenGhReviewCoordinator.ActionDirectory(owner,RunId,ActionId); RunDirectory=Path.GetFullPath(Path.Combine(dir,"..","..")); BeforePath=Path.Combine(dir,"grasshopper-before.ghx"); AfterPath=Path.Combine(dir,"grasshopper-after.ghx");
            // Capture must succeed before anything is written, so a failed capture leaves no
            // before-snapshot on disk. Applied starts true.
            var archive = new GH_IO.Serialization.GH_Archive(); if (!archive.AppendObject(document,"Definition")) throw new InvalidOperationException("Could not capture the Grasshopper definition."); _state=archive.Serialize_Binary(); RavenGhReviewCoordinator.WriteSnapshot(BeforePath,archive); Applied=true;
        }
        public string RunId { get; }
        public string ActionId { get; }
        public string RunDirectory { get; }
        public Guid DocumentId { get; }
        public string DocumentPath { get; }
        public long Order { get; }
        public string SnapshotFormat => "ghx-v1";
        public string BeforePath { get; }
        public string AfterPath { get; }
        public uint DocumentSerial { get; private set; }
        public bool Applied { get; private set; }
        public override bool ExpiresDisplay => true; public override bool ExpiresSolution => true;
        /// <summary>
        /// Writes only the after-snapshot file and leaves _state untouched, so undo still restores
        /// the pre-apply definition.
        /// </summary>
        internal void CaptureAfter(GH_Document document)
        { if (document.DocumentID != DocumentId) throw new InvalidOperationException("Grasshopper checkpoint document changed during apply."); var archive=new GH_IO.Serialization.GH_Archive(); if(!archive.AppendObject(document,"Definition")) throw new InvalidOperationException("Could not capture the applied Grasshopper definition."); RavenGhReviewCoordinator.WriteSnapshot(AfterPath,archive); }
        internal void Attach(GH_Document document,uint documentSerial) { _document=new WeakReference<GH_Document>(document); DocumentSerial=documentSerial; }
        internal bool TryGetDocument(out GH_Document document) { if (_document!=null && _document.TryGetTarget(out document)) return true; document=null; return false; }
        internal void SetApplied(bool applied) => Applied=applied;
        /// <summary>
        /// Disables the document during the restore so no solution runs, and puts the old Enabled
        /// flag back even when the restore throws. Like Rollback, it restores whatever _state
        /// currently holds, which after an odd number of undo/redo swaps is the applied definition.
        /// </summary>
        public void RollbackWithoutSolve(GH_Document document) { var old=document.Enabled; document.Enabled=false; try{ Restore(document,_state); RavenObjectStore.For(document).InvalidateCaches(); } finally{ document.Enabled=old; } }
        public void Rollback(GH_Document document) { Restore(document,_state); RavenObjectStore.For(document).InvalidateCaches(); document.NewSolution(false); }
        /// <summary>
        /// Failures are logged and rethrown before Applied changes or Notify runs, so listeners
        /// only hear about successful swaps.
        /// </summary>
        protected override void Internal_Undo(GH_Document document)
        { CybeBexDiagnostics.Report("gh_undo_walk", $"undo entered Raven record {RunId}/{ActionId}; {RavenGhReviewCoordinator.DescribeUndoStack(document)}", RavenLogLevel.Info); try{Swap(document);}catch(Exception ex){CybeBexDiagnostics.Report("gh_undo_walk_failed",$"Raven record {RunId}/{ActionId} failed to restore during undo: {ex.Message}",RavenLogLevel.Warn,ex);throw;} Applied=false; RavenGhReviewCoordinator.Notify(this); }
        protected override void Internal_Redo(GH_Document document)
        { CybeBexDiagnostics.Report("gh_undo_walk", $"redo entered Raven record {RunId}/{ActionId}; {RavenGhReviewCoordinator.DescribeUndoStack(document)}", RavenLogLevel.Info); try{Swap(document);}catch(Exception ex){CybeBexDiagnostics.Report("gh_undo_walk_failed",$"Raven record {RunId}/{ActionId} failed to restore during redo: {ex.Message}",RavenLogLevel.Warn,ex);throw;} Applied=true; RavenGhReviewCoordinator.Notify(this); }
        /// <summary>
        /// The live definition is captured before Restore overwrites it; this captured copy becomes
        /// the state that the opposite operation (undo or redo) restores.
        /// </summary>
        private void Swap(GH_Document document){ var replacement=Capture(document); Restore(document,_state); _state=replacement; RavenObjectStore.For(document).InvalidateCaches(); }
        private static byte[] Capture(GH_Document document){ var a=new GH_IO.Serialization.GH_Archive(); if(!a.AppendObject(document,"Definition")) throw new InvalidOperationException("Could not capture the Grasshopper definition."); return a.Serialize_Binary(); }
        /// <summary>
        /// Deserializes the bytes twice: once into a throwaway document to prove they extract, then
        /// again for the real restore, so a corrupt archive throws before the target is cleared.
        /// </summary>
        private static void Restore(GH_Document document,byte[] state)
        {
            var parsed=new GH_IO.Serialization.GH_Archive(); if(!parsed.Deserialize_Binary(state)) throw new InvalidOperationException("Could not deserialize the Grasshopper definition."); var scratch=new GH_Document(); if(!parsed.ExtractObject(scratch,"Definition")) throw new InvalidOperationException("Could not validate the Grasshopper definition.");
            // The current definition is kept so the catch below can rebuild the document if
            // clearing or extraction fails.
            byte[] previous=Capture(document); var source=new GH_IO.Serialization.GH_Archive(); if(!source.Deserialize_Binary(state)) throw new InvalidOperationException("Could not prepare the Grasshopper definition.");
            var old=document.Enabled; document.Enabled=false;
            // On failure, the catch clears the document again, re-extracts the previous definition
            // without checking the result, and rethrows the original exception.
            try
            {
                 // Clearing first stops the restored objects from merging with the existing ones.
                 Clear(document);
                 if(!source.ExtractObject(document,"Definition")) throw new InvalidOperationException("Could not restore the Grasshopper definition.");
             }
             catch{var repair=new GH_IO.Serialization.GH_Archive(); if(repair.Deserialize_Binary(previous)){Clear(document);repair.ExtractObject(document,"Definition");} throw;}
             finally{document.Enabled=old; Clear(scratch);}
         }
        /// <summary>
        /// The object list is copied because RemoveObject changes document.Objects while it is
        /// being enumerated.
        /// </summary>
        private static void Clear(GH_Document document){foreach(var obj in new List<IGH_DocumentObject>(document.Objects)) document.RemoveObject(obj,false);}
    }
    public static class RavenGhScriptFiles
    {
        /// <summary>
        /// Recognizes script components by namespace and type name via reflection, and rejects
        /// components whose source comes from an input parameter. For example, a ScriptComponent
        /// whose family spec is "*.*.csharp@*.*" gets ".cs", and one with no recognized spec
        /// returns false.
        /// </summary>
        internal static bool TryRead(IGH_DocumentObject component,out string source,out string extension)
        {
            source=extension="";
            var t=component.GetType();
            if(t.Namespace!="RhinoCodePluginGH.Components" || ((t.Name!="Python3Component" && t.Name!="CSharpComponent" && t.Name!="ScriptComponent"))) return false;
            object external=t.GetProperty("UsingScriptInputParam")?.GetValue(component); if(external is bool && (bool)external) return false;
            var method=t.GetMethod("TryGetSource",new[]{typeof(string).MakeByRefType()}); if(method==null) return false;
            // TryGetSource reports its source through the by-ref slot, which reflection writes
            // back into args[0].
            var args=new object[]{null}; object ok=method.Invoke(component,args); if(!(ok is bool && (bool)ok) || !(args[0] is string loaded)) return false;
            source=loaded;extension=t.Name=="Python3Component"?".py":t.Name=="CSharpComponent"?".cs":"";
            if(extension.Length==0)
            {
                var spec=t.GetInterfaces().FirstOrDefault(i=>i.FullName=="RhinoCodePlatform.GH.IScriptComponent")?.GetProperty("LanguageSpec")?.GetValue(component);
                string family=spec?.GetType().GetProperty("LanguageFamilySpec")?.GetValue(spec)?.ToString(), major=spec?.GetType().GetProperty("LanguageFamilyMajorSpec")?.GetValue(spec)?.ToString();
                extension=family=="*.*.csharp@*.*"?".cs":major=="*.*.python@3.*"?".py":"";
            }
            return extension.Length>0;
        }
        internal static void SetSource(IGH_DocumentObject component,string source)
        {
            // Re-runs TryRead so source can only be set on components this class would also
            // export.
            if(!TryRead(component,out _,out _)) throw new InvalidOperationException("ScriptFile requires a modern embedded Python 3 or C# component.");
            var method=component.GetType().GetMethod("SetSource",new[]{typeof(string)}) ?? throw new InvalidOperationException("This Rhino version does not support SetSource.");
            method.Invoke(component,new object[]{source});
        }
        /// <summary>
        /// Produces 64 lowercase hex characters; canvas ScriptHash values are compared against this
        /// exact form.
        /// </summary>
        public static string Hash(string source) { using var sha=SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-","").ToLowerInvariant(); }
        internal static string RelativePath(IGH_DocumentObject component,string extension)=>"scripts/node-"+component.InstanceGuid.ToString("D")+extension;
        /// <summary>
        /// Depth-first, with each node yielded before its Subgraph children; a canvas without a
        /// Nodes array yields nothing.
        /// </summary>
        public static IEnumerable<JObject> Nodes(JObject canvas) { foreach(var n in ((canvas["Nodes"] as JArray)??new JArray()).OfType<JObject>()) { yield return n; if(n["Subgraph"] is JObject s) foreach(var c in Nodes(s)) yield return c; } }
        private static IEnumerable<IGH_DocumentObject> Objects(GH_Document doc,int depth=0)
        {
            foreach(var obj in doc.Objects)
            {
                yield return obj;
                // Recursion stops once depth reaches 6, so objects come from at most seven nested
                // document levels; clusters whose Document call returns null contribute only
                // themselves.
                if(depth<6 && obj is GH_Cluster cluster){ var clusterDoc=cluster.Document(null); if(clusterDoc!=null) foreach(var child in Objects(clusterDoc,depth+1)) yield return child; }
            }
        }
        /// <summary>
        /// Accepts only a bare file name of the form "node-" + a D-format GUID + ".py" or ".cs".
        /// The StartsWith check guarantees Substring(5) is in range.
        /// </summary>
        private static bool IsManagedName(string name) { return name.StartsWith("node-",StringComparison.Ordinal) && name==Path.GetFileName(name) && (Path.GetExtension(name)==".py"||Path.GetExtension(name)==".cs") && Guid.TryParseExact(Path.GetFileNameWithoutExtension(name).Substring(5),"D",out _); }
        internal static string FilePath(string directory,string relative)
        {
            // Anything without the "scripts/" prefix becomes an empty name, which fails the
            // managed-name check below.
            string name=relative.StartsWith("scripts/",StringComparison.Ordinal)?relative.Substring(8):"";
            if(!IsManagedName(name)) throw new InvalidOperationException("Invalid managed script path: "+relative);
            string folder=Path.Combine(directory,"scripts"), path=Path.Combine(folder,name);
            // A reparse point on either the scripts folder or the target file is refused, so
            // writes and deletes cannot be redirected elsewhere.
            if((Directory.Exists(folder)&&(File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)||(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)) throw new InvalidOperationException("Managed script files must not be symbolic links: "+relative);
            return path;
        }
        private static JObject Baseline(string directory) { string path=Path.Combine(directory,"base-canvas.json"); return File.Exists(path)?JObject.Parse(File.ReadAllText(path)):null; }
        /// <summary>
        /// Every exported script must still match the live component source, or the whole refresh
        /// throws before any file is written. A disk file that matches neither the exported hash
        /// nor its baseline hash counts as a user edit. With reason "apply" the file is skipped,
        /// with "history-restore" it is overwritten, and with any other reason the refresh throws.
        /// </summary>
        public static void Refresh(GH_Document doc,string directory,string canvasJson,string reason)
        {
            // ToDictionary throws if two nodes name the same ScriptFile.
            var exported=Nodes(JObject.Parse(canvasJson)).Where(n=>n["ScriptFile"]!=null).ToDictionary(n=>(string)n["ScriptFile"],n=>(string)n["ScriptHash"]);
            JObject before=Baseline(directory); var baseline=before==null?new Dictionary<string,string>():Nodes(before).Where(n=>n["ScriptFile"]!=null).ToDictionary(n=>(string)n["ScriptFile"],n=>(string)n["ScriptHash"]??"");
            var current=new Dictionary<string,string>(); foreach(var obj in Objects(doc)){string src,ext; if(TryRead(obj,out src,out ext)) current[RelativePath(obj,ext)]=src;}
            var writes=new Dictionary<string,string>();
            foreach(var kv in exported)
            {
                string path=FilePath(directory,kv.Key); string expected;
                if(!current.TryGetValue(kv.Key,out expected)||Hash(expected)!=kv.Value) throw new InvalidOperationException("Script changed while exporting; retry export: "+kv.Key);
                string onDisk=File.Exists(path)?Hash(File.ReadAllText(path,Encoding.UTF8)):null;
                if(onDisk==kv.Value) continue; string known;
                // Example: with reason "export", a file whose hash matches neither the exported
                // value nor base-canvas.json throws here, leaving the file as it was.
                if(onDisk!=null && (!baseline.TryGetValue(kv.Key,out known)||onDisk!=known) && reason!="history-restore") { if(reason=="apply") continue; throw new InvalidOperationException(kv.Key+" has unapplied edits. Run ravengh apply before exporting/solving; the file was preserved."); }
                writes[path]=expected;
            }
            // Each file is written as UTF-8 without a BOM to a uniquely named temp file, which
            // then replaces or becomes the target.
            foreach(var kv in writes){Directory.CreateDirectory(Path.GetDirectoryName(kv.Key));string temp=kv.Key+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temp,kv.Value,new UTF8Encoding(false));if(File.Exists(kv.Key))File.Replace(temp,kv.Key,null);else File.Move(temp,kv.Key);}
            // Managed files that no longer appear in the export are deleted; files with other
            // names in the folder are left alone.
            string folder=Path.Combine(directory,"scripts"); if(Directory.Exists(folder)) foreach(var path in Directory.EnumerateFiles(folder).Where(p=>IsManagedName(Path.GetFileName(p)))){ var rel="scripts/"+Path.GetFileName(path); if(!exported.ContainsKey(rel)) File.Delete(FilePath(directory,rel)); }
        }
        /// <summary>
        /// True as soon as any exported script file is missing or its hash differs from the canvas
        /// ScriptHash.
        /// </summary>
        public static bool HasPendingEdits(string directory,JObject canvas)
        {
            foreach(var node in Nodes(canvas).Where(n=>n["ScriptFile"]!=null))
            {
                string path=FilePath(directory,(string)node["ScriptFile"]); if(!File.Exists(path) || Hash(File.ReadAllText(path,Encoding.UTF8))!=(string)node["ScriptHash"]) return true;
            }
            return false;
        }
    }
    internal static class RavenGhSolveState
    {
        /// <summary>
        /// A locked object counts as complete whatever its phase; other objects are complete only
        /// when their phase name is "Computed" or "Failed".
        /// </summary>
        internal static bool IsComplete(IGH_ActiveObject obj) { if(obj.Locked)return true; string p=obj.Phase.ToString(); return p=="Computed"||p=="Failed"; }
        /// <summary>
        /// Returns the first matching message in a fixed order (global switch, document enabled,
        /// solve in progress), or null when a solve may start.
        /// </summary>
        internal static string Blocker(GH_Document doc) { if(!GH_Document.EnableSolutions)return "Grasshopper's global solver is disabled. Enable it before solving."; if(!doc.Enabled)return "The Grasshopper document is disabled. Enable it before solving."; if(doc.SolutionDepth>0)return "Grasshopper is already solving this document. Wait for completion before solving."; return null; }
        internal static bool IsCurrent(GH_Document doc) { return Blocker(doc)==null && doc.Objects.OfType<IGH_ActiveObject>().All(IsComplete); }
        /// <summary>
        /// A solve is triggered only when nothing blocks it and one was requested, and an exception
        /// from NewSolution becomes the returned message. Unfinished objects are counted even when
        /// a blocker is returned.
        /// </summary>
        internal static string Solve(GH_Document doc, bool requested, out bool triggered, out int unfinished)
        {
            triggered=false; string blocker=Blocker(doc);
            if(blocker==null && requested){ triggered=true; try{doc.NewSolution(false);}catch(Exception ex){blocker=ex.Message;} }
            unfinished=doc.Objects.OfType<IGH_ActiveObject>().Count(obj=>!IsComplete(obj));
            if(blocker!=null) return blocker;
            // Checked again because the solve can itself leave the document disabled or mid-solve.
            blocker=Blocker(doc); if(blocker!=null) return blocker;
            // Null means nothing blocks a solve and every active object is complete.
            return unfinished>0 ? $"Grasshopper computation is incomplete ({unfinished} active objects unfinished). Runtime outputs are not current." : null;
        }
    }
    /// <summary>
    /// X and Y are the minimum corner and Right and Bottom the maximum; From normalizes input so
    /// this holds.
    /// </summary>
    internal readonly struct CanvasRect
    {
        internal readonly double X,Y,Right,Bottom;
        internal double Width=>Right-X; internal double Height=>Bottom-Y;
        internal CanvasRect(double x,double y,double right,double bottom){X=x;Y=y;Right=right;Bottom=bottom;}
        internal CanvasRect Expand(double pad)=>new CanvasRect(X-pad,Y-pad,Right+pad,Bottom+pad);
        /// <summary>
        /// A null rectangle is never contained; shared edges count as contained.
        /// </summary>
        internal bool Contains(CanvasRect? other){return other.HasValue&&X<=other.Value.X&&Y<=other.Value.Y&&Right>=other.Value.Right&&Bottom>=other.Value.Bottom;}
        internal bool Contains(double x,double y){return X<=x&&x<=Right&&Y<=y&&y<=Bottom;}
        /// <summary>
        /// Uses strict comparisons, so rectangles that only touch do not intersect: [0,0,10,10] and
        /// [10,0,20,10] fail on 10&lt;10.
        /// </summary>
        internal bool Intersects(CanvasRect b){return X<b.Right&&b.X<Right&&Y<b.Bottom&&b.Y<Bottom;}
        internal JArray Json()=>new JArray(X,Y,Right,Bottom);
        /// <summary>
        /// Null boxes are ignored; the result is null when no box has a value, otherwise the padded
        /// bounding box.
        /// </summary>
        internal static CanvasRect? Union(IEnumerable<CanvasRect?> boxes, double pad=0)
        {
            var values=boxes.Where(b=>b.HasValue).Select(b=>b.Value).ToList();
            return values.Count==0?(CanvasRect?)null:new CanvasRect(values.Min(b=>b.X),values.Min(b=>b.Y),values.Max(b=>b.Right),values.Max(b=>b.Bottom)).Expand(pad);
        }
        /// <summary>
        /// Returns null unless the token is a four-element array, and throws on NaN or infinity.
        /// Corners are reordered, so [10,5,2,8] becomes X=2, Y=5, Right=10, Bottom=8.
        /// </summary>
        internal static CanvasRect? From(JToken value)
        {
            var a=value as JArray; if(a==null||a.Count!=4) return null;
            var values=a.Select(v=>v.Value<double>()).ToArray();
            if(values.Any(v=>double.IsNaN(v)||double.IsInfinity(v))) throw new FormatException("Non-finite rectangle.");
            return new CanvasRect(Math.Min(values[0],values[2]),Math.Min(values[1],values[3]),Math.Max(values[0],values[2]),Math.Max(values[1],values[3]));
        }
    }
}
