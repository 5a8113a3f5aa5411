using System.Text.Json.Serialization;
using Raven.Core.Archive;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;

namespace Raven.Core.Services
{
    /// <summary>
    /// Headless builder: JSON → Grasshopper components on the canvas.
    /// </summary>
    public partial class IgniteCanvasService
    {
        /// <summary>
        /// Which archive mode applies to a definition: the whole node, or only a single parameter.
        /// </summary>
        private enum ArchiveMode
        {
            /// <summary>
            /// The archive holds an entire component or parameter node.
            /// </summary>
            Node,
            /// <summary>
            /// The archive holds just one parameter.
            /// </summary>
            Param,
            /// <summary>
            /// The archive is the whole object of a standalone parameter on the canvas.
            /// </summary>
            FullDocument,
            /// <summary>
            /// Only the State of one port of a component is applied.
            /// </summary>
            StateOnly
        }
    }
}
