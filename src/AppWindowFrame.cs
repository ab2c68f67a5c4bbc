/*
 * Draws the window background image and lets the user drag the borderless window by pressing
 * anywhere on this view. Each redraw chooses one of four image files from two inputs: whether the
 * application is active and the delegate's isSinglePageView flag. It then clears the bounds and
 * draws the image scaled over them. Mouse-down runs its own event loop until the button is
 * released, moving the window by the pointer's offset from where the press began.
 */
using System;
using System.Xml.Schema;

using Monobjc;
using Monobjc.AppKit;
using Monobjc.Foundation;
using Monobjc.ApplicationServices;

namespace StyleGuard
{
	/**
	 * This is the window frame which gets the active appearance from the system settings.
	 * It'll have the colored background and platform drawn border.
	 */
    [ObjectiveCClass]
	public class AppWindowFrame : NSView
	{
		
		/// <summary>
		/// This is only the initial value; DrawRect overwrites it on every redraw before loading
		/// the image.
		/// </summary>
		public string BackgroundImageFileName = "bgbook1.png";

        private static readonly Class AppWindowFrameClass = Class.Get(typeof(AppWindowFrame));


		public AppWindowFrame () {

		}
		
		public AppWindowFrame (IntPtr nativePointer) : base(nativePointer)
		{
		}

        [ObjectiveCMessage("initWithFrame:")]
        public override Id InitWithFrame(NSRect frame)
        {
            // Stores the pointer returned by the superclass initializer, so this wrapper refers to
            // the object that was actually initialized.
            this.NativePointer = base.SendMessageSuper<IntPtr>(AppWindowFrameClass, "initWithFrame:", frame);

			return this;
		}

		[ObjectiveCMessage("drawRect:")]
		public override void DrawRect(NSRect dirtyRect) {
			// Any failure, such as a delegate of another type or an image that cannot be drawn, is
			// logged with the file name and the draw is skipped instead of letting the exception
			// escape.
			try {
				AppDelegate appDelegate = (AppDelegate)NSApplication.SharedApplication.Delegate;
				if (NSApplication.SharedApplication.IsActive) {
					if (appDelegate.isSinglePageView)
						this.BackgroundImageFileName = "bgBookRedSingleWhite.png";
					else
						this.BackgroundImageFileName = "bgbook1.png";
				}
				else {
					if (appDelegate.isSinglePageView)
						this.BackgroundImageFileName = "bgBookRedSingleWhite_noFocus.png";
					else
						this.BackgroundImageFileName = "bgbook1_noFocus.png";
				}

				NSColor.ClearColor.Set ();
				AppKitFramework.NSRectFill(this.Bounds);

				NSImage image = Util.GetImage (BackgroundImageFileName);
				// A zero source rectangle draws the whole image. Source-over composition onto the
				// cleared area keeps the image's transparency.
				image.DrawInRectFromRectOperationFraction(this.Bounds, NSRect.NSZeroRect, NSCompositingOperation.NSCompositeSourceOver, 1.0f);
			}
			catch (Exception e) {
				Console.WriteLine ("[ERROR] DrawRect: {0}, {1}", BackgroundImageFileName, e.Message);
			}
		}

		[ObjectiveCMessage("mouseDown:")]
		public override void MouseDown(NSEvent theEvent) {
			NSWindow window = this.Window;
			NSPoint mouseDownPoint = this.ConvertPointFromBaseToScreen(window, theEvent.LocationInWindow);
			NSRect originalFrame = window.Frame;
			// Only left-button up and dragged events are taken from the queue, so other events
			// wait until the drag ends.
			while (true) {
				NSEvent nextEvent = window.NextEventMatchingMask(NSEventMask.NSLeftMouseUpMask | NSEventMask.NSLeftMouseDraggedMask);
				if (nextEvent.Type == NSEventType.NSLeftMouseUp) 
					break;
            	// Each step measures from the original press point and frame rather than the
            	// previous step. For example, a press at (100,100) dragged to (130,90) moves the
            	// original origin by (30,-10).
            	NSPoint newPoint = this.ConvertPointFromBaseToScreen(window, nextEvent.LocationInWindow);
				NSRect newFrame = originalFrame;
				float deltaX = newPoint.x - mouseDownPoint.x;
				float deltaY = newPoint.y - mouseDownPoint.y;
            	newFrame.origin.x += deltaX;
            	newFrame.origin.y += deltaY;
                window.SetFrameDisplayAnimate(newFrame, true, false);
			}
		}
		
		/**
		 * Converts from window coordinates to screen coordinates for a desired window.
		 * Window does not need to be the main window!
		 */
		private NSPoint ConvertPointFromBaseToScreen(NSWindow window, NSPoint pointInWindow) {
			// Screen point = point in window + window frame origin. For example, (10,20) in a
			// window at (300,400) gives (310,420).
			NSPoint point;
			
			NSPoint windowOrigin = window.Frame.origin;
			
			point.x = pointInWindow.x + windowOrigin.x;
			point.y = pointInWindow.y + windowOrigin.y;
			
			return point;
		}
	}
}
