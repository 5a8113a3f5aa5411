/*
 * Sends Live Script log entries to CybeBexDiagnostics. Every entry gets its fields turned into
 * invariant-culture strings, tagged with component "live_script" and, when given, the document
 * serial. Debug writes a single text line, while Info, Error and Report send a structured report
 * at a level. Completed condenses a run's evidence, limited to the required nodes, into one entry
 * whose level depends on the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CybeBex.LiveScript
{
    internal sealed class LiveScriptLog
    {
        /// <summary>
        /// Optional. When it is null, no document_serial field is added.
        /// </summary>
        private readonly uint? _documentSerial;

        internal LiveScriptLog(uint? documentSerial = null)
        {
            _documentSerial = documentSerial;
        }

        /// <summary>
        /// Writes "component: key=value key=value", with the pairs coming from Fields, so the tag
        /// and serial appear here too.
        /// </summary>
        internal void Debug(string component, params (string key, object value)[] fields)
        {
            var parts = Fields(fields);
            CybeBexDiagnostics.WriteLine(
                component + ": " +
                string.Join(" ", parts.Select(static pair => pair.Key + "=" + pair.Value)));
        }

        internal void Info(string component, params (string key, object value)[] fields)
        {
            Report(component, RavenLogLevel.Info, null, fields);
        }

        /// <summary>
        /// Cancellation is logged at Info rather than Error, so cancelled runs are not reported as
        /// failures.
        /// </summary>
        internal void Error(string component, Exception exception, params (string key, object value)[] fields)
        {
            Report(
                component,
                exception is OperationCanceledException ? RavenLogLevel.Info : RavenLogLevel.Error,
                exception,
                fields);
        }

        internal void Report(
            string component,
            RavenLogLevel level,
            Exception exception,
            params (string key, object value)[] fields)
        {
            // The report message is the exception's message, or an empty string when there is no
            // exception.
            CybeBexDiagnostics.Report(component, exception?.Message ?? "", level, exception, Fields(fields));
        }

        /// <summary>
        /// Tag entries go in first, and caller keys are written over them. Fields whose value is
        /// null are dropped, so optional fields such as failed_node_id vanish when absent.
        /// </summary>
        private Dictionary<string, string> Fields((string key, object value)[] fields)
        {
            var result = new Dictionary<string, string>
            {
                ["component"] = "live_script"
            };

            if (_documentSerial.HasValue)
                result["document_serial"] = _documentSerial.Value.ToString(CultureInfo.InvariantCulture);

            foreach ((string key, object value) in fields)
            {
                if (value != null)
                    result[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }
            return result;
        }

        internal void Completed(string runId, LiveScriptRunEvidence evidence, IReadOnlyCollection<Guid> requiredNodeIds)
        {
            // Evidence for nodes outside requiredNodeIds is ignored. Graph diagnostics not tied to
            // any node are always kept.
            LiveScriptNodeEvidence[] nodes = evidence.Nodes.Where(node => requiredNodeIds.Contains(node.NodeId)).ToArray();
            LiveScriptDiagnostic[] graphDiagnostics = evidence.GraphDiagnostics
                .Where(diagnostic => !diagnostic.NodeId.HasValue || requiredNodeIds.Contains(diagnostic.NodeId.Value))
                .ToArray();
            // Blocked nodes count as failed alongside Failed ones.
            LiveScriptNodeEvidence[] failed = nodes.Where(node =>
                node.State is LiveScriptNodeState.Failed or LiveScriptNodeState.Blocked).ToArray();
            var fields = new (string key, object value)[]
            {
                ("run_id", runId),
                ("document_epoch", evidence.DocumentEpoch),
                ("duration_ms", (evidence.CompletedAtUtc - evidence.StartedAtUtc).TotalMilliseconds),
                ("node_count", nodes.Length),
                ("executed_count", nodes.Count(node => node.State == LiveScriptNodeState.Succeeded)),
                ("cached_count", nodes.Count(node => node.State == LiveScriptNodeState.Cached)),
                ("failed_count", failed.Length),
                ("graph_diagnostic_count", graphDiagnostics.Length),
                ("superseded", evidence.Superseded),
                ("failed_node_id", failed.FirstOrDefault()?.NodeId),
                ("error", failed.FirstOrDefault()?.Error),
                ("diagnostic", failed.SelectMany(node => node.Diagnostics).FirstOrDefault()?.Message ??
                    graphDiagnostics.FirstOrDefault()?.Message)
            };
            // Level order: a superseded run is debug even if it has failures; any failure or
            // diagnostic is an error; any node that actually ran is info; otherwise, for example
            // when all nodes were cached, it is debug.
            if (evidence.Superseded)
                Debug("live_script_run_superseded", fields);
            else if (failed.Length > 0 || graphDiagnostics.Length > 0)
                Report("live_script_run_failed", RavenLogLevel.Error, null, fields);
            else if (nodes.Any(node => node.State == LiveScriptNodeState.Succeeded))
                Info("live_script_run_completed", fields);
            else
                Debug("live_script_run_completed", fields);
        }
    }
}
