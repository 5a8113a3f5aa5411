/*
 * Keeps the runtime state, generation counter, failure text, last unexpected exit time,
 * owner-closing flag and requested document serials behind one lock, and answers with small
 * decision records the coordinator acts on. A start runs BeginRequest (Starting, generation
 * incremented), then BeginRuntimeProcessStart, then MarkRunning or MarkFailed. HandleProcessExit,
 * MarkDocumentClosed, BeginShutdown and MarkStopped cover the end of a run. Methods taking a
 * generation act only when it equals the current one, which drops reports from superseded starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CybeBex
{
    /// <summary>
    /// The default value, with everything false and generation 0, means do nothing.
    /// </summary>
    internal readonly record struct RavenStartDecision(bool Start, bool Register, int Generation);
    internal readonly record struct RavenExitDecision(bool Handled, bool Restart, bool Failed);
    internal readonly record struct RavenCloseDecision(bool Requested, bool Stop);

    /// <summary>
    /// Owns Raven's mutable process/document lifecycle without depending on Rhino or Eto.
    /// </summary>
    internal sealed class RavenRuntimeLifecycle
    {
        private readonly object _gate = new object();
        private readonly HashSet<uint> _requestedDocuments = new HashSet<uint>();
        private RavenRuntimeState _state;
        private string? _failure;
        /// <summary>
        /// Incremented only when BeginRequest grants a start, so the first real start is generation
        /// 1.
        /// </summary>
        private int _generation;
        /// <summary>
        /// MinValue keeps the first unexpected exit from ever counting as a crash loop.
        /// </summary>
        private DateTime _lastUnexpectedExitUtc = DateTime.MinValue;
        /// <summary>
        /// Only ever set to true, by a shutdown with ownerClosing, and never reset.
        /// </summary>
        private bool _ownerClosing;

        internal RavenRuntimeState State { get { lock (_gate) return _state; } }
        internal string? Failure { get { lock (_gate) return _failure; } }

        internal uint[] GetRequestedDocumentSerials()
        {
            lock (_gate)
            {
                // Returns a sorted copy so callers can iterate outside the lock in a fixed order.
                return _requestedDocuments.OrderBy(x => x).ToArray();
            }
        }

        internal bool IsDocumentRequested(uint documentSerial)
        {
            lock (_gate)
            {
                return _requestedDocuments.Contains(documentSerial);
            }
        }

        internal RavenStartDecision BeginRequest(uint documentSerial, bool retryFailed)
        {
            lock (_gate)
            {
                // While closing, the document is not even recorded.
                if (_ownerClosing)
                {
                    return default;
                }

                // Recorded before the state checks, so a request made while Starting, Stopping or
                // Failed is remembered for the next start or registration.
                _requestedDocuments.Add(documentSerial);
                if (_state == RavenRuntimeState.Running)
                {
                    return new RavenStartDecision(false, true, _generation);
                }

                if (_state is RavenRuntimeState.Starting or RavenRuntimeState.Stopping)
                {
                    return default;
                }

                if (_state == RavenRuntimeState.Failed && !retryFailed)
                {
                    return default;
                }

                _state = RavenRuntimeState.Starting;
                _failure = null;
                // Reached from Stopped, or from Failed with retry. Example: generation 2 failed,
                // and a Request grants generation 3.
                return new RavenStartDecision(true, false, ++_generation);
            }
        }

        internal bool MarkFailed(int generation, string message)
        {
            lock (_gate)
            {
                if (_generation != generation || _state != RavenRuntimeState.Starting)
                {
                    return false;
                }
                _state = RavenRuntimeState.Failed;
                _failure = message;
                return true;
            }
        }

        internal bool BeginRuntimeProcessStart(int generation)
        {
            lock (_gate)
            {
                return !_ownerClosing && _generation == generation && _state == RavenRuntimeState.Starting;
            }
        }

        internal bool MarkRunning(int generation)
        {
            lock (_gate)
            {
                if (_generation != generation || _state != RavenRuntimeState.Starting)
                {
                    return false;
                }
                _state = RavenRuntimeState.Running;
                _failure = null;
                return true;
            }
        }

        internal RavenExitDecision HandleProcessExit(int generation, int? exitCode, DateTime exitedUtc)
        {
            lock (_gate)
            {
                if (_generation != generation || _state is RavenRuntimeState.Stopped or RavenRuntimeState.Stopping)
                {
                    return default;
                }

                // Example: exits at 100 s and 115 s differ by 15 s, under 30 s, so this is a crash
                // loop. The time is stored either way, so the next exit is compared with this one.
                bool crashLoop = exitedUtc - _lastUnexpectedExitUtc < TimeSpan.FromSeconds(30);
                _lastUnexpectedExitUtc = exitedUtc;
                _state = crashLoop ? RavenRuntimeState.Failed : RavenRuntimeState.Stopped;
                _failure = crashLoop ? "Raven exited twice within 30 seconds (last exit code " + (exitCode?.ToString() ?? "unknown") + ")." : null;
                // A restart needs no crash loop, no owner closing and at least one requested
                // document.
                return new RavenExitDecision(true, !crashLoop && !_ownerClosing && _requestedDocuments.Count > 0, crashLoop);
            }
        }

        internal RavenCloseDecision MarkDocumentClosed(uint documentSerial)
        {
            lock (_gate)
            {
                bool removed = _requestedDocuments.Remove(documentSerial);
                // Stop is true only when this removal emptied the set. An unknown serial yields
                // both false.
                return new RavenCloseDecision(removed, removed && _requestedDocuments.Count == 0);
            }
        }

        internal int BeginShutdown(bool ownerClosing, bool clearRequestedDocuments)
        {
            lock (_gate)
            {
                // |= keeps an earlier true value.
                _ownerClosing |= ownerClosing;
                _state = RavenRuntimeState.Stopping;
                _failure = null;
                if (clearRequestedDocuments)
                {
                    _requestedDocuments.Clear();
                }
                return _generation;
            }
        }

        internal void MarkStopped()
        {
            // Unconditional, whatever the generation or current state.
            lock (_gate) _state = RavenRuntimeState.Stopped;
        }
    }
}
