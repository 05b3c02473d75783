/*
 * Declares the nested enums for analyzer round kinds and outcomes, public status and I/O states,
 * and private results of trading and monitor rounds.
 */
using System.Text.Json;
using ILGPU.Runtime;

namespace MelriVel
{
    public partial class Analyzer
    {
        internal enum AnalyzerRoundKind
        {
            Trading,
            MonitorExitOnly
        }

        internal enum AnalyzerRoundOutcome
        {
            Completed,
            Skipped,
            Failed
        }

        /// <summary>
        /// No explicit values are given, so members number from zero in declaration order:
        /// StartingUp is 0 and MarketClosed is 7. Reordering the members changes these integers.
        /// </summary>
        public enum StatusType { StartingUp, NoSettingsError, NoWatchedSymbolsError, NoBotsError, GettingSymbols, AnalyizingConditions, Idle, MarketClosed }
        public enum CommStatusType { NoIO, DiskReading, DiskWriting, NetReading, NetWriting }

        private enum TradingRoundResult { Skipped, Completed, LimitReached }
        private enum MonitorRoundResult { Completed, NoEligibleHoldings, MarketClosed, Cancelled, Skipped, Failed }
    }
}
