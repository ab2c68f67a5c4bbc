// Stand-in for Foundation's NSObject: selectors performed at once, on the main thread or after a delay.
using System;
using System.Threading.Tasks;

namespace Monobjc.Foundation
{
	/// <summary>
	/// Selectors go through ObjectiveCRuntime.Send; delayed ones run on the main thread, whereas
	/// Foundation uses the calling thread's run loop.
	/// </summary>
	public class NSObject : Id
	{
		public NSObject() { }

		public NSObject(IntPtr nativePointer) : base(nativePointer) { }

		public virtual NSString Description
		{
			get { return new NSString(ToString()); }
		}

		public virtual bool IsEqual(Id other)
		{
			return Equals(other);
		}

		public void PerformSelectorOnMainThreadWithObjectWaitUntilDone(IntPtr selector, Id argument, bool wait)
		{
			string name = ObjectiveCRuntime.Selector(selector);
			Action call = () => ObjectiveCRuntime.Send(this, name, argument);
			if (wait)
			{
				NSThread.InvokeOnMainThread(call);
			}
			else
			{
				NSThread.PostToMainThread(call);
			}
		}

		public void PerformSelectorWithObjectAfterDelay(IntPtr selector, Id argument, double delay)
		{
			string name = ObjectiveCRuntime.Selector(selector);
			Task.Delay(TimeSpan.FromSeconds(delay)).ContinueWith(t =>
				NSThread.PostToMainThread(() => ObjectiveCRuntime.Send(this, name, argument)));
		}
	}
}
