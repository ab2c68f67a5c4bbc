// Stand-in for Foundation's NSURL, NSURLRequest and NSError.
using System;

namespace Monobjc.Foundation
{
	public class NSURL : NSObject
	{
		readonly string url;

		public NSURL(NSString url) { this.url = url ?? string.Empty; }

		/// <summary>A file: URL for the path; an existing folder gets a trailing slash, as in Cocoa.</summary>
		public static NSURL FileURLWithPath(NSString path)
		{
			if (path == null)
			{
				return null;
			}
			string full = System.IO.Path.GetFullPath(path);
			if (System.IO.Directory.Exists(full) && !full.EndsWith("/"))
			{
				full += "/";
			}
			return new NSURL(new NSString(new Uri(full).AbsoluteUri));
		}

		public NSString AbsoluteString
		{
			get { return new NSString(url); }
		}

		public override string ToString() { return url; }
	}

	public class NSURLRequest : NSObject
	{
		public NSURLRequest(NSURL url) { URL = url; }

		public NSURL URL { get; private set; }
	}

	public class NSError : NSObject { }
}
