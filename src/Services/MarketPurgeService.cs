using MelriVel.Data;
using Microsoft.Extensions.Logging;

namespace MelriVel.Services
{
    /// <summary>One numbered step of a market purge; returns false when it did not finish.</summary>
    public sealed record MarketPurgeStep(int Index, string Name, Func<bool> Run);

    /// <summary>
    /// Runs the purge that follows a market change. The work row (MarketPurgeWork, main DB) is
    /// saved with the settings and records which steps finished, so an interrupted purge resumes
    /// at its first unfinished step.
    /// </summary>
    public sealed class MarketPurgeService(string connectionString, ILogger logger)
    {
        /// <summary>True when no purge is pending or every step of the pending one has finished.</summary>
        public bool Drain(List<MarketPurgeStep> steps)
        {
            MarketPurgeWork.Init(connectionString);
            var work = MarketPurgeWork.GetPending(connectionString);
            if (work == null) return true;
            foreach (var step in steps.OrderBy(s => s.Index).Where(s => (work.CompletedStepMask & (1L << s.Index)) == 0))
            {
                bool done;
                try { done = step.Run(); }
                catch (Exception ex)
                {
                    done = false;
                    work.LastError = $"{step.Name}: {ex.Message}";
                }
                work.UpdatedUtcTicks = DateTime.UtcNow.Ticks;
                if (!done)
                {
                    work.AttemptCount += 1;
                    if (work.LastError.Length == 0) work.LastError = $"{step.Name} did not finish";
                    MarketPurgeWork.Save(work, connectionString);
                    logger.LogWarning("Market purge step {Step} failed: {Error}", step.Name, work.LastError);
                    return false;
                }
                work.CompletedStepMask |= 1L << step.Index;
                MarketPurgeWork.Save(work, connectionString);
            }
            work.State = MarketPurgeWork.STATE_COMPLETED;
            return MarketPurgeWork.Save(work, connectionString);
        }

        /// <summary>Saves the settings and a new pending purge in one transaction.</summary>
        public void CommitSettingsAndWork(MelriVelSettings settings, string? previousMarket, string? targetMarket)
        {
            MarketPurgeWork.Init(connectionString);
            MelriVelage.RunInTransaction(connectionString, tx =>
            {
                settings.Id = 57;
                tx.Upsert(settings, MelriVelSettings.TableName);
                tx.Upsert(new MarketPurgeWork
                {
                    PreviousMarket = previousMarket ?? string.Empty,
                    TargetMarket = targetMarket ?? string.Empty,
                    CreatedUtcTicks = DateTime.UtcNow.Ticks,
                    UpdatedUtcTicks = DateTime.UtcNow.Ticks
                }, MarketPurgeWork.TableName);
            });
        }
    }
}
