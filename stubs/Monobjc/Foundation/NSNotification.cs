// Stand-in for Foundation's NSNotification and NSAutoreleasePool (which has nothing to do here).
using System;

namespace Monobjc.Foundation
{
	public class NSNotification : NSObject
	{
		public NSNotification() { }

		public NSNotification(NSString name, Id obj)
		{
			Name = name;
			Object = obj;
		}

		public static NSNotification NotificationWithNameObject(NSString name, Id obj)
		{
			return new NSNotification(name, obj);
		}

		public NSString Name { get; private set; }

		public Id Object { get; private set; }
	}

	public class NSAutoreleasePool : NSObject, IDisposable
	{
		public NSAutoreleasePool() { }

		public void Drain() { }

		public void Dispose() { }
	}
}
