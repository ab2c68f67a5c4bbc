// Stand-in for Foundation's NSNotification and NSAutoreleasePool (which has nothing to do here).
using System;

namespace Monobjc.Foundation
{
	public class NSNotification : NSObject
	{
		public NSNotification(NSString name, Id obj)
		{
			Object = obj;
		}

		public Id Object { get; private set; }
	}

	public class NSAutoreleasePool : NSObject, IDisposable
	{
		public void Dispose() { }
	}
}
