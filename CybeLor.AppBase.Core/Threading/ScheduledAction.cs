using System;
using System.Threading;

namespace CybeLor.Threading;

/// <summary>
/// Action which can be scheduled to run later on the <see cref="SynchronizationContext"/> it was created on.
/// </summary>
public class ScheduledAction
{
	// Fields.
	readonly Action action;
	readonly SynchronizationContext? syncContext;
	Timer? timer;
	long version;


	/// <summary>
	/// Initialize new <see cref="ScheduledAction"/> instance.
	/// </summary>
	/// <param name="action">Action.</param>
	public ScheduledAction(Action action)
	{
		this.action = action;
		this.syncContext = SynchronizationContext.Current;
	}


	/// <summary>
	/// Cancel scheduled execution.
	/// </summary>
	public void Cancel()
	{
		lock (this)
		{
			++this.version;
			this.timer?.Dispose();
			this.timer = null;
			this.IsScheduled = false;
		}
	}


	/// <summary>
	/// Cancel scheduled execution and execute the action now.
	/// </summary>
	public void Execute()
	{
		this.Cancel();
		this.action();
	}


	/// <summary>
	/// Execute the action now only if it has been scheduled.
	/// </summary>
	/// <returns>True if the action was executed.</returns>
	public bool ExecuteIfScheduled()
	{
		if (!this.IsScheduled)
			return false;
		this.Execute();
		return true;
	}


	/// <summary>
	/// Check whether execution has been scheduled or not.
	/// </summary>
	public bool IsScheduled { get; private set; }


	/// <summary>
	/// Reschedule execution even if it has been scheduled already.
	/// </summary>
	/// <param name="delayMillis">Delay in milliseconds.</param>
	public void Reschedule(int delayMillis = 0)
	{
		this.Cancel();
		this.Schedule(delayMillis);
	}


	/// <summary>
	/// Schedule execution if it has not been scheduled yet.
	/// </summary>
	/// <param name="delayMillis">Delay in milliseconds.</param>
	public void Schedule(int delayMillis = 0)
	{
		lock (this)
		{
			if (this.IsScheduled)
				return;
			this.IsScheduled = true;
			var version = this.version;
			this.timer = new Timer(_ =>
			{
				if (this.syncContext is not null)
					this.syncContext.Post(() => this.ExecuteIfCurrent(version));
				else
					this.ExecuteIfCurrent(version);
			}, null, Math.Max(0, delayMillis), Timeout.Infinite);
		}
	}


	// Execute if the schedule is still the current one.
	void ExecuteIfCurrent(long version)
	{
		lock (this)
		{
			if (version != this.version)
				return;
			++this.version;
			this.timer?.Dispose();
			this.timer = null;
			this.IsScheduled = false;
		}
		this.action();
	}
}
