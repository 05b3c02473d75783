using MelriVel.Data;

namespace MelriVel.Services;

/// <summary>
/// A fully prepared session-start mutation. Callers supply the settings snapshot they
/// intend to persist after collecting network and generation results.
/// </summary>
internal sealed class SessionStartCommitPlan
{
    public List<TradeBot> ExistingBots { get; init; } = [];
    public List<long> OrphanCloneIds { get; init; } = [];
    public List<TradeBot> NewClones { get; init; } = [];
    public MelriVelSettings Settings { get; init; } = new MelriVelSettings();
    public string ExpectedSettingsMode { get; init; } = MelriVelSettings.TradingMode.Stopped.ToString();
}

/// <summary>
/// Commits the SQLite mutation set for a session start in one transaction.
/// </summary>
internal sealed class SessionStartCommitService(string connectionString)
{
    /// <summary>
    /// Called with a step name after each step inside the transaction. A throw here stops the
    /// remaining steps.
    /// </summary>
    internal static Action<string>? StepFailpoint;

    public void Commit(SessionStartCommitPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Even with a valid Id, a settings row that no longer exists is inserted later rather than
        // rejected.
        if (plan.Settings.Id < 1)
        {
            throw new InvalidOperationException("Session start settings row has no durable identity.");
        }
        // Ids are applied only after the transaction returns, so a failed commit leaves the
        // in-memory clones with their original Id.
        var committedCloneIds = new List<(TradeBot Clone, long Id)>();

        MelriVelage.RunInTransaction(connectionString, tx =>
        {
            var currentSettings = tx.GetById<MelriVelSettings>(plan.Settings.Id, MelriVelSettings.TableName);
            // The start is refused if the mode moved since planning. The comparison ignores case,
            // and a missing row skips this check.
            if (currentSettings is not null &&
                !string.Equals(
                    currentSettings.CurrentTradingMode,
                    plan.ExpectedSettingsMode,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Session mode changed from {plan.ExpectedSettingsMode} to {currentSettings.CurrentTradingMode} while the start was being planned.");
            }

            var plannedBotIds = plan.ExistingBots.Select(bot => bot.Id).ToHashSet();
            var currentBotIds = tx
                .Query<TradeBot>(TradeBot.TableName, "WHERE Id > 0")
                .Select(bot => bot.Id)
                .ToHashSet();
            // Only disappearance is fatal. Bots added since planning are ignored, but one planned
            // bot that is gone fails the whole start.
            if (!plannedBotIds.All(currentBotIds.Contains))
            {
                throw new InvalidOperationException(
                    "A bot changed or disappeared while the session start was being planned.");
            }
            StepFailpoint?.Invoke("validated");

            // Generated-orphan identity is restricted here. A missing clone is a normal race;
            // deleting any row without a parent reference would be corruption.
            foreach (var cloneId in plan.OrphanCloneIds.Distinct())
            {
                var deleted = tx.Delete(TradeBot.TableName, "WHERE Id = @Id AND ParentBotId > 0", new()
                {
                    ["Id"] = cloneId
                });
                if (deleted != 1)
                {
                    throw new InvalidOperationException(
                        $"Expected to delete orphan clone {cloneId}, deleted {deleted} rows.");
                }
                StepFailpoint?.Invoke($"deleted:{cloneId}");
            }

            foreach (var bot in plan.ExistingBots)
            {
                if (!tx.Upsert(bot, TradeBot.TableName))
                {
                    throw new InvalidOperationException($"Could not update bot {bot.Id}.");
                }
                StepFailpoint?.Invoke($"updated:{bot.Id}");
            }

            foreach (var clone in plan.NewClones)
            {
                var insertedId = tx.TryInsert(clone, TradeBot.TableName, out var failed);
                // Both the returned id and the failure flag are checked, because either alone can
                // signal a failed insert.
                if (insertedId < 1 || failed)
                {
                    throw new InvalidOperationException($"Could not insert rebalance clone '{clone.Name}'.");
                }
                committedCloneIds.Add((clone, insertedId));
                StepFailpoint?.Invoke($"inserted:{insertedId}");
            }

            if (currentSettings is null)
            {
                if (tx.TryInsert(plan.Settings, MelriVelSettings.TableName, out var failed, throwOnError: true) < 1 || failed)
                {
                    throw new InvalidOperationException("Could not insert session settings.");
                }
            }
            else
            {
                // Preserve the durable row identity while fully replacing user-owned fields.
                if (!tx.Upsert(plan.Settings, MelriVelSettings.TableName))
                {
                    throw new InvalidOperationException("Could not update session settings.");
                }
            }
            StepFailpoint?.Invoke("settings");
        });

        // In-memory references remain meaningful by request order, but callers that rely
        // on DataSet.Id receive the durable key only after the transaction succeeds.
        foreach (var (clone, id) in committedCloneIds)
        {
            // Each clone object gets the key of its own insert, in the same order as
            // plan.NewClones.
            clone.Id = id;
        }
    }
}
