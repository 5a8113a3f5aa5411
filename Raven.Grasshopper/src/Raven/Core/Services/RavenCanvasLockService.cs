/*
 * Manages lock zones kept through CybeBexZonesService. Owns matches a locked zone to an object by
 * stored group or node id, and SetLocks uses it to add at most one zone per object or remove them
 * all. LocksFor also finds locks reached through group membership or rectangle overlap, with
 * Members expanding nested groups. WorkspaceLocks and UnlockWorkspace select locks lying inside
 * one workspace.
 */
namespace Raven.Core.Services;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

internal static class RavenCanvasLockService {
   /// <summary>
   /// Depth-first walk; Add returning false skips repeats so cyclic nesting ends, and ids absent
   /// from the document are kept but not expanded.
   /// </summary>
   internal static HashSet<Guid> Members(GH_Document doc, GH_Group group) {
      var byGuid = doc.Objects.ToDictionary(o => o.InstanceGuid);
      var result = new HashSet<Guid>();
      var stack = new Stack<Guid>(group.ObjectIDs);
      while (stack.Count > 0) {
         var guid = stack.Pop();
         if (!result.Add(guid) || !byGuid.TryGetValue(guid, out var obj)) continue;
         if (obj is GH_Group nested)
            foreach (var id in nested.ObjectIDs) stack.Push(id);
      }
      return result;
   }

      internal static bool Owns(GH_Document doc, CybeBexZonesService.Zone zone, IGH_DocumentObject obj) {
         var store = RavenObjectStore.For(doc);
         // Groups match by group id, other objects by node id.
         if (zone.Mode != "locked") return false;
         if (obj is GH_Group) return zone.Group != null
            && zone.Group == store.GetGroupId(obj.InstanceGuid);
         return zone.Node.HasValue && zone.Node == store.GetId(obj.InstanceGuid);
      }

      internal static IEnumerable<CybeBexZonesService.Zone> LocksFor(GH_Document doc,
         IGH_DocumentObject obj) {
         foreach (var zone in CybeBexZonesService.Get(doc).Where(z => z.Mode == "locked")) {
            // Each zone yields at most once: direct ownership, then membership of its group, then
            // overlap with an unbound rectangle; a group zone failing membership is never tested
            // by rectangle.
            if (Owns(doc, zone, obj)) yield return zone;
            else if (zone.Group != null) {
               var id = RavenObjectStore.For(doc).GetGroupGuid(zone.Group);
               var group = doc.Objects.OfType<GH_Group>().FirstOrDefault(g => g.InstanceGuid == id);
               if (group != null && Members(doc, group).Contains(obj.InstanceGuid)) yield return zone;
            } else if (!zone.Bound && zone.Rect is RectangleF bounds && obj.Attributes != null
               && bounds.IntersectsWith(obj.Attributes.Bounds)) yield return zone;
         }
      }

      internal static bool SetLocks(GH_Document doc, IEnumerable<IGH_DocumentObject> targets,
         bool locked) {
         var zones = CybeBexZonesService.Get(doc).ToList();
         var store = RavenObjectStore.For(doc);
         // Targets outside the document are skipped, and repeated locking adds no duplicate zone.
         foreach (var obj in targets.Where(doc.Objects.Contains)) {
         if (!locked)
            zones.RemoveAll(z => Owns(doc, z, obj));
         else if (!zones.Any(z => Owns(doc, z, obj)))
            zones.Add(new CybeBexZonesService.Zone {
               Mode = "locked",
               Group = obj is GH_Group group ? store.GetOrAssignGroupId(group.InstanceGuid) : null,
               Node = obj is GH_Group ? null : store.GetOrAssignId(obj.InstanceGuid),
               Rect = obj.Attributes?.Bounds,
               Label = "Locked: " + (string.IsNullOrWhiteSpace(obj.NickName) ? obj.Name : obj.NickName)
            });
      }
      return CybeBexZonesService.Write(doc, zones);
   }

   internal static IReadOnlyList<CybeBexZonesService.Zone> WorkspaceLocks(GH_Document doc,
      string workspaceId) {
      var zones = CybeBexZonesService.Get(doc);
      // SingleOrDefault throws if two workspace zones share the id; a missing workspace or ground
      // yields no locks.
      var workspace = zones.SingleOrDefault(z => z.Id == workspaceId && z.Mode == "workspace");
      if (workspace == null || CybeBexZonesService.GroundOf(doc, workspace) is not RectangleF area) return Array.Empty<CybeBexZonesService.Zone>();
      return zones.Where(z => {
         // A lock counts only with positive width and height, wholly inside the workspace ground.
         return z.Mode == "locked" && CybeBexZonesService.GroundOf(doc, z) is RectangleF r && r.Width > 0 && r.Height > 0 && area.Contains(r);
      }).ToArray();
   }

   internal static bool UnlockWorkspace(GH_Document doc, string workspaceId) {
      var ids = new HashSet<string>(WorkspaceLocks(doc, workspaceId).Select(z => z.Id));
      // Returns false without writing when the workspace holds no locks.
      return ids.Count > 0 && CybeBexZonesService.Write(doc,
         CybeBexZonesService.Get(doc).Where(z => !ids.Contains(z.Id)).ToArray());
   }
}
