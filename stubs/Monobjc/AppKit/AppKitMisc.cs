// Stand-in for the rest of AppKit the program uses: NSImage, NSColor, NSFont, NSRectFill, text layout
// (NSTextStorage, NSTextContainer, NSLayoutManager), NSPasteboard and NSWorkspace. Images hold their
// file, drawing and text layout do nothing, the pasteboard holds a string, and the workspace lists Word
// while the Word stand-in runs.
using System.IO;
using Monobjc.Foundation;

namespace Monobjc.AppKit
{
	public class NSImage : NSObject
	{
		/// <summary>The image in a file; null for a missing path or file.</summary>
		public static NSImage ImageFromFile(NSString path)
		{
			return (path == null || !File.Exists(path)) ? null : new NSImage { Path = path };
		}

		public NSString Path { get; private set; }

		public void DrawInRectFromRectOperationFraction(NSRect destRect, NSRect srcRect, NSCompositingOperation operation, float delta) { }

		public override string ToString()
		{
			return Path == null ? "image" : System.IO.Path.GetFileName(Path);
		}
	}

	public enum NSCompositingOperation
	{
		NSCompositeSourceOver = 2
	}

	public class NSColor : NSObject
	{
		public static NSColor ClearColor
		{
			get { return new NSColor(); }
		}

		public void Set() { }
	}

	public class NSFont : NSObject
	{
		public static NSFont SystemFontOfSize(float size)
		{
			return new NSFont();
		}
	}

	public static class AppKitFramework
	{
		public static void NSRectFill(NSRect rect) { }
	}

	public static class NSAttributedString_AppKitAdditions
	{
		public static readonly NSString NSFontAttributeName = new NSString("NSFont");
	}

	/// <summary>Text layout: what Util.heightForStringDrawing needs, which nothing calls.</summary>
	public class NSTextStorage : NSObject
	{
		public NSTextStorage(NSString text) { }

		public int Length
		{
			get { return 0; }
		}

		public void AddLayoutManager(NSLayoutManager manager) { }

		public void AddAttributeValueRange(NSString name, Id value, NSRange range) { }
	}

	public class NSTextContainer : NSObject
	{
		public NSTextContainer(NSSize size) { }

		public double LineFragmentPadding { get; set; }
	}

	public class NSLayoutManager : NSObject
	{
		public void AddTextContainer(NSTextContainer textContainer) { }

		public NSRange GlyphRangeForTextContainer(NSTextContainer textContainer)
		{
			return new NSRange();
		}

		public NSRect UsedRectForTextContainer(NSTextContainer textContainer)
		{
			return NSRect.NSZeroRect;
		}
	}

	/// <summary>The general pasteboard: holds one string.</summary>
	public class NSPasteboard : NSObject
	{
		public static readonly NSString NSStringPboardType = new NSString("NSStringPboardType");

		static readonly NSPasteboard general = new NSPasteboard();

		NSString text;

		public static NSPasteboard GeneralPasteboard
		{
			get { return general; }
		}

		public int DeclareTypesOwner(NSArray types, Id owner)
		{
			lock (this) { text = null; }
			return 1;
		}

		public bool SetStringForType(NSString value, NSString dataType)
		{
			lock (this) { text = value; }
			return true;
		}

		public NSString StringForType(NSString dataType)
		{
			lock (this) { return text; }
		}
	}

	/// <summary>The running applications: this program, and Word while the Word stand-in runs.</summary>
	public class NSWorkspace : NSObject
	{
		const string KeyBundleIdentifier = "NSApplicationBundleIdentifier";
		const string KeyName = "NSApplicationName";

		static readonly NSWorkspace shared = new NSWorkspace();

		public static NSWorkspace SharedWorkspace
		{
			get { return shared; }
		}

		static NSDictionary Application(string bundleId, string name)
		{
			NSMutableDictionary app = new NSMutableDictionary();
			app.SetObjectForKey(new NSString(bundleId), new NSString(KeyBundleIdentifier));
			app.SetObjectForKey(new NSString(name), new NSString(KeyName));
			return app;
		}

		static NSDictionary Word
		{
			get { return Application("com.microsoft.Word", "Microsoft Word"); }
		}

		static NSDictionary Self
		{
			get { return Application("com.privolix.StyleGuard", "StyleGuard"); }
		}

		public NSArray LaunchedApplications
		{
			get { return Monobjc.Word.WordApplication.IsRunning ? NSArray.ArrayWithObjects(Self, Word) : NSArray.ArrayWithObject(Self); }
		}

		public NSDictionary ActiveApplication
		{
			get { return Monobjc.Word.WordApplication.IsRunning ? Word : Self; }
		}

		/// <summary>No browser here: the address is printed.</summary>
		public bool OpenURL(NSURL url)
		{
			StandInConsole.Out.WriteLine("[workspace] open {0}", url);
			return true;
		}
	}
}

namespace Monobjc.AppKit
{
	/// <summary>Objects loaded from a nib that want awakeFromNib.</summary>
	public interface INSNibAwaking
	{
		void AwakeFromNib();
	}
}
