// Stand-in for Rhino's RhinoCommon SDK: options for writing objects as text.
namespace Rhino.FileIO;

public partial class SerializationOptions
{
}
