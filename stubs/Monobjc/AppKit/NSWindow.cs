// Stand-in for AppKit's NSWindow and NSScreen: a window keeps its frame, sizes, level, content view
// and whether it is visible or miniaturized; nothing is drawn.
using System;
using Monobjc.Foundation;

namespace Monobjc.AppKit
{
	/// <summary>
	/// Holds a window's frame, sizes, level and flags as plain values; nothing is drawn.
	/// </summary>
	public class NSWindow : NSResponder
	{
		public const int kCGFloatingWindowLevel = 3;

		NSView contentView;

		public NSWindow()
		{
			Frame = new NSRect(100, 100, 750, 650);
		}

		public NSWindow(IntPtr nativePointer) : base(nativePointer)
		{
			Frame = new NSRect(100, 100, 750, 650);
		}

		public virtual Id InitWithContentRectStyleMaskBackingDefer(NSRect contentRect, NSWindowStyleMask windowStyle, NSBackingStoreType bufferingType, bool deferCreation)
		{
			Frame = FrameRectForContentRect(contentRect);
			return this;
		}

		public virtual NSView ContentView
		{
			get { return contentView; }
			set
			{
				if (contentView != null)
				{
					contentView.Window = null;
				}
				contentView = value;
				if (value != null)
				{
					value.Window = this;
				}
			}
		}

		public NSRect Frame { get; set; }

		public NSSize MaxSize { get; set; }

		public NSSize MinSize { get; set; }

		public int Level { get; set; }

		public bool IsOpaque { get; set; }

		public NSColor BackgroundColor { get; set; }

		public bool IsReleasedWhenClosed { get; set; }

		public bool ShowsResizeIndicator { get; set; }

		/// <summary>Whether the window is on screen (LoadNib may set it from the nib's visibleAtLaunch).</summary>
		public bool IsVisible { get; set; }

		public bool IsMiniaturized { get; private set; }

		public virtual bool CanBecomeKeyWindow
		{
			get { return true; }
		}

		public virtual bool CanBecomeMainWindow
		{
			get { return true; }
		}

		/// <summary>
		/// Frame and content rects are equal here; AppKit subtracts the title bar and borders for
		/// titled windows.
		/// </summary>
		public virtual NSRect ContentRectForFrameRect(NSRect windowFrame)
		{
			return windowFrame;
		}

		public virtual NSRect FrameRectForContentRect(NSRect windowContentRect)
		{
			return windowContentRect;
		}

		public virtual void SetContentSize(NSSize size)
		{
			Frame = new NSRect(Frame.origin, size);
		}

		public void SetFrameDisplayAnimate(NSRect frameRect, bool display, bool animate)
		{
			Frame = frameRect;
		}

		public void SetFrameOrigin(NSPoint origin)
		{
			Frame = new NSRect(origin, Frame.size);
		}

		public void MakeKeyAndOrderFront(Id sender)
		{
			IsVisible = true;
			IsMiniaturized = false;
		}

		public void Close()
		{
			IsVisible = false;
		}

		public void Miniaturize(Id sender)
		{
			IsMiniaturized = true;
		}

		/// <summary>No mouse here: the next event is always a mouse-up, which ends any drag loop.</summary>
		public NSEvent NextEventMatchingMask(NSEventMask mask)
		{
			return new NSEvent(NSEventType.NSLeftMouseUp, NSPoint.NSZeroPoint);
		}
	}

	[Flags]
	public enum NSWindowStyleMask
	{
		Borderless = 0
	}

	public enum NSBackingStoreType
	{
		NSBackingStoreRetained = 0,
		NSBackingStoreNonretained = 1,
		NSBackingStoreBuffered = 2
	}

	public class NSScreen : NSObject
	{
		/// <summary>
		/// A fixed 1440 by 900 screen, unlike AppKit's, which reports the real display.
		/// </summary>
		static readonly NSScreen main = new NSScreen { Frame = new NSRect(0, 0, 1440, 900) };

		public static NSScreen MainScreen
		{
			get { return main; }
		}

		public NSRect Frame { get; private set; }
	}
}
