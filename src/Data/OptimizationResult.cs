/*
 * Stores one result row per parameter combination and fold of an optimization run. Each row holds
 * the parameters as JSON, decimal metrics, a score and a trade count. The validation-fold and
 * disqualified flags are longs. Init creates the table with a composite index, Save writes a row,
 * and GetAllForRun reads a run's rows in combination then fold order.
 */
using System.Collections.Generic;
using MelriVel.Services;

namespace MelriVel.Data
{
    public class OptimizationResult
    {
        protected const string TABLE_NAME = "OptimizationResult";

        public long Id { get; set; }
        public long RunId { get; set; }
        public long CombinationIndex { get; set; }
        public long FoldIndex { get; set; }
        /// <summary>
        /// Stored as long, like Disqualified, rather than bool.
        /// </summary>
        public long IsValidationFold { get; set; }
        public string ParametersJson { get; set; } = string.Empty;
        public decimal ReturnPct { get; set; }
        public decimal MaxDrawdown { get; set; }
        public decimal WinRate { get; set; }
        public decimal ProfitFactor { get; set; }
        public long TradeCount { get; set; }
        public decimal Score { get; set; }
        public long Disqualified { get; set; }

        public static void Init(string connectionName)
        {
            MelriVelage.EnityStoreCallBackResult(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<OptimizationResult> col) =>
                {
                    col.Init();
                    // The (RunId, CombinationIndex) index covers GetAllForRun's filter and the
                    // first key of its sort.
                    col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_OptimizationResult_RunId ON OptimizationResult( RunId, CombinationIndex )");
                    return new OptimizationResult { Id = 0 };
                });
        }

        public static bool Save(OptimizationResult result, string connectionName) =>
            MelriVelage.EnitySave(result, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy());

        /// <summary>
        /// Rows come back grouped by combination with folds in order, and the method returns an
        /// empty list instead of null when the run has none.
        /// </summary>
        public static List<OptimizationResult> GetAllForRun(long runId, string connectionName) =>
            MelriVelage.EnityStoreCallBackListResult(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<OptimizationResult> col) => col.Query("WHERE RunId = @RunId ORDER BY CombinationIndex, FoldIndex",
                    new Dictionary<string, object> { { "RunId", runId } }))
            ?? new List<OptimizationResult>();
    }
}
