// Stand-in for AppKit's controls (NSControl, NSCell, NSButton, NSTextField, NSSearchField, NSImageView,
// NSProgressIndicator, NSSegmentedControl, NSComboBox, NSScrollView) and NSMenuItem: each holds its
// state, and buttons, segments and menu items send their action to their target.
using System;
using System.Collections.Generic;
using Monobjc.Foundation;

namespace Monobjc.AppKit
{
	public class NSControl : NSView
	{
		NSString stringValue = new NSString();

		public NSControl() { IsEnabled = true; }

		public NSControl(IntPtr nativePointer) : base(nativePointer) { IsEnabled = true; }

		public NSControl(NSRect frameRect) : base(frameRect) { IsEnabled = true; }

		public Id Target { get; set; }

		public IntPtr Action { get; set; }

		public bool IsEnabled { get; set; }

		public virtual NSString StringValue
		{
			get { return stringValue; }
			set { stringValue = value ?? new NSString(); }
		}

		/// <summary>Sends the action to the target (no target: the application delegate, the end of the responder chain).</summary>
		public bool SendActionTo(IntPtr action, Id target)
		{
			// With a null target, AppKit first searches the responder chain from the key window's
			// first responder and then the application object. This stub sends the action straight
			// to the application delegate.
			return Native.SendAction(action, target, this);
		}
	}

	public class NSCell : NSObject
	{
		public NSFont Font { get; set; }
	}

	public class NSButton : NSControl
	{
		public NSButton() { }

		public NSButton(IntPtr nativePointer) : base(nativePointer) { }

		public NSButton(NSRect frameRect) : base(frameRect) { }

		public NSImage Image { get; set; }

		public NSString Title { get; set; }
	}

	public class NSTextField : NSControl
	{
		public Id Delegate { get; set; }
	}

	public class NSSearchField : NSTextField { }

	public class NSImageView : NSControl
	{
		public NSImage Image { get; set; }
	}

	public class NSProgressIndicator : NSView
	{
		public double DoubleValue { get; set; }

		public void StartAnimation(Id sender) { }

		public void StopAnimation(Id sender) { }
	}

	public class NSScrollView : NSView { }

	public class NSSegmentedControl : NSControl
	{
		readonly Dictionary<int, NSImage> images = new Dictionary<int, NSImage>();
		readonly HashSet<int> disabled = new HashSet<int>();
		readonly HashSet<int> selected = new HashSet<int>();
		int selectedSegment = -1;

		public int SegmentCount { get; set; }

		/// <summary>The selected segment (-1: none); selecting one segment deselects the others.</summary>
		public int SelectedSegment
		{
			get { return selectedSegment; }
			set
			{
				selectedSegment = value;
				selected.Clear();
				if (value >= 0)
				{
					selected.Add(value);
				}
			}
		}

		public void SetImageForSegment(NSImage image, int segment) { images[segment] = image; }

		public NSImage ImageForSegment(int segment)
		{
			NSImage image;
			return images.TryGetValue(segment, out image) ? image : null;
		}

		public void SetEnabledForSegment(bool enabled, int segment)
		{
			if (enabled)
			{
				disabled.Remove(segment);
			}
			else
			{
				disabled.Add(segment);
			}
		}

		public bool IsEnabledForSegment(int segment) { return !disabled.Contains(segment); }

		public void SetSelectedForSegment(bool flag, int segment)
		{
			if (flag)
			{
				// In select-one tracking mode, AppKit deselects the other segments here. This stub
				// leaves them selected, though SelectedSegment moves to this segment.
				selected.Add(segment);
				selectedSegment = segment;
			}
			else
			{
				selected.Remove(segment);
				if (selectedSegment == segment)
				{
					selectedSegment = -1;
				}
			}
		}

		public bool IsSelectedForSegment(int segment) { return selected.Contains(segment); }
	}

	/// <summary>A combo box fed by its data source (numberOfItemsInComboBox:, comboBox:objectValueForItemAtIndex:).</summary>
	public class NSComboBox : NSTextField
	{
		public NSComboBox() { IndexOfSelectedItem = -1; }

		public Id DataSource { get; set; }

		public int IndexOfSelectedItem { get; private set; }

		public int NumberOfItems
		{
			get { return Native.ToInt(Native.Ask(DataSource, "numberOfItemsInComboBox:", this)); }
		}

		public Id ItemObjectValueAtIndex(int index)
		{
			return Native.Ask(DataSource, "comboBox:objectValueForItemAtIndex:", this, (NSInteger)index) as Id;
		}

		/// <summary>
		/// This is empty here because NumberOfItems and ItemObjectValueAtIndex ask the data source
		/// on every call, so there is no cached list to refresh.
		/// </summary>
		public void ReloadData() { }

		/// <summary>Selects the item and shows its text (-1 deselects); the delegate is told only by a user's choice.</summary>
		public void SelectItemAtIndex(int index)
		{
			IndexOfSelectedItem = index;
			if (index >= 0 && index < NumberOfItems)
			{
				Id item = ItemObjectValueAtIndex(index);
				StringValue = new NSString(item == null ? string.Empty : item.ToString());
			}
		}
	}

	public class NSMenuItem : NSObject
	{
		public NSMenuItem() { IsEnabled = true; }

		public Id Target { get; set; }

		public IntPtr Action { get; set; }

		public bool IsEnabled { get; set; }
	}

	/// <summary>Helpers for talking to delegates and data sources.</summary>
	internal static class Native
	{
		/// <summary>Sends a selector when the object answers it; null otherwise.</summary>
		public static object Ask(Id target, string selector, params object[] args)
		{
			return ObjectiveCRuntime.RespondsTo(target, selector) ? ObjectiveCRuntime.Send(target, selector, args) : null;
		}

		public static bool SendAction(IntPtr action, Id target, Id sender)
		{
			string selector = ObjectiveCRuntime.Selector(action);
			if (selector == null)
			{
				return false;
			}
			if (target == null)
			{
				target = NSApplication.SharedApplication.Delegate;
			}
			if (!ObjectiveCRuntime.RespondsTo(target, selector))
			{
				return false;
			}
			ObjectiveCRuntime.Send(target, selector, sender);
			return true;
		}

		public static int ToInt(object value)
		{
			if (value == null)
			{
				return 0;
			}
			if (value is NSInteger)
			{
				return (NSInteger)value;
			}
			return Convert.ToInt32(value);
		}

		public static bool ToBool(object value, bool otherwise)
		{
			if (value == null)
			{
				return otherwise;
			}
			return Convert.ToBoolean(value);
		}
	}
}
