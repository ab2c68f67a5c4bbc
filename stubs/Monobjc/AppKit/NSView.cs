// Stand-in for AppKit's NSResponder and NSView (plus the layer, tracking areas and events views use):
// views keep their frame, hidden flag, tool tip and place in the view tree; drawing does nothing.
using System;
using Monobjc.Foundation;
using Monobjc.QuartzCore;

namespace Monobjc.AppKit
{
	public class NSResponder : NSObject
	{
		public NSResponder() { }

		public NSResponder(IntPtr nativePointer) : base(nativePointer) { }

		public virtual void MouseDown(NSEvent theEvent) { }

		public virtual void MouseEntered(NSEvent theEvent) { }

		public virtual void MouseExited(NSEvent theEvent) { }
	}

	public class NSView : NSResponder
	{
		NSWindow window;

		public NSView() { Layer = new CALayer(); }

		public NSView(IntPtr nativePointer) : base(nativePointer) { Layer = new CALayer(); }

		public NSView(NSRect frameRect) : this() { Frame = frameRect; }

		public virtual Id InitWithFrame(NSRect frameRect)
		{
			Frame = frameRect;
			return this;
		}

		public virtual void Dealloc() { }

		public virtual void DrawRect(NSRect dirtyRect) { }

		public virtual void UpdateTrackingAreas() { }

		public NSRect Frame { get; set; }

		public NSRect Bounds
		{
			get { return new NSRect(NSPoint.NSZeroPoint, Frame.size); }
		}

		public void SetFrameSize(NSSize newSize)
		{
			Frame = new NSRect(Frame.origin, newSize);
		}

		public bool IsHidden { get; set; }

		public NSString ToolTip { get; set; }

		public NSAutoresizingMask AutoresizingMask { get; set; }

		public CALayer Layer { get; set; }

		/// <summary>Animations end at once here: the animator is the view itself.</summary>
		public NSView Animator
		{
			get { return this; }
		}

		public NSView Superview { get; private set; }

		public NSWindow Window
		{
			get { return window ?? (Superview == null ? null : Superview.Window); }
			internal set { window = value; }
		}

		public void AddSubview(NSView view)
		{
			if (view == null)
			{
				return;
			}
			view.Superview = this;
		}

		public void RemoveFromSuperview()
		{
			Superview = null;
		}

		public void Display() { }

		public void DisplayIfNeeded() { }

		public void ScrollRectToVisible(NSRect rect) { }

		public void AddTrackingArea(NSTrackingArea area) { }

		public void RemoveTrackingArea(NSTrackingArea area) { }
	}

	[Flags]
	public enum NSAutoresizingMask
	{
		NSViewMinXMargin = 1,
		NSViewWidthSizable = 2,
		NSViewMaxXMargin = 4,
		NSViewMinYMargin = 8,
		NSViewHeightSizable = 16,
		NSViewMaxYMargin = 32
	}

	public class NSTrackingArea : NSObject
	{
		public NSTrackingArea(NSRect rect, NSTrackingAreaOptions options, Id owner, NSDictionary userInfo) { }
	}

	[Flags]
	public enum NSTrackingAreaOptions
	{
		NSTrackingMouseEnteredAndExited = 0x01,
		NSTrackingActiveInKeyWindow = 0x20,
		NSTrackingInVisibleRect = 0x200
	}

	/// <summary>An input event; the stand-in has no mouse, so events only come from code.</summary>
	public class NSEvent : NSObject
	{
		public NSEvent(NSEventType type, NSPoint locationInWindow)
		{
			Type = type;
			LocationInWindow = locationInWindow;
		}

		public NSEventType Type { get; private set; }

		public NSPoint LocationInWindow { get; private set; }
	}

	public enum NSEventType
	{
		NSLeftMouseUp = 2
	}

	[Flags]
	public enum NSEventMask
	{
		NSLeftMouseUpMask = 1 << 2,
		NSLeftMouseDraggedMask = 1 << 6
	}
}

namespace Monobjc.QuartzCore
{
	/// <summary>Stand-in for Core Animation's CALayer: holds what is set on it.</summary>
	public class CALayer : NSObject
	{
		public float CornerRadius { get; set; }
	}
}
