/*
 * Wraps a MatchedItem in an Objective-C-registered NSObject so it can travel through Cocoa APIs.
 * The IntPtr constructor binds an existing native instance.
 */
using System;

using Monobjc;
using Monobjc.Foundation;
using PrivoLix.StyleGuard.Core;

namespace StyleGuard
{
	[ObjectiveCClass]
	public class MatchedItemNSObject : NSObject
	{
        public MatchedItemNSObject() { }

        public MatchedItemNSObject(IntPtr nativePointer) : base(nativePointer) { }

        public MatchedItemNSObject(MatchedItem newItem) { item = newItem; }

        public MatchedItem item { get; set; }
	}
}
