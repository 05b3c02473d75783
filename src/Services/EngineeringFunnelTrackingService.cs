/*
 * Validates and records one engineering funnel event per call. Track rejects a blank connection
 * string, session id, stage or step with DataIntegrityException before any write. It defaults the
 * timestamp to the current UTC time and passes a record built by
 * EngineeringBiFunnelDailyRecord.Create to InsertIfMissing, returning that call's result. The
 * constants below supply the KPI, stage and step names callers use.
 */
namespace MelriVel.Services
{
    /// <summary>
    /// Append-only engineering funnel event writer.
    /// </summary>
    public static class EngineeringFunnelTrackingService
    {
        public const string KPI_SIMULATION_COMPLETE_TO_READINESS_VIEW_RATE = "simulation_complete_to_readiness_view_rate";
        public const string KPI_BLUEPRINT_VALIDATION_SUCCESS_RATE = "BlueprintValidationSuccessRate";

        public const string STAGE_SIMULATION_COMPLETE = "SIMULATION_COMPLETE";
        public const string STAGE_READINESS_VIEW = "READINESS_VIEW";
        public const string STAGE_BLUEPRINT_VALIDATION = "BLUEPRINT_VALIDATION";
        public const string STAGE_DEPLOYMENT = "DEPLOYMENT";

        public const string STEP_READINESS_VIEW_REQUESTED = "READINESS_VIEW_REQUESTED";
        public const string STEP_GATE_STATUS_DISPLAY = "GATE_STATUS_DISPLAY";
        public const string STEP_CTA_CLICKED = "CTA_CLICKED";
        public const string STEP_BLUEPRINT_DRAFT_SAVED = "BLUEPRINT_DRAFT_SAVED";
        public const string STEP_BLUEPRINT_HISTORY_VALIDATION = "BLUEPRINT_HISTORY_VALIDATION";
        public const string STEP_BLUEPRINT_DEPLOY_SUCCESS = "BLUEPRINT_DEPLOY_SUCCESS";

        /// <summary>
        /// Null, empty and whitespace-only arguments are all rejected the same way. An omitted
        /// timestampUtc is read at call time, so two calls without one carry different times.
        /// </summary>
        public static bool Track(string connectionString, string sessionId, string funnelStage, string funnelStep, bool successFlag, System.DateTime? timestampUtc = null)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new Data.DataIntegrityException("Engineering funnel tracking requires a connection string.");
            if (string.IsNullOrWhiteSpace(sessionId))
                throw new Data.DataIntegrityException("Engineering funnel tracking requires sessionId.");
            if (string.IsNullOrWhiteSpace(funnelStage))
                throw new Data.DataIntegrityException("Engineering funnel tracking requires funnelStage.");
            if (string.IsNullOrWhiteSpace(funnelStep))
                throw new Data.DataIntegrityException("Engineering funnel tracking requires funnelStep.");

            var timestamp = timestampUtc ?? System.DateTime.UtcNow;
            return Data.EngineeringBiFunnelDailyRecord.InsertIfMissing(
                Data.EngineeringBiFunnelDailyRecord.Create(
                    sessionId, funnelStage, funnelStep, successFlag, timestamp),
                connectionString);
        }
    }
}
