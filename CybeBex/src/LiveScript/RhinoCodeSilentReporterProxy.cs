using System.Reflection;

namespace CybeBex.LiveScript;

/// <summary>
/// Silent stand-in for a RhinoCode reporter: every call does nothing and returns null.
/// </summary>
public class RhinoCodeSilentReporterProxy : DispatchProxy
{
    /// <summary>
    /// Every member of the proxied interface lands here, so calls are swallowed and any return
    /// value is null (default for reference types, which value-returning members would fail to
    /// unbox).
    /// </summary>
    protected override object Invoke(MethodInfo targetMethod, object[] args) => null;
}
