/*
 * Checks that funnel tracking records a session's stage and step once, returning true on the first
 * call and false on an identical repeat, and that it throws a data-integrity error when the
 * session id is blank.
 */
using MelriVel.Data;
using MelriVel.Services;

namespace MelriVel.Tests;

public class FunnelTrackingTests
{
    [Fact]
    public void TrackRecordsAStepOnceAndRefusesAMissingSession()
    {
        using var db = new TestDatabase();
        var conn = db.Connection("session");
        var at = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

        Assert.True(EngineeringFunnelTrackingService.Track(conn, "s1", "READINESS_VIEW", "CTA_CLICKED", true, at));
        Assert.False(EngineeringFunnelTrackingService.Track(conn, "s1", "READINESS_VIEW", "CTA_CLICKED", true, at));
        Assert.Single(EngineeringBiFunnelDailyRecord.GetBySessionId("s1", conn));
        // A whitespace-only session id counts as missing; this call leaves out the time argument,
        // so the method's default is used.
        Assert.Throws<DataIntegrityException>(() =>
            EngineeringFunnelTrackingService.Track(conn, " ", "READINESS_VIEW", "CTA_CLICKED", true));
    }
}
