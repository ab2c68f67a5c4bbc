/*
 * Defines a borderless, transparent window whose visible content view is nested inside an
 * AppWindowFrame, which the window installs as its real Objective-C content view. The ContentView
 * property hides this nesting. Reading it returns the nested view. Setting it reuses or creates
 * the frame and swaps the nested view inside it. SetContentSize turns a requested content size
 * into a size for the outer frame. Content and frame rectangles differ only by
 * WINDOW_FRAME_PADDING, so with a padding of zero they are the same size.
 */
using System;
using Monobjc;
using Monobjc.AppKit;
using Monobjc.Foundation;

namespace StyleGuard
{
	[ObjectiveCClass]
	public class AppWindow : NSWindow
	{
		
		/// <summary>
		/// Class handle passed to SendMessageSuper, so calls reach NSWindow's implementations
		/// instead of the overrides in this class.
		/// </summary>
		private static readonly Class AppWindowClass = Class.Get (typeof(AppWindow));
		
		public  static readonly float WINDOW_FRAME_PADDING = 0.0f;
		
		private NSView childContentView;
		
		public AppWindow () {
		}

		public AppWindow (IntPtr nativePointer) : base (nativePointer)
		{
		}

        /// <summary>
        /// The requested style mask is ignored and Borderless is always passed on. A non-opaque
        /// window with a clear background leaves its look entirely to what the frame view draws.
        /// </summary>
        [ObjectiveCMessage("initWithContentRect:styleMask:backing:defer:")]
		public override Id InitWithContentRectStyleMaskBackingDefer (NSRect aContentRect, NSWindowStyleMask aWindowStyle, NSBackingStoreType aBufferingType, bool aDeferCreation)
		{
			base.SendMessageSuper (AppWindowClass,
			                       "initWithContentRect:styleMask:backing:defer:",
			                       aContentRect, NSWindowStyleMask.Borderless, aBufferingType, aDeferCreation);
			IsOpaque = false;
			BackgroundColor = NSColor.ClearColor;
			
			return this;
		}

		void MainWindowChanged(NSNotification notification) {
		}

		/**
		 * Even though the window doesn't have a titlebar, the size set should refer to
		 * the content area size.
		 */
		[ObjectiveCMessage("setContentSize:")]
		public override void SetContentSize (NSSize newSize)
		{
	        
	        // Requires ContentView to have been assigned first; otherwise childContentView is null
	        // here. The size difference is applied to the frame. For example, nested view 400x300,
	        // frame 420x320, requested 500x300 gives a difference of 100x0 and a frame size of
	        // 520x320.
	        NSSize oldViewSize = childContentView.Bounds.size;

			newSize.width -= oldViewSize.width;
			newSize.height -= oldViewSize.height;
			
			AppWindowFrame frameView = (AppWindowFrame)childContentView.Superview;
			NSSize contentSize = frameView.Bounds.size;
			contentSize.width += newSize.width;
			contentSize.height += newSize.height;
			
			base.SetContentSize (contentSize);
		}

        #region Properties

        /**
		 * Even though the window doesn't have a titlebar, the size set should refer to
		 * the content area size. The passed NSView is utilized as the content area.
		 * Internally, this means that a chrome window frame will enclose the actual content view.
		 */
        public override NSView ContentView
        {
            [ObjectiveCMessage("contentView")]
            get
            {
                return this.childContentView;
            }
            [ObjectiveCMessage("setContentView:")]
            set
            {
                // Assigning the view that is already installed returns early, so it is not removed
                // and re-added.
                if (null != this.childContentView && this.childContentView.IsEqual(value))
                {
                    return;
                }

                // The origin is zeroed because the rectangle is used as a view frame in window
                // coordinates, not screen coordinates.
                NSRect frame = this.Frame;
                frame.origin = NSPoint.NSZeroPoint;

                AppWindowFrame border = null != base.ContentView ? (AppWindowFrame)base.ContentView.Superview : null;
                if (null == border)
                {
                    border = new AppWindowFrame();
                    border.InitWithFrame(frame);
                    // The superclass setter is called directly so the frame becomes the real
                    // content view without re-entering this override.
                    base.SendMessageSuper(AppWindowClass, "setContentView:", border);
                }

                if (null != this.childContentView)
                {
                    this.childContentView.RemoveFromSuperview();
                }
                this.childContentView = value;

                // With zero padding the nested view fills the whole frame view.
                this.childContentView.Frame = this.ContentRectForFrameRect(frame);
                // Auto-resizing settings: sticky to all sides of the superview
                this.childContentView.AutoresizingMask = NSAutoresizingMask.NSViewWidthSizable | NSAutoresizingMask.NSViewHeightSizable;
                border.AddSubview(this.childContentView);
            }
        }

        /// <summary>
        /// Borderless windows do not become key by default in AppKit; returning true lets this one
        /// take keyboard focus.
        /// </summary>
        public override bool CanBecomeKeyWindow
        {
            [ObjectiveCMessage("canBecomeKeyWindow")]
            get
            {
                return true;
            }
        }

        public override bool CanBecomeMainWindow
        {
            [ObjectiveCMessage("canBecomeMainWindow")]
            get
            {
                return true;
            }
        }

        #endregion

		[ObjectiveCMessage("contentRectForFrameRect:")]
		public override NSRect ContentRectForFrameRect (NSRect windowFrame)
		{
			// The origin is dropped so the result is in the window's own coordinates, matching how
			// the setter sizes the nested view.
			windowFrame.origin = NSPoint.NSZeroPoint;
			
			return NSRect.NSInsetRect (windowFrame, WINDOW_FRAME_PADDING, WINDOW_FRAME_PADDING);
		}
		
		[ObjectiveCMessage("frameRectForContentRect:")]
		public override NSRect FrameRectForContentRect (NSRect windowContentRect)
		{
			// A negative inset grows the rectangle, which reverses ContentRectForFrameRect apart
			// from the origin.
			return NSRect.NSInsetRect (windowContentRect, -WINDOW_FRAME_PADDING, -WINDOW_FRAME_PADDING);
		}
	}
}
