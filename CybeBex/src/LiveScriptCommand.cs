/*
 * Defines the Rhino commands for LiveScript: one opens the LiveScript panel for the document, and
 * three pass baking to LiveScriptBakeDialog for selected scripts, all scripts or selected outputs.
 * The bake commands turn the dialog's boolean answer into Success or Cancel. They catch any
 * exception, write its message to the command line and return Failure instead of letting it leave
 * the command.
 */
using System;
using System.Text.Json;
using CybeBex.LiveScript;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace CybeBex;

[System.Runtime.InteropServices.Guid("b11f4d55-1a24-4d2c-9089-f44b73555e1b")]
public sealed class LiveScriptCommand : Command
{
    public override string EnglishName => "LiveScript";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Nothing is checked before the panel opens, so this command reports Success whenever Open
        // returns.
        LiveScriptPanel.Open(doc);
        return Result.Success;
    }
}

[System.Runtime.InteropServices.Guid("63f9c886-8eb4-4d2d-8eaf-46fa77225b10")]
public sealed class RavenBakeLiveScriptsCommand : Command
{
    public override string EnglishName => "RavenBakeLiveScripts";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        try
        {
            // A false answer from the dialog becomes Cancel, not Failure; only an exception
            // produces Failure.
            return LiveScriptBakeDialog.ConfirmSelected(doc) ? Result.Success : Result.Cancel;
        }
        catch (Exception error)
        {
            RhinoApp.WriteLine(error.Message);
            return Result.Failure;
        }
    }
}

[System.Runtime.InteropServices.Guid("040e40df-1ba3-4ccf-bfc5-c8c2a2651af4")]
public sealed class RavenBakeAllLiveScriptsCommand : Command
{
    public override string EnglishName => "RavenBakeAllLiveScripts";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        try
        {
            return LiveScriptBakeDialog.ConfirmAll(doc) ? Result.Success : Result.Cancel;
        }
        catch (Exception error)
        {
            RhinoApp.WriteLine(error.Message);
            return Result.Failure;
        }
    }
}

[System.Runtime.InteropServices.Guid("a660867c-cc85-4a91-adb9-cdaf696b5bb8")]
public sealed class RavenBakeLiveScriptOutputsCommand : Command
{
    public override string EnglishName => "RavenBakeLiveScriptOutputs";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        try
        {
            return LiveScriptBakeDialog.ConfirmSelectedOutputs(doc) ? Result.Success : Result.Cancel;
        }
        catch (Exception error)
        {
            RhinoApp.WriteLine(error.Message);
            return Result.Failure;
        }
    }
}
