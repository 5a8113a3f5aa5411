/*
 * Supplies the fixed metadata that Grasshopper reads to identify this plugin assembly: its display
 * name, a 24-size icon, description, a constant identifying GUID, author, contact and version
 * string.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace CybeBex
{
    public sealed class CybeBexInfo : GH_AssemblyInfo
    {
        public override string Name => "Raven";
        public override Bitmap Icon => CybeBexIcon.Bitmap(24);
        public override string Description => "Local Raven backend for Rhino/Grasshopper.";
        public override Guid Id => new Guid("6D16FE78-1371-489C-99F2-8B30F83A9E2F");
        public override string AuthorName => "Raven";
        public override string AuthorContact => "local";
        public override string Version => "0.1.0";
    }
}
