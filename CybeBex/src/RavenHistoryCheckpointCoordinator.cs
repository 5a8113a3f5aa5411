/*
 * Routes review checkpoint moves, accepts and clears to Rhino or Grasshopper by the system name
 * "rhino" or "grasshopper". Rhino work goes to built-in services, while Grasshopper work goes to
 * handlers that the Register methods store in static fields, with a later registration replacing
 * an earlier one. Any other system name, or a Grasshopper call made before its handler is
 * registered, returns false with an error message.
 */
using Rhino;

namespace CybeBex;

public static class RavenHistoryCheckpointCoordinator
{
  public delegate bool GrasshopperHistoryHandler(RhinoDoc document, string runId, bool applied, out string error);
  public delegate bool GrasshopperAcceptHandler(RhinoDoc document, string runId, out string error);
  public delegate void GrasshopperClearAllHandler(RhinoDoc document);
  private static GrasshopperHistoryHandler? _grasshopper;
  private static GrasshopperAcceptHandler? _grasshopperAccept;
  private static GrasshopperClearAllHandler? _grasshopperClearAll;

  public static void RegisterGrasshopperHandler(GrasshopperHistoryHandler handler)
  {
    _grasshopper = handler ?? throw new ArgumentNullException(nameof(handler));
  }

  public static void RegisterGrasshopperAcceptHandler(GrasshopperAcceptHandler handler)
  {
    _grasshopperAccept = handler ?? throw new ArgumentNullException(nameof(handler));
  }

  public static void RegisterGrasshopperClearAllHandler(GrasshopperClearAllHandler handler)
  {
    _grasshopperClearAll = handler ?? throw new ArgumentNullException(nameof(handler));
  }

  public static bool Move(RhinoDoc document, string runId, string system, bool applied, out string? error)
  {
    if (system == "rhino")
      return CybeBexReviewCoordinator.MoveCheckpoint(document, runId, applied, out error);
    if (system == "grasshopper" && _grasshopper != null)
      return _grasshopper(document, runId, applied, out error);
    error = system == "grasshopper" ? "Grasshopper history is not available." : "Unknown history system.";
    return false;
  }

  public static bool Accept(RhinoDoc document, string runId, string system, out string? error)
  {
    error = null;
    // Persisting comes first and clearing only after it succeeds; for Grasshopper, the clear step
    // calls the accept handler.
    if (!CybeBexReviewCoordinator.PersistAccepted(document, runId, system, out error)) return false;
    return Clear(document, runId, system, out error);
  }

  /// <summary>
  /// A null document is ignored; otherwise visual diffs for its runtime serial number are
  /// forgotten, and Grasshopper is cleared only if its handler is registered.
  /// </summary>
  public static void ClearAll(RhinoDoc? document)
  {
    if (document == null) return;
    RhinoVisualDiffService.ForgetDocument(document.RuntimeSerialNumber);
    _grasshopperClearAll?.Invoke(document);
  }

  public static bool Clear(RhinoDoc document, string runId, string system, out string? error)
  {
    error = null;
    // runId must pass the ASCII-safe component check before either system sees it.
    if (document == null || !RhinoHistoryNavigation.IsAsciiSafeComponent(runId))
    {
      error = "Invalid review checkpoint.";
      return false;
    }
    if (system == "rhino")
    {
      RhinoVisualDiffService.Clear(document, runId);
    }
    else if (system == "grasshopper" && _grasshopperAccept != null)
    {
      if (!_grasshopperAccept(document, runId, out error)) return false;
    }
    else
    {
      error = system == "grasshopper" ? "Grasshopper review is not available." : "Unknown review system.";
      return false;
    }
    return true;
  }
}
