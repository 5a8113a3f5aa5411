/*
 * Hands native operation requests to whichever executor was registered last and wraps outcomes in
 * RavenNativeResult. Register and Execute share one static delegate through a volatile write and
 * read, so a call on any thread sees the latest registration. Before any registration, Execute
 * returns a failure with status 503 instead of throwing.
 */
using System.Text.Json;

namespace CybeBex;

/// <summary>
/// Routes native operation requests to the executor registered by the Rhino command.
/// </summary>
public static class RavenNativeExecutionBridge
{
  private static Func<RavenNativeRequest, RavenNativeResult>? _executor;

  public static void Register(Func<RavenNativeRequest, RavenNativeResult> executor)
  {
    System.Threading.Volatile.Write(ref _executor, executor ?? throw new ArgumentNullException(nameof(executor)));
  }

  public static RavenNativeResult Execute(RavenNativeRequest request)
  {
    var executor = System.Threading.Volatile.Read(ref _executor);
    return executor != null ? executor(request) :
      RavenNativeResult.Failure("Raven's Rhino command executor is not loaded.", 503);
  }
}

public sealed class RavenNativeResult
{
  public bool Ok { get; init; }
  public int Status { get; init; }
  public string Stdout { get; init; } = "";
  public string Stderr { get; init; } = "";
  public object? Bridge { get; init; }
  public string? Error { get; init; }

  /// <summary>
  /// Stdout holds the payload as indented JSON plus a newline, while Bridge keeps the same object
  /// unserialized for callers that need it.
  /// </summary>
  public static RavenNativeResult FromPayload(object payload, bool ok = true,
    int status = 0, string? error = null) => new()
    {
      Ok = ok,
      Status = status,
      Stdout = JsonSerializer.Serialize(payload, RavenNativeOperations.PrettyJson) + Environment.NewLine,
      Bridge = payload,
      Error = error
    };

  public static RavenNativeResult FromText(string stdout, object? bridge = null) =>
    new() { Ok = true, Stdout = stdout, Bridge = bridge };

  /// <summary>
  /// With no payload, the body becomes {"ok": false, "error": error}; status defaults to 1.
  /// </summary>
  public static RavenNativeResult Failure(string error, int status = 1, object? payload = null) =>
    FromPayload(payload ?? new Dictionary<string, object?> { ["ok"] = false, ["error"] = error },
      false, status, error);
}
