// Stand-in for WebKit (WebView, WebFrame, DOMDocument/DOMElement/DOMHTMLElement, WebScriptObject,
// WebPolicyDelegate, IWebPolicyDecisionListener): a web view holds the HTML of its page, tells its
// frame-load delegate when a load finishes or fails, fetches requested pages over HTTP and answers DOM
// questions from the held HTML with simple patterns. There is no script engine.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Monobjc.AppKit;
using Monobjc.Foundation;

namespace Monobjc.WebKit
{
	public class WebView : NSView
	{
		public WebView()
		{
			MainFrame = new WebFrame { WebView = this };
			WindowScriptObject = new WebScriptObject();
		}

		public Id FrameLoadDelegate { get; set; }

		public WebFrame MainFrame { get; private set; }

		public WebScriptObject WindowScriptObject { get; private set; }

		/// <summary>The address of the page (the base URL of loaded HTML); null before any load.</summary>
		public NSString MainFrameURL
		{
			get { return MainFrame.URL; }
		}

		public DOMDocument MainFrameDocument
		{
			get { return MainFrame.DOMDocument; }
		}

		public void StopLoading(Id sender)
		{
			MainFrame.StopLoading();
		}

		/// <summary>No script engine: nothing runs and the result is empty.</summary>
		public NSString StringByEvaluatingJavaScriptFromString(NSString script)
		{
			return new NSString(string.Empty);
		}
	}

	public class WebFrame : NSObject
	{
		static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

		readonly object gate = new object();
		CancellationTokenSource pending;
		string html;

		public WebFrame() { }

		public WebView WebView { get; internal set; }

		public NSString URL { get; private set; }

		/// <summary>The HTML the frame holds (null before any load).</summary>
		public string HTML
		{
			get { lock (gate) { return html; } }
			internal set { lock (gate) { html = value; } }
		}

		public DOMDocument DOMDocument
		{
			get { return HTML == null ? null : new DOMDocument(this); }
		}

		/// <summary>Keeps the HTML, takes the base URL as the page address and tells the delegate the load finished.</summary>
		public void LoadHTMLStringBaseURL(NSString htmlString, NSURL baseURL)
		{
			StopLoading();
			HTML = (string)htmlString ?? string.Empty;
			URL = baseURL == null ? new NSString("about:blank") : baseURL.AbsoluteString;
			NSThread.PostToMainThread(() => Tell("webView:didFinishLoadForFrame:", WebView, this));
		}

		/// <summary>Fetches the page in the background; success keeps it, failure tells didFailProvisionalLoad.</summary>
		public void LoadRequest(NSURLRequest request)
		{
			StopLoading();
			CancellationTokenSource cancel = new CancellationTokenSource();
			lock (gate) { pending = cancel; }
			string address = request.URL == null ? string.Empty : (string)request.URL.AbsoluteString;
			Task.Run(async () =>
			{
				string page = null;
				string error = null;
				try
				{
					using (HttpResponseMessage response = await http.GetAsync(new Uri(address), cancel.Token))
					{
						response.EnsureSuccessStatusCode();
						page = await response.Content.ReadAsStringAsync();
					}
				}
				catch (Exception ex)
				{
					error = ex.Message;
				}
				NSThread.PostToMainThread(() =>
				{
					lock (gate)
					{
						if (cancel.IsCancellationRequested)
						{
							return;
						}
						pending = null;
					}
					if (error == null)
					{
						HTML = page;
						URL = new NSString(address);
						Tell("webView:didFinishLoadForFrame:", WebView, this);
					}
					else
					{
						Console.WriteLine("[ERROR] WebFrame.LoadRequest {0}: {1}", address, error);
						Tell("webView:didFailProvisionalLoadWithError:forFrame:", WebView, new NSError(), this);
					}
				});
			});
		}

		public void StopLoading()
		{
			lock (gate)
			{
				if (pending != null)
				{
					pending.Cancel();
					pending = null;
				}
			}
		}

