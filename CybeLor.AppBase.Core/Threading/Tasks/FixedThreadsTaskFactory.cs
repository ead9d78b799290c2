using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.Threading.Tasks;

/// <summary>
/// <see cref="TaskFactory"/> which runs tasks on a fixed number of dedicated threads.
/// </summary>
public class FixedThreadsTaskFactory : TaskFactory
{
	/// <summary>
	/// Initialize new <see cref="FixedThreadsTaskFactory"/> instance.
	/// </summary>
	/// <param name="maxConcurrencyLevel">Maximum number of threads.</param>
	/// <param name="isBackground">True to create background threads.</param>
	public FixedThreadsTaskFactory(int maxConcurrencyLevel, bool isBackground = true) : this(null, maxConcurrencyLevel, isBackground)
	{ }


	/// <summary>
	/// Initialize new <see cref="FixedThreadsTaskFactory"/> instance.
	/// </summary>
	/// <param name="name">Name of threads.</param>
	/// <param name="maxConcurrencyLevel">Maximum number of threads.</param>
	/// <param name="isBackground">True to create background threads.</param>
	public FixedThreadsTaskFactory(string? name, int maxConcurrencyLevel, bool isBackground) : base(new FixedThreadsTaskScheduler(name, maxConcurrencyLevel, isBackground))
	{ }


	/// <summary>
	/// Get number of threads which are running tasks.
	/// </summary>
	public int BusyThreadCount => ((FixedThreadsTaskScheduler)this.Scheduler!).BusyThreadCount;


	/// <summary>
	/// Get maximum number of threads.
	/// </summary>
	public int MaximumConcurrencyLevel => this.Scheduler!.MaximumConcurrencyLevel;


	// Scheduler with dedicated threads.
	class FixedThreadsTaskScheduler(string? name, int maxConcurrencyLevel, bool isBackground) : TaskScheduler
	{
		// Static fields.
		[ThreadStatic]
		static FixedThreadsTaskScheduler? CurrentScheduler;

		// Fields.
		volatile int busyThreadCount;
		int idleThreadCount;
		readonly LinkedList<Task> queue = new();
		int threadCount;

		// Number of busy threads.
		public int BusyThreadCount => this.busyThreadCount;

		// Scheduled tasks.
		protected override IEnumerable<Task> GetScheduledTasks()
		{
			lock (this.queue)
				return [.. this.queue];
		}

		// Maximum concurrency.
		public override int MaximumConcurrencyLevel => maxConcurrencyLevel;

		// Queue task.
		protected override void QueueTask(Task task)
		{
			lock (this.queue)
			{
				this.queue.AddLast(task);
				if (this.idleThreadCount > 0)
				{
					Monitor.Pulse(this.queue);
					return;
				}
				if (this.threadCount >= maxConcurrencyLevel)
					return;
				++this.threadCount;
			}
			new Thread(this.ThreadEntry)
			{
				IsBackground = isBackground,
				Name = name ?? "Fixed Threads Task",
			}.Start();
		}

		// Entry of worker thread.
		void ThreadEntry()
		{
			CurrentScheduler = this;
			while (true)
			{
				Task task;
				lock (this.queue)
				{
					// An idle thread ends after 10 seconds without tasks.
					while (this.queue.First is null)
					{
						++this.idleThreadCount;
						var signaled = Monitor.Wait(this.queue, 10000);
						--this.idleThreadCount;
						if (!signaled && this.queue.First is null)
						{
							--this.threadCount;
							return;
						}
					}
					task = this.queue.First.Value;
					this.queue.RemoveFirst();
				}
				Interlocked.Increment(ref this.busyThreadCount);
				try
				{
					this.TryExecuteTask(task);
				}
				finally
				{
					Interlocked.Decrement(ref this.busyThreadCount);
				}
			}
		}

		// Run task on current thread only if it is one of the dedicated threads.
		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) =>
			CurrentScheduler == this && (!taskWasPreviouslyQueued || this.TryDequeue(task)) && this.TryExecuteTask(task);

		// Remove queued task.
		protected override bool TryDequeue(Task task)
		{
			lock (this.queue)
				return this.queue.Remove(task);
		}
	}
}
