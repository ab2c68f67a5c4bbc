// Stand-in for Foundation's NSURL, NSURLRequest and NSError.
using System;

namespace Monobjc.Foundation
{
	public class NSURL : NSObject
	{
		readonly string url;

		public NSURL() { url = string.Empty; }

		public NSURL(NSString url) { this.url = url ?? string.Empty; }

		public static NSURL URLWithString(NSString url)
		{
			return url == null ? null : new NSURL(url);
		}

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

		public bool IsFileURL
		{
			get { return url.StartsWith("file:", StringComparison.OrdinalIgnoreCase); }
		}

		public NSString Path
		{
			get
			{
				Uri uri;
				return Uri.TryCreate(url, UriKind.Absolute, out uri) ? new NSString(uri.IsFile ? uri.LocalPath : uri.AbsolutePath) : null;
			}
		}

		public override bool Equals(object obj)
		{
			NSURL other = obj as NSURL;
			return other != null && other.url == url;
		}

		public override int GetHashCode() { return url.GetHashCode(); }

		public override string ToString() { return url; }
	}

	public class NSURLRequest : NSObject
	{
		public NSURLRequest() { }

		public NSURLRequest(NSURL url) { URL = url; }

		public static NSURLRequest RequestWithURL(NSURL url)
		{
			return new NSURLRequest(url);
		}

		public NSURL URL { get; private set; }
	}

	public class NSError : NSObject
	{
		public NSError() { }

		public NSError(NSString domain, int code, NSString localizedDescription)
		{
			Domain = domain;
			Code = code;
			LocalizedDescription = localizedDescription;
		}

		public NSString Domain { get; private set; }

		public int Code { get; private set; }

		public NSString LocalizedDescription { get; private set; }

		public override string ToString()
		{
			return string.Format("Error Domain={0} Code={1} \"{2}\"", Domain, Code, LocalizedDescription);
		}
	}
}
