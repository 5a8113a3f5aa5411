/*
 * Routes a named Grasshopper operation and its JSON arguments to the service that handles it,
 * passing the optional Rhino document through unchanged. An unknown operation name returns null
 * instead of calling any service.
 */
using System.Text.Json;
using CybeBex;
using Rhino;

namespace Raven.Core.Services;

public static class RavenNativeGrasshopperOperations
{
    /// <summary>
    /// Neither owner nor args is checked here; both go straight to the selected service.
    /// </summary>
    public static RavenNativeResult? Dispatch(RhinoDoc? owner, string operation, JsonElement args)
    {
        // Matching is exact and case-sensitive, so "Grasshopper.Solve" or "grasshopper.solve "
        // falls through to the default arm and returns null.
        return operation switch
        {
            "grasshopper.solve" => RavenGhNativeDocument.Solve(owner, args),
            "grasshopper.export" => RavenGhNativeDocument.Export(owner, args),
            "grasshopper.tree" => RavenGhTreeService.Run(owner, args),
            "grasshopper.index" => RavenGhIndexService.Run(owner, args),
            "grasshopper.focus" => RavenGhFocusService.Run(owner, args),
            "grasshopper.settings" => RavenCanvasSettingsService.Run(owner, args),
            "grasshopper.columns" => RavenCanvasColumnsService.Run(owner, args),
            "grasshopper.clean" => RavenNativeCleanupService.Run(owner, args),
            "grasshopper.workspace-preview" => RavenWorkspacePreview.Run(owner, args),
            "grasshopper.change-preview" => RavenCanvasChangePreview.Run(owner, args),
            _ => null
        };
    }
}