		void Tell(string selector, params object[] args)
		{
			Id target = WebView == null ? null : WebView.FrameLoadDelegate;
			if (ObjectiveCRuntime.RespondsTo(target, selector))
			{
				ObjectiveCRuntime.Send(target, selector, args);
			}
		}
	}

	/// <summary>The document of a frame, read from (and, for the body, written into) the frame's HTML.</summary>
	public class DOMDocument : NSObject
	{
		const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		internal DOMDocument(WebFrame frame) { Frame = frame; }

		internal WebFrame Frame { get; private set; }

		public NSString Title
		{
			get
			{
				Match m = Regex.Match(Frame.HTML ?? string.Empty, "<title[^>]*>(.*?)</title>", Options);
				return new NSString(m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : string.Empty);
			}
		}

		public DOMHTMLElement Body
		{
			get { return Frame.HTML == null ? null : new DOMHTMLElement { Document = this }; }
		}

		public DOMElement GetElementById(NSString elementId)
		{
			string pattern = "<\\w+\\b[^>]*\\sid\\s*=\\s*([\"']?)" + Regex.Escape((string)elementId ?? string.Empty) + "\\1[\\s/>][^>]*>?";
			Match m = Regex.Match(Frame.HTML ?? string.Empty, pattern, Options);
			return m.Success ? new DOMElement { Tag = m.Value } : null;
		}

		/// <summary>The body's inner HTML, up to its last closing body tag (the whole page when it has no body element).</summary>
		internal string BodyHTML
		{
			get
			{
				Match m = BodyMatch();
				return m.Success ? m.Groups[2].Value : Frame.HTML;
			}
			set
			{
				Match m = BodyMatch();
				string page = Frame.HTML ?? string.Empty;
				Frame.HTML = m.Success ? page.Substring(0, m.Groups[2].Index) + value + page.Substring(m.Groups[2].Index + m.Groups[2].Length) : value;
			}
		}

		Match BodyMatch()
		{
			return Regex.Match(Frame.HTML ?? string.Empty, "(<body\\b[^>]*>)(.*(?=</body\\s*>)|.*$)", Options);
		}
	}

	public class DOMElement : NSObject
	{
		public DOMElement() { }

		/// <summary>The element's start tag as written in the page.</summary>
		internal string Tag { get; set; }

		/// <summary>The attribute's value (any case of its name); empty when the element lacks it.</summary>
		public NSString GetAttribute(NSString name)
		{
			string pattern = "\\s" + Regex.Escape((string)name ?? string.Empty) + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))";
			Match m = Regex.Match(Tag ?? string.Empty, pattern, RegexOptions.IgnoreCase);
			string value = !m.Success ? string.Empty : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
			return new NSString(WebUtility.HtmlDecode(value));
		}
	}

	public class DOMHTMLElement : DOMElement
	{
		public DOMHTMLElement() { }

		internal DOMDocument Document { get; set; }

		public NSString InnerHTML
		{
			get { return new NSString(Document.BodyHTML); }
			set { Document.BodyHTML = (string)value ?? string.Empty; }
		}
	}

	/// <summary>The page's window object: keeps the objects set on it (such as "external").</summary>
	public class WebScriptObject : NSObject
	{
		readonly Dictionary<string, Id> values = new Dictionary<string, Id>();

		public void SetValueForKey(Id value, NSString key)
		{
			lock (values) { values[(string)key ?? string.Empty] = value; }
		}

		public Id ValueForKey(NSString key)
		{
			lock (values)
			{
				Id value;
				return values.TryGetValue((string)key ?? string.Empty, out value) ? value : null;
			}
		}
	}

	public static class WebPolicyDelegate
	{
		public static readonly NSString WebActionOriginalURLKey = new NSString("WebActionOriginalURLKey");
	}

	public interface IWebPolicyDecisionListener
	{
		void Use();

		void Ignore();
	}
}
