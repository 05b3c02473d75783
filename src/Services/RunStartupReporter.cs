using System.Diagnostics;

namespace MelriVel.Services;

/// <summary>
/// One source of truth for "which startup stage is the bot in right now".
/// This class owns the vocabulary of the stages; the caller owns their order.
/// Thread-safe: several callers may report here concurrently.
/// </summary>
public sealed class RunStartupReporter
{
	private readonly object sync = new();
	private string runId = string.Empty;
	private AnalyzerRunMode mode = AnalyzerRunMode.Simulation;
	private RunStartupPhase phase = RunStartupPhase.None;
	private int completed;
	private int total;
	private string unit = string.Empty;
	private string detail = string.Empty;
	private long phaseStartedTimestamp;
	/// <summary>
	/// Every write happens under sync; volatile lets the Current getter read the latest published
	/// snapshot without taking the lock.
	/// </summary>
	private volatile RunStartupProgress? current;

	public Action<RunStartupProgress>? PhaseChanged { get; set; }

	/// <summary>Null when no run loop has reported a startup stage. ElapsedMs is computed
	/// on read, and the record fields are written once at publish time.</summary>
	public RunStartupProgress? Current
	{
		get
		{
			var published = current;
			if (published is null)
			{
				return null;
			}

			// A zero timestamp is the cleared state, so the published record is returned as it is
			// instead of being measured from zero.
			var since = Interlocked.Read(ref phaseStartedTimestamp);
			return since == 0 ? published : published with { ElapsedMs = ElapsedMsSince(since) };
		}
	}

	private static long ElapsedMsSince(long timestamp)
	{
		var ticks = Stopwatch.GetTimestamp() - timestamp;
		// Negative or zero tick deltas give 0. For example, at 10,000,000 ticks per second,
		// 25,000,000 ticks is 2500 ms.
		return ticks <= 0 ? 0 : (long)(ticks * 1000.0 / Stopwatch.Frequency);
	}

	public void SetRun(string runId, AnalyzerRunMode mode)
	{
		lock (sync)
		{
			this.runId = runId ?? string.Empty;
			this.mode = mode;
			// Before the first BeginPhase this only stores the run identity, so Current stays
			// null.
			if (phase != RunStartupPhase.None)
			{
				current = Snapshot();
			}
		}
	}

	/// <summary>Advances to a new stage. The elapsed timer restarts and listeners are notified.</summary>
	public void BeginPhase(RunStartupPhase next, int total = 0, string unit = "", string detail = "")
	{
		RunStartupProgress snapshot;
		lock (sync)
		{
			phase = next;
			completed = 0;
			this.total = Math.Max(0, total);
			this.unit = unit ?? string.Empty;
			this.detail = detail ?? string.Empty;
			Interlocked.Exchange(ref phaseStartedTimestamp, Stopwatch.GetTimestamp());
			snapshot = Snapshot();
			current = snapshot;
		}
		// Listeners run after the lock is released, so a slow or re-entrant listener never holds
		// up other reporters.
		Notify(snapshot);
	}

	/// <summary>Reports the count that is actually being paced against Target. Deliberately
	/// clamps backwards moves: the count is "at least this many done", not "exactly this many".</summary>
	public void Advance(int completedUnits, string detail = "")
	{
		lock (sync)
		{
			if (phase == RunStartupPhase.None)
			{
				return;
			}
			if (completedUnits > completed)
			{
				completed = completedUnits;
			}
			if (!string.IsNullOrEmpty(detail))
			{
				this.detail = detail;
			}
			// Progress updates publish a new snapshot but do not notify listeners; only phase
			// changes do.
			current = Snapshot();
		}
	}

	public void SetDetail(string detail)
	{
		lock (sync)
		{
			if (phase == RunStartupPhase.None)
			{
				return;
			}
			this.detail = detail ?? string.Empty;
			current = Snapshot();
		}
	}

	/// <summary>Puts the reporter into the Trading phase, where the last progress stays
	/// visible but no longer counts as a starting bot. The elapsed timer restarts.</summary>
	public void CompleteStartup()
	{
		RunStartupProgress snapshot;
		lock (sync)
		{
			// A repeated completion is a no-op, so the Trading timer does not restart and
			// listeners are not told twice.
			if (phase == RunStartupPhase.None || phase == RunStartupPhase.Trading)
			{
				return;
			}
			phase = RunStartupPhase.Trading;
			detail = string.Empty;
			Interlocked.Exchange(ref phaseStartedTimestamp, Stopwatch.GetTimestamp());
			snapshot = Snapshot();
			current = snapshot;
		}
		Notify(snapshot);
	}

	public void Clear()
	{
		lock (sync)
		{
			// Clearing does not notify listeners; readers see it only through Current returning
			// null.
			phase = RunStartupPhase.None;
			completed = 0;
			total = 0;
			unit = string.Empty;
			detail = string.Empty;
			runId = string.Empty;
			Interlocked.Exchange(ref phaseStartedTimestamp, 0);
			current = null;
		}
	}

	private RunStartupProgress Snapshot()
		=> new(phase, runId, mode, completed, total, unit, detail,
			ElapsedMsSince(Interlocked.Read(ref phaseStartedTimestamp)));

	private void Notify(RunStartupProgress snapshot)
	{
		try
		{
			PhaseChanged?.Invoke(snapshot);
		}
		catch
		{
			// A reporter listener must never break the run loop.
		}
	}
}
