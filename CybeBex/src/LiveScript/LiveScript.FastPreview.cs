/*
 * Draws a lightweight preview of script instance geometry for one Rhino document through a display
 * conduit. Update works out which instances are active from the enabled node ids, the runtime
 * cache and the visibility predicate. It then fills per-instance geometry, execution key and
 * bounds maps, which Put and Remove keep in step. Geometry comes from the runtime when it has a
 * cached execution key. Otherwise it is duplicated from preview objects found in the document, but
 * only on the first Update after construction or a release. Culling hides those document objects
 * while the conduit holds geometry for their key, and Dispose disables the conduit and disposes
 * all held geometry.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace CybeBex.LiveScript;

internal sealed class LiveScriptFastPreviewConduit : DisplayConduit, IDisposable
{
    private static readonly Color PreviewColor = Color.FromArgb(74, 144, 226);
    /// <summary>
    /// Translucent material with transparency 0.15, used only for shaded mesh fills.
    /// </summary>
    private static readonly DisplayMaterial PreviewMaterial = new DisplayMaterial(PreviewColor, 0.15);

    /// <summary>
    /// Update and every display callback ignore any document whose runtime serial differs from this
    /// one.
    /// </summary>
    private readonly uint _documentSerial;
    private readonly LiveScriptRuntime _runtime;
    private readonly Func<long> _currentEpoch;
    private readonly Func<IEnumerable<Guid>> _nodeIds;
    private readonly Func<LiveScriptInstanceKey, bool> _isVisible;
    private readonly Func<Guid, string?> _geometryOutput;
    /// <summary>
    /// The three maps share keys: Put writes all three and Remove clears all three.
    /// </summary>
    private readonly Dictionary<LiveScriptInstanceKey, IReadOnlyList<GeometryBase>> _geometry = new();
    private readonly Dictionary<LiveScriptInstanceKey, string> _executionKeys = new();
    private readonly Dictionary<LiveScriptInstanceKey, BoundingBox> _bounds = new();
    private bool _disposed;
    /// <summary>
    /// While true, the next Update scans the document for preview objects; it is cleared after one
    /// scan, so later updates see an empty native map.
    /// </summary>
    private bool _seedNative = true;

    internal LiveScriptFastPreviewConduit(
        uint documentSerial,
        LiveScriptRuntime runtime,
        Func<long> currentEpoch,
        Func<IEnumerable<Guid>> nodeIds,
        Func<LiveScriptInstanceKey, bool> isVisible,
        Func<Guid, string?> geometryOutput)
    {
        _documentSerial = documentSerial;
        _runtime = runtime;
        _currentEpoch = currentEpoch;
        _nodeIds = nodeIds;
        _isVisible = isVisible;
        _geometryOutput = geometryOutput;
    }

    internal bool Update(RhinoDoc document)
    {
        // Returns false, meaning nothing changed, for a disposed conduit or a different document.
        if (_disposed || document.RuntimeSerialNumber != _documentSerial)
        {
            return false;
        }

        var enabled = _nodeIds().ToHashSet();
        var instanceCandidates = enabled
            .SelectMany(nodeId => _runtime.CachedObjects(nodeId)
                .Select(objectId => new LiveScriptInstanceKey(nodeId, objectId)))
            .Where(_isVisible)
            .ToHashSet();
        // Preview objects are grouped by their owning instance key; objects without a readable
        // key, whose node is disabled or whose instance is hidden are dropped.
        var native = _seedNative
            ? LiveScriptStore.Objects(document)
                .Where(LiveScriptPreviewObjects.IsPreview)
                .Select(@object =>
                {
                    var hasOwner = LiveScriptPreviewObjects.TryGetKey(@object, out var owner);
                    return new { Object = @object, HasOwner = hasOwner, Owner = owner };
                })
                .Where(entry => entry.HasOwner && enabled.Contains(entry.Owner.NodeId) && _isVisible(entry.Owner))
                .GroupBy(entry => entry.Owner)
                .ToDictionary(group => group.Key, group => group.Select(entry => entry.Object).ToArray())
            : new Dictionary<LiveScriptInstanceKey, RhinoObject[]>();
        _seedNative = false;
        // Keys already held stay active while their node is enabled and visible, so native copies
        // survive after the seeding scan ends.
        var runtimeCandidates = _geometry.Keys
            .Where(key => enabled.Contains(key.NodeId) && _isVisible(key));
        var active = instanceCandidates
            .Concat(runtimeCandidates)
            .Concat(native.Keys)
            .ToHashSet();
        var changed = false;
        // ToArray copies the keys because Remove edits the dictionary during the loop.
        foreach (var key in _geometry.Keys.Where(key => !active.Contains(key)).ToArray())
        {
            Remove(key);
            changed = true;
        }

        // Keys are processed in node then object order, so runtime calls happen in a stable order.
        foreach (var key in active.OrderBy(key => key.NodeId).ThenBy(key => key.ObjectId))
        {
            var executionKey = _runtime.CachedExecutionKey(key.NodeId, key.ObjectId);
            if (executionKey is not null)
            {
                var geometryOutput = _geometryOutput(key.NodeId);
                // Combines the execution key with the chosen output name, or "*" for none, so a
                // change to either forces a rebuild; execution key "a1" with output "Mesh" gives
                // "runtime:a1:Mesh".
                var outputKey = "runtime:" + executionKey + ":" + (geometryOutput ?? "*");
                if (!_executionKeys.TryGetValue(key, out var currentKey) || currentKey != outputKey)
                {
                    var geometry = _runtime.InstanceGeometryPreview(key.NodeId, key.ObjectId, _currentEpoch(), out _, geometryOutput);

                    Put(key, outputKey, geometry);
                    changed = true;
                }
            }
            else if (!_geometry.ContainsKey(key)
                && native.TryGetValue(key, out var objects))
            {
                // The conduit owns these duplicates and disposes them on removal, leaving the
                // document objects untouched.
                Put(key, "native", objects.Select(@object => @object.Geometry.Duplicate()).ToArray());
                changed = true;
            }
        }

        return changed;
    }

    internal void ReleaseNativeCopies()
    {
        // Drops only entries built from native copies and re-enables seeding so the next Update
        // rescans the document; runtime entries remain.
        foreach (var key in _executionKeys.Where(entry => entry.Value == "native").Select(entry => entry.Key).ToArray())
        {
            Remove(key);
        }

        _seedNative = true;
    }

    internal void ReleaseGeometry()
    {
        foreach (var key in _geometry.Keys.ToArray())
        {
            Remove(key);
        }
        _seedNative = true;
    }

    protected override void ObjectCulling(CullObjectEventArgs e)
    {
        if (e.RhinoObject.Document?.RuntimeSerialNumber != _documentSerial)
        {
            return;
        }

        // A document preview object is hidden only while geometry is held for its key, so the held
        // copy replaces it on screen instead of overlapping it.
        if (LiveScriptPreviewObjects.TryGetKey(e.RhinoObject, out var key) && _geometry.ContainsKey(key))
        {
            e.CullObject = true;
        }
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        if (e.RhinoDoc?.RuntimeSerialNumber != _documentSerial)
        {
            return;
        }

        foreach (var bounds in _bounds.Values)
        {
            // Each held instance adds its bounds so the view's bounding box covers the preview.
            e.IncludeBoundingBox(bounds);
        }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (e.RhinoDoc?.RuntimeSerialNumber != _documentSerial)
        {
            return;
        }

        foreach (var geometry in _geometry.Values.SelectMany(group => group))
        {
            Draw(e, geometry);
        }
    }

    private static void Draw(DrawEventArgs e, GeometryBase geometry)
    {
        // Geometry of any type not matched below is not drawn.
        switch (geometry)
        {
            case Rhino.Geometry.Point point:
                e.Display.DrawPoint(point.Location, PreviewColor);
                break;
            case PointCloud points:
                e.Display.DrawPointCloud(points, 2, PreviewColor);
                break;
            case Curve curve:
                e.Display.DrawCurve(curve, PreviewColor, thickness: 1);
                break;
            case Brep brep:
                e.Display.DrawBrepWires(brep, PreviewColor, 1);
                break;
            // Extrusion derives from Surface, so this case must stay ahead of the Surface case.
            case Extrusion extrusion:
                e.Display.DrawExtrusionWires(extrusion, PreviewColor, 1);
                break;
            case Surface surface:
                e.Display.DrawSurface(surface, PreviewColor, 1);
                break;
            case Mesh mesh:
                // Shaded modes get a translucent fill; wires are added in unshaded modes or when
                // the mode shows mesh wires.
                if (e.Display.DisplayPipelineAttributes.ShadingEnabled)
                {
                    e.Display.DrawMeshShaded(mesh, PreviewMaterial);
                }

                if (!e.Display.DisplayPipelineAttributes.ShadingEnabled
                    || e.Display.DisplayPipelineAttributes.MeshSpecificAttributes.ShowMeshWires)
                {
                    e.Display.DrawMeshWires(mesh, PreviewColor);
                }

                break;
            case SubD subD:
                e.Display.DrawSubDWires(subD, PreviewColor, 1f);
                break;
        }
    }

    private void Put(LiveScriptInstanceKey key, string executionKey, IReadOnlyList<GeometryBase> geometry)
    {
        // Disposes any geometry already held for the key before replacing it.
        Remove(key);
        _geometry[key] = geometry;
        _executionKeys[key] = executionKey;
        // Starts empty and unions each item's fast, possibly loose box; an empty list leaves an
        // empty box.
        var bounds = BoundingBox.Empty;
        foreach (var item in geometry)
        {
            bounds.Union(item.GetBoundingBox(accurate: false));
        }

        _bounds[key] = bounds;
    }

    private void Remove(LiveScriptInstanceKey key)
    {
        // Disposes each geometry item when the key was held; the other two maps are cleared either
        // way.
        if (FrameworkCompatibility.remove_value(_geometry, key, out var geometry))
        {
            foreach (var item in geometry)
            {
                item.Dispose();
            }
        }

        _executionKeys.Remove(key);
        _bounds.Remove(key);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so a repeat call returns at once and Update refuses further work.
        _disposed = true;
        Enabled = false;
        ReleaseGeometry();
    }
}
