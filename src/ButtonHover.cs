/*
 * A button that swaps its image as the pointer enters or leaves it. The image names come from
 * ImageMouseEntered and ImageMouseExited and are loaded through Util.GetImage on each event.
 * Tracking relies on one NSTrackingArea that is replaced every time AppKit asks the view to update
 * its tracking areas, and released on dealloc.
 */
using System;
using Monobjc;
using Monobjc.AppKit;
using Monobjc.Foundation;

namespace StyleGuard
{
	[ObjectiveCClass]
	public class ButtonHover : NSButton
	{
		public static readonly Class ButtonHoverClass = Class.Get (typeof (ButtonHover));
		
		public ButtonHover () {
		}
		
		public ButtonHover (IntPtr nativePointer) : base(nativePointer)
		{
		}
		
		public ButtonHover (NSRect frameRect) : base(frameRect)
		{
		}
		
		public string ImageMouseEntered {
			get;
			set;
		}

		public string ImageMouseExited {
			get;
			set;
		}
		
		/// <summary>
		/// Owned reference: it is released before being replaced and again in Dealloc.
		/// </summary>
		private NSTrackingArea trackingArea;
		
        [ObjectiveCMessage("initWithFrame:")]
		public override Id InitWithFrame(NSRect frameRect) {
			base.SendMessageSuper<IntPtr>(ButtonHoverClass, "initWithFrame:", frameRect);
			return this;
		}
		
		[ObjectiveCMessage("dealloc")]
		public override void Dealloc () {
			if (null != this.trackingArea) {
				this.trackingArea.Release();
			}
			base.SendMessageSuper(ButtonHoverClass, "dealloc");
		}
		
		[ObjectiveCMessage("drawRect:")]
		public override void DrawRect(NSRect aRect) {
			base.SendMessageSuper(ButtonHoverClass, "drawRect:", aRect);
		}
		
		[ObjectiveCMessage("updateTrackingAreas")]
		public override void UpdateTrackingAreas () {
			base.SendMessageSuper(ButtonHoverClass, "updateTrackingAreas");
			
			// The old area is removed and released first, so only one area is registered at a
			// time.
			if (null != this.trackingArea) {
				this.RemoveTrackingArea(this.trackingArea);
				this.trackingArea.Release();
			}
			
			// With NSTrackingInVisibleRect, AppKit tracks the view's visible rectangle, so the
			// zero rectangle passed below is not used. Events arrive only while the window is key.
			NSTrackingAreaOptions options = NSTrackingAreaOptions.NSTrackingMouseEnteredAndExited  | NSTrackingAreaOptions.NSTrackingActiveInKeyWindow | NSTrackingAreaOptions.NSTrackingInVisibleRect;
			this.trackingArea = new NSTrackingArea (NSRect.NSZeroRect, options, this, null);
			this.AddTrackingArea (this.trackingArea);
		}

        [ObjectiveCMessage("mouseEntered:")]
		public override void MouseEntered(NSEvent theEvent) {
			this.Image = Util.GetImage (ImageMouseEntered);
		}
		
		[ObjectiveCMessage("mouseExited:")]
		public override void MouseExited(NSEvent theEvent) {
			this.Image = Util.GetImage (ImageMouseExited);
		}

	}
}
