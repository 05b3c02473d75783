/*
 * Holds one lifecycle command's identity, state, progress, outcome and cancellation source. State
 * and Progress go through Volatile reads and writes, so a thread polling the record sees the
 * latest value another thread stored. The other settable properties have no such barrier.
 * IsTerminal and HasPassedCommitBoundary each read State once, so every check works from a single
 * snapshot.
 */
using System;
using System.Threading;

namespace MelriVel.Services
{
    public sealed class LifecycleCommandRecord
    {
        private SymbolRetrievalProgress progress;
        /// <summary>
        /// The enum is kept as an int because Volatile.Read and Volatile.Write have no overload for
        /// enum fields.
        /// </summary>
        private int state;
        public string CommandId { get; init; } = string.Empty;
        public string Kind { get; init; } = string.Empty;
        public string RequestedMode { get; set; } = string.Empty;
        public LifecycleCommandState State
        {
            get => (LifecycleCommandState)System.Threading.Volatile.Read(ref state);
            set => System.Threading.Volatile.Write(ref state, (int)value);
        }
        public SymbolRetrievalProgress Progress
        {
            get => System.Threading.Volatile.Read(ref progress);
            internal set => System.Threading.Volatile.Write(ref progress, value);
        }
        public string ResultCode { get; set; } = string.Empty;
        public string PublicMessage { get; set; } = string.Empty;
        public string ResultingSessionId { get; set; } = string.Empty;
        public bool IsTerminal
        {
            get
            {
                var current = State;
                return current is
                    LifecycleCommandState.CanceledBeforeCommit or
                    LifecycleCommandState.Committed or
                    LifecycleCommandState.Failed;
            }
        }
        public bool HasPassedCommitBoundary
        {
            get
            {
                var current = State;
                // Committing already counts as past the boundary even though IsTerminal is still
                // false for it.
                return current is LifecycleCommandState.Committing or LifecycleCommandState.Committed;
            }
        }
        public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        internal CancellationTokenSource Cancellation { get; } = new();
    }
}
