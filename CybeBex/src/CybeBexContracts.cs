/*
 * Declares shared enums for runtime state, log level and workspace link kind, plus the live-script
 * contracts. A host compiles source in a named language into a disposable script, or reports
 * diagnostics and an error. A script runs, synchronously or with cancellation, from named inputs
 * to the requested output names.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CybeBex
{
  public enum RavenRuntimeState { Stopped, Starting, Running, Stopping, Failed }
  public enum RavenLogLevel { Info, Warn, Error }
  internal enum RavenWorkspaceLinkKind { WindowsShortcut, SymbolicDirectory }
}

namespace CybeBex.LiveScript
{
  public interface ILiveScriptHost
  {
    bool TryCompile(string language, string source, out ILiveScript script,
      out IReadOnlyList<LiveScriptDiagnostic> diagnostics, out string error);
  }

  public interface ILiveScript : IDisposable
  {
    LiveScriptResult Run(IReadOnlyDictionary<string, object> inputs,
      IReadOnlyList<string> outputNames);
    Task<LiveScriptResult> RunAsync(IReadOnlyDictionary<string, object> inputs,
      IReadOnlyList<string> outputNames,
      CancellationToken cancellationToken = default);
  }

  public enum LiveScriptNodeState { Disabled, Deferred, Dirty, Running, Succeeded, Cached, Failed, Blocked }
  public enum LiveScriptBakeMode { Outputs, ConnectedGraphs, Document }
}
