using System;

using Monobjc;
using Monobjc.Foundation;
using Monobjc.AppKit;
using Monobjc.WebKit;

namespace StyleGuard
{
	/// <summary>
	/// Registered with the Objective-C runtime as a native NSView subclass.
	/// </summary>
	[ObjectiveCClass]
    public class StyleSelectionView : NSView
	{
        /// <summary>
        /// Class handle that SendMessageSuper needs so that NSView's implementation runs, not this
        /// override again.
        /// </summary>
        public static readonly Class StyleSelectionViewClass = Class.Get(typeof(StyleSelectionView));

        public StyleSelectionView() {}

        /// <summary>
        /// Wraps an existing native instance so the bridge can map a native pointer back to a
        /// managed object.
        /// </summary>
        public StyleSelectionView(IntPtr nativePointer) : base(nativePointer) {}

        public StyleSelectionView (NSRect frameRect) : base(frameRect) {}

        #region -initWithFrame:

		[ObjectiveCMessage("initWithFrame:")]
		public override Id InitWithFrame (NSRect frameRect)
		{
			// Invoke the super-class initializer
			// This is equivalent to the Objective-C code:
			// self = [super initWithFrame:aFrame];
			this.SendMessageSuper(StyleSelectionViewClass, "initWithFrame:", frameRect);
			
			// Return the current instance
			return this;
		}

		#endregion

        [ObjectiveCMessage("dealloc")]
		public override void Dealloc()
		{
			// Invoke the super-class implementation
			// This is equivalent to the Objective-C code:
			// [super dealloc];
			this.SendMessageSuper (StyleSelectionViewClass, "dealloc");
		}

        /// <summary>
        /// Empty override, so the view draws no content of its own.
        /// </summary>
        [ObjectiveCMessage("drawRect:")]
        public override void DrawRect(NSRect aRect)
        {
        }
    }
}
