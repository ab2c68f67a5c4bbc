// Stand-in for Foundation's NSThread and the main run loop: one main thread runs queued work in order.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Monobjc.Foundation
{
	public class NSThread : NSObject
	{
		static int mainThreadId = -1;
		static readonly BlockingCollection<Action> mainQueue = new BlockingCollection<Action>();

		[ThreadStatic]
		static NSThread current;

		public static NSThread CurrentThread
		{
			get { return current ?? (current = new NSThread()); }
		}

		public bool IsMainThread
		{
			get { return Thread.CurrentThread.ManagedThreadId == mainThreadId; }
		}

		/// <summary>Makes the calling thread the main thread (done by NSApplication.Bootstrap).</summary>
		public static void MarkMainThread()
		{
			mainThreadId = Thread.CurrentThread.ManagedThreadId;
		}

		public static void PostToMainThread(Action action)
		{
			mainQueue.Add(action);
		}

		/// <summary>Runs the action on the main thread and waits; at once when already there.</summary>
		public static void InvokeOnMainThread(Action action)
		{
			if (CurrentThread.IsMainThread)
			{
				action();
				return;
			}
			Exception error = null;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				mainQueue.Add(() =>
				{
					try { action(); }
					catch (Exception ex) { error = ex; }
					finally { done.Set(); }
				});
				done.Wait();
			}
			if (error != null)
			{
				throw error;
			}
		}

		/// <summary>The main run loop: runs queued work until the process ends.</summary>
		public static void RunMainLoop()
		{
			foreach (Action action in mainQueue.GetConsumingEnumerable())
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					Console.WriteLine("[ERROR] main thread: {0}", ex);
				}
			}
		}
	}
}
