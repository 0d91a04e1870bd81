/*
 * Runs named jobs on one-shot System.Timers.Timer instances that re-arm after each run with a new
 * jittered interval. Changes to the job table and every re-arm happen under syncRoot, while
 * actions themselves run outside that lock. The paused and disposed flags are checked before
 * re-arming, which is how pausing and disposing end a job's cycle. Exceptions from guards and
 * actions are swallowed, so a failing job keeps running on schedule.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Manages named timers with randomized intervals.
/// Each interval lies between jitterFactor * period and period, with a floor of 100 ms.
/// </summary>
public sealed class JitteredScheduler : IDisposable
{
	private bool disposed;
	private readonly object syncRoot = new object();
	private readonly Dictionary<string, JitteredScheduler.ScheduledJob> jobs = new Dictionary<string, JitteredScheduler.ScheduledJob>();

	public JitteredScheduler()
	{
	}

	// Randomized interval calculation:
	// [jitterFactor .. 1.0) * period, with floor at 100ms
	private double NextInterval(JitteredScheduler.ScheduledJob entry)
	{
		// Example: a period of 10 000 ms with jitterFactor 0.5 gives lowerBound 5000 and span
		// 5000, so a draw of 0.3 yields 6500 ms. The floor matters only when the period times the
		// factor is near or below 100 ms.
		double baseMs = entry.period.TotalMilliseconds;
		double lowerBound = baseMs * entry.jitterFactor;
		double rand01 = NextRandom();
		double span = baseMs - lowerBound;
		double result = lowerBound + rand01 * span;
		if (result < 100.0)
			result = 100.0;
		return result;
	}

	private static readonly System.Random random = new System.Random();

	// Thread-safe random double in [0.0, 1.0)
	private static double NextRandom()
	{
		// One shared Random is used from timer threads, so every draw takes randomLock.
		lock (randomLock)
			return random.NextDouble();
	}

	private static readonly object randomLock = new object();

	/// <summary>
	/// Registers a named timer with an optional guard condition, a randomized interval and an autostart option.
	/// </summary>
	public void ScheduleJob(string name, TimeSpan interval, Func<bool> condition, Action action, bool autostart, double factorLo, bool randomInitialDelay)
	{
		if (string.IsNullOrEmpty(name))
			throw new ArgumentNullException(StringDecoder2.ResolveString(1901921004));
		if (action == null)
			throw new ArgumentNullException(StringDecoder2.ResolveString(1901921017));
		// The period must be at least 100 ms and the factor must be in [0, 1). A null condition is
		// accepted and means the job always runs.
		if (interval.TotalMilliseconds < 100.0)
			throw new ArgumentException(StringDecoder2.ResolveString(1901921014), StringDecoder2.ResolveString(1901920797));
		if (factorLo < 0.0 || factorLo >= 1.0)
			throw new ArgumentException(StringDecoder2.ResolveString(1901920810), StringDecoder2.ResolveString(1901920843));
		lock (this.syncRoot)
		{
			if (this.disposed)
				return;
			// Replace an existing timer with the same name
			JitteredScheduler.ScheduledJob existingEntry;
			if (this.jobs.TryGetValue(name, out existingEntry))
			{
				DisposeTimer(existingEntry.jobTimer);
				this.jobs.Remove(name);
			}
			JitteredScheduler.ScheduledJob entry = new JitteredScheduler.ScheduledJob
			{
				key = name,
				guard = condition,
				work = action,
				period = interval,
				jitterFactor = factorLo
			};
			// With randomInitialDelay, the first delay is uniform over [0, period) rather than the
			// jittered range; for example, a 60 s period may fire after 2 s. The result is clamped
			// to 100 ms.
			double firstInterval = randomInitialDelay ? (NextRandom() * interval.TotalMilliseconds) : this.NextInterval(entry);
			if (firstInterval < 100.0)
				firstInterval = 100.0;
			System.Timers.Timer newtimer = new System.Timers.Timer(firstInterval);
			// The timer fires once and the handler re-arms it after the action returns.
			// Timer-driven runs of one job therefore do not overlap, and the next interval counts
			// from the end of the run.
			newtimer.AutoReset = false;
			newtimer.Elapsed += delegate(object sender, System.Timers.ElapsedEventArgs e)
			{
				this.RunJob(entry);
				try
				{
					lock (this.syncRoot)
					{
						// A job paused, or a scheduler disposed, while the action ran is not
						// re-armed.
						if (this.disposed || entry.paused)
							return;
						newtimer.Interval = this.NextInterval(entry);
						newtimer.Start();
					}
				}
				catch
				{
				}
			};
			entry.jobTimer = newtimer;
			this.jobs[name] = entry;
			// Without autostart, the job stays idle until ResumeJob or ResumeAll starts it, even
			// though its paused flag is false.
			if (autostart)
				newtimer.Start();
		}
	}

	// Evaluates the guard condition, then runs the action
	private void RunJob(JitteredScheduler.ScheduledJob entry)
	{
		try
		{
			// A guard returning false skips only this run; the timer handler still re-arms
			// afterwards.
			if (entry.guard != null && !entry.guard())
				return;
			entry.work();
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Restarts a named timer with a fresh random interval.
	/// </summary>
	public void ResumeJob(string name)
	{
		lock (this.syncRoot)
		{
			if (this.disposed)
				return;
			JitteredScheduler.ScheduledJob entry;
			if (this.jobs.TryGetValue(name, out entry))
			{
				try
				{
					entry.paused = false;
					// Resuming always draws a jittered interval, never the random initial delay.
					entry.jobTimer.Interval = this.NextInterval(entry);
					entry.jobTimer.Start();
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Stops a named timer.
	/// </summary>
	public void PauseJob(string name)
	{
		lock (this.syncRoot)
		{
			if (this.disposed)
				return;
			JitteredScheduler.ScheduledJob entry;
			if (this.jobs.TryGetValue(name, out entry))
			{
				entry.paused = true;
				try
				{
					entry.jobTimer.Stop();
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Stops all timers.
	/// </summary>
	public void PauseAll()
	{
		lock (this.syncRoot)
		{
			if (this.disposed)
				return;
			foreach (JitteredScheduler.ScheduledJob entry in this.jobs.Values)
			{
				entry.paused = true;
				try
				{
					entry.jobTimer.Stop();
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Restarts all timers with fresh random intervals.
	/// </summary>
	public void ResumeAll()
	{
		lock (this.syncRoot)
		{
			if (this.disposed)
				return;
			foreach (JitteredScheduler.ScheduledJob entry in this.jobs.Values)
			{
				entry.paused = false;
				try
				{
					entry.jobTimer.Interval = this.NextInterval(entry);
					entry.jobTimer.Start();
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Executes a named timer's action immediately.
	/// </summary>
	public void RunNow(string name)
	{
		JitteredScheduler.ScheduledJob entry;
		lock (this.syncRoot)
		{
			if (this.disposed)
				return;
			// The lookup runs under the lock but the action runs outside it, so RunNow can overlap
			// a timer-driven run of the same job.
			if (!this.jobs.TryGetValue(name, out entry))
				return;
		}
		this.RunJob(entry);
	}

	public void Dispose()
	{
		lock (this.syncRoot)
		{
			if (this.disposed)
				return;
			// The flag is set before the timers are disposed, so an Elapsed handler already in
			// progress sees it and does not re-arm. Later calls return at once.
			this.disposed = true;
			foreach (JitteredScheduler.ScheduledJob entry in this.jobs.Values)
			{
				DisposeTimer(entry.jobTimer);
			}
			this.jobs.Clear();
		}
	}

	private static void DisposeTimer(System.Timers.Timer timer)
	{
		if (timer == null)
			return;
		try { timer.Stop(); } catch { }
		try { timer.Dispose(); } catch { }
	}

	/// <summary>
	/// Per-job state shared by the public methods and the timer handler. Elsewhere in the class,
	/// paused is written and read under syncRoot.
	/// </summary>
	private sealed class ScheduledJob
	{
		public string key;
		public System.Timers.Timer jobTimer;
		public Func<bool> guard;
		public Action work;
		public TimeSpan period;
		public double jitterFactor;
		public bool paused;
	}
}
