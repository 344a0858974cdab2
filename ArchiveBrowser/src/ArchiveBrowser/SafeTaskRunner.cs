/*
 * Runs the given action once on the thread pool and hands every caller that same task, swallowing
 * any exception except OutOfMemoryException.
 */
namespace ArchiveBrowser;

internal sealed class SafeTaskRunner
{
	private System.Action action;

	private readonly object syncRoot;

	private System.Threading.Tasks.Task runningTask;

	public SafeTaskRunner(System.Action action)
	{
		this.action = action;
		syncRoot = new object();
	}

	internal System.Threading.Tasks.Task GetOrStartTask()
	{
		// The lock keeps concurrent first callers from each starting a task.
		lock (syncRoot)
		{
			if (runningTask == null)
			{
				runningTask = System.Threading.Tasks.Task.Run(this.RunSafely);
			}
			return runningTask;
		}
	}

	private void RunSafely()
	{
		try
		{
			action();
		}
		catch (System.Exception ex) when (!(ex is System.OutOfMemoryException))
		{
		}
	}
}
