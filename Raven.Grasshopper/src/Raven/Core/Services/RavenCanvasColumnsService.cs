/*
 * Keeps a semantic-columns JSON definition as a compact string in the Grasshopper document's value
 * table under one key, and answers get, set and clear requests against it. Run resolves the
 * document, reads the current definition through Get, optionally checks a caller's revision,
 * builds the next definition and hands it to Publish. Publish writes only when the JSON really
 * changed and can record an undo event. The undo action keeps the before and after strings and
 * republishes them without recording a further event.
 */
using System;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using CybeBex;
using Rhino.UI;
using System.Text.Json;
using Raven.Core.Services;

namespace Raven.Core.Services {
internal static class RavenCanvasColumnsService {
  internal const string DocumentKey="Raven.Canvas.Columns";
  internal static JObject Get(GH_Document document)=>RavenSemanticColumns.Read(document.ValueTable.ConstainsEntry(DocumentKey)?document.ValueTable.GetValue(DocumentKey,""):null);
  /// <summary>
  /// RavenSemanticColumns.Read runs on the incoming value first, so anything it throws stops the
  /// call before the table changes. The DeepEquals check keeps an identical definition from marking
  /// the document modified or adding an empty undo step.
  /// </summary>
  internal static void Publish(GH_Document document,JObject value,bool undo=false){ RavenSemanticColumns.Read(value.ToString(Formatting.None)); var before=Get(document); if(JToken.DeepEquals(before,value))return; var txt=value.ToString(Formatting.None); document.ValueTable.SetValue(DocumentKey,txt); document.Modified(); if(undo)document.UndoUtil.RecordEvent("Raven semantic columns",new ColumnUndo(before.ToString(Formatting.None),txt)); }
  internal static RavenNativeResult Run(RhinoDoc owner,JsonElement args){var document=RavenGhNativeDocument.Resolve(owner,args,out var failure);if(document is null)return failure;try{var value=Get(document);var request=JObject.Parse(args.GetRawText());var action=request["action"]?.ToString()??"get";if(action!="get"){
 // The revision works as an optimistic check: a caller that got revision R earlier must still
 // match the hash of the stored definition. Otherwise the FormatException reaches the catch and
 // becomes a Failure result.
 if(request["expectedRevision"] is not null && request["expectedRevision"].ToString()!=RavenCanvasSettings.Hash(value))throw new FormatException("Semantic columns changed; read them again before editing.");
 var next=action=="clear"?RavenSemanticColumns.Empty():(JObject)value.DeepClone();
 // Set replaces the whole columns array and removes the automatic property from each object
 // RavenLayoutGraph.Objects returns for it.
 if(action=="set"){next["columns"]=request["columns"]?.DeepClone()??throw new FormatException("columns set requires a columns array.");foreach(var column in RavenLayoutGraph.Objects(next["columns"]))column.Remove("automatic");}
 else if(action!="clear")throw new FormatException("columns action must be get, set or clear.");
 // Reassigning value makes the response describe the definition just stored, not the one read at
 // the start.
 RavenSemanticColumns.Read(next.ToString());Publish(document,next,undo:true);value=next;}
 var result=new JObject{["ok"]=true,["definition"]=value,["revision"]=RavenCanvasSettings.Hash(value),["enabled"]=RavenSemanticColumns.Enabled(value),["autoAssign"]=RavenCanvasSettingsService.Get(document).Flag("layout.columns.autoAssign"),["documentGuid"]=document.DocumentID.ToString(),["movementPolicy"]="Participating outside groups may translate only; locks and unrelated content stay fixed."};
 // The payload is built with Newtonsoft and then parsed into System.Text.Json. Clone is required
 // because the JsonDocument is disposed at the end of this scope, and its RootElement would be
 // unusable after that.
 using var parsed=JsonDocument.Parse(result.ToString(Formatting.None));return RavenNativeResult.FromPayload(parsed.RootElement.Clone());
}catch(Exception x)when(x is FormatException||x is Newtonsoft.Json.JsonException){return RavenNativeResult.Failure(x.Message);}}
 private sealed class ColumnUndo:GH_UndoAction{private readonly string _before,_after;internal ColumnUndo(string before,string after){_before=before;_after=after;}
  /// <summary>
  /// Publish is called without the undo flag, so undoing or redoing does not push another undo
  /// event.
  /// </summary>
  protected override void Internal_Undo(GH_Document doc){Publish(doc,RavenSemanticColumns.Read(_before));Instances.ActiveCanvas?.Refresh();}
  protected override void Internal_Redo(GH_Document doc){Publish(doc,RavenSemanticColumns.Read(_after));Instances.ActiveCanvas?.Refresh();}}
}
}
