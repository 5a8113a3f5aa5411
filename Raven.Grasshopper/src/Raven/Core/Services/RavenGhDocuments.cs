/*
 * Looks up Grasshopper documents held by the document server. OwnedBy matches top-level documents
 * by Rhino runtime serial, Find matches them by DocumentID, and IsRegistered checks plain
 * membership.
 */
using System.Drawing.Drawing2D;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace Raven.Core.Services;

internal static class RavenGhDocuments
{
    private static IEnumerable<GH_Document> All()
    {
        var server = Grasshopper.Instances.DocumentServer;
        // Resolved by reflection on every call, so each lookup sees the server's current document
        // list.
        var allDocumentsProperty = server.GetType().GetProperty("AllDocuments");
        if (allDocumentsProperty is not null) return (IEnumerable<GH_Document>)allDocumentsProperty.GetValue(server)!;
        // Without that property, the server itself is enumerated directly on every platform.
        return server;
    }

    internal static GH_Document?[] OwnedBy(uint ownerSerial) =>
        All().Where(document => document.Owner is null && document.RhinoDocument?.RuntimeSerialNumber == ownerSerial).ToArray();

    internal static bool IsRegistered(GH_Document document) => All().Contains(document);

    internal static GH_Document? Find(Guid documentId) =>
        All().FirstOrDefault(document => document.Owner is null && document.DocumentID == documentId);
}
