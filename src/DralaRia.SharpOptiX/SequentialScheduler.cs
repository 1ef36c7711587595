using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DralaRia.SharpOptiX
{
  /// <see cref="http://blogs.msdn.com/b/pfxteam/archive/2012/06/11/10320762.aspx"/>
  /// <example>
  /// // Create a scheduler that uses a single thread.
  /// TaskScheduler
  ///   _scheduler = new SequentialScheduler();
  /// // Use this scheduler to launch tasks. All tasks will execute in a
  /// // single-threaded manner, but there may be interleaving.
  /// Task.Factory.StartNew(() =>
  /// {
  ///   // Below is interleaved sequential execution:
  ///   for (int i = 0; i &lt; 100; i++)
  ///     Task.Factory.StartNew(() => Console.Write(i),
  ///       CancellationToken.None, TaskCreationOptions.None, _scheduler);
  /// }).Wait();
  /// </example>
  internal sealed class SequentialScheduler : TaskScheduler, IDisposable
  {
    /// <summary>The single thread used by this scheduler.</summary>
    private readonly Thread _thread;
    /// <summary>The collection of tasks to be executed on our custom thread.</summary>
    private readonly BlockingCollection<Task> _taskQueue = new BlockingCollection<Task>();

    /// <summary>Initializes the scheduler.</summary>
    public SequentialScheduler()
    {
      // A new Thread is foreground by default, so the process cannot exit until Dispose lets Run
      // return.
      _thread = new Thread(Run);
      _thread.Start();
    }

    /// <summary>Clean up the scheduler by indicating that no more tasks will be queued.</summary>
    public void Dispose() { _taskQueue.CompleteAdding(); }

    ///<summary>Run the scheduler</summary>
    private void Run()
    {
      // Tells the host that the code depends on the identity of the physical operating-system
      // thread.
      Thread.BeginThreadAffinity();

      while (true)
      {
        // Get the next item from the queue
        Task t;
        try { t = _taskQueue.Take(); }
        catch { break; } // will fail when CompleteAdding is called and there's nothing left to be done

        // Execute the task we pulled out of the queue
        TryExecuteTask(t);
      }

      Thread.EndThreadAffinity();
    }

    /// <summary>Queues a task to the scheduler.</summary>
    /// <param name="task">The task to be queued.</param>
    protected override void QueueTask(Task task)
    {
      _taskQueue.Add(task); // throws InvalidOperationException if CompleteAdding has been called
    }

    /// <summary>Provides a list of the scheduled tasks for the debugger to consume.</summary>
    /// <returns>An enumerable of all tasks currently scheduled.</returns>
    protected override IEnumerable<Task> GetScheduledTasks()
    {
      return _taskQueue;
    }

    /// <summary>Determines whether a Task may be inlined.</summary>
    /// <param name="task">The task to be executed.</param>
    /// <param name="taskWasPreviouslyQueued">Whether the task was previously queued.</param>
    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
    {
      // Try to inline if the current thread is the scheduler's thread
      if (Thread.CurrentThread == _thread)
      {
        // Inlining is allowed only on the scheduler's own thread, so every task still runs on that
        // single thread. Other callers get false and the task stays queued.
        TryExecuteTask(task);
        return true;
      }

      return false;
    }
  }
}
