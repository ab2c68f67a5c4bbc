using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace PrivoLix.StyleGuard.Core
{
	/// <summary>
	/// Entry point of the core: keeps the store, knows the folders and the vendor website.
	/// </summary>
	public static class StyleGuardSystem
	{
		/// <summary>Password of encrypted entries in collection files.</summary>
		public const string ZipPassword = "PrivoLix.StyleGuard.Collection";

		static IStore store;

		internal static IStore Store
		{
			get { return store; }
		}

		/// <summary>The vendor website: STYLEGUARD_WEBSITE, or the vendor's own address.</summary>
		public static string Website
		{
			get { return (Environment.GetEnvironmentVariable("STYLEGUARD_WEBSITE") ?? "https://www.vendor-site.example").TrimEnd('/'); }
		}

		/// <summary>The Data folder (store key "DataPath").</summary>
		public static string DataPath
		{
			get { return store == null ? null : store.GetStoredValue("DataPath"); }
		}

		/// <summary>Where the collection files and Preferences.xml lie: DataPath's parent.</summary>
		public static string StylesPath
		{
			get { return DataPath == null ? null : Path.GetDirectoryName(DataPath.TrimEnd('/', '\\')); }
		}

		/// <summary>Format string for the match detail view (Data/SuggestionTemplate.html).</summary>
		public static string SuggestionTemplate
		{
			get { return File.ReadAllText(Path.Combine(DataPath, "SuggestionTemplate.html")); }
		}

		/// <summary>
		/// Keeps the store (the key and the chooser have no use here); with loadCollections reads
		/// the settings and collections. keepIgnored false starts a new session: rules ignored so
		/// far count again.
		/// </summary>
		public static void Init(string key, IStore dataStore, IFileChooser chooser, bool loadCollections, bool keepIgnored = true)
		{
			store = dataStore;
			if (!keepIgnored)
				StyleRule.ForgetIgnored();
			if (loadCollections)
				UserSettings.Load(true);
			ProcessDocument.ClearDictionary();
			Console.WriteLine("[INFO] StyleGuardSystem initialized: StylesPath = {0}", StylesPath);
		}

		public static void StoreValue(string name, string value)
		{
			store.StoreValue(name, value);
		}

		/// <summary>The style reference page: the style and its rules (its one caller passes no title, css path, category or selected rule).</summary>
		public static string StyleToHtml(Style style, string title, string cssPath, RuleCategory category, StyleRule selectedRule, bool bodyOnly)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("<h2 class='stylename'>{0}</h2><div class='styleinfo'>{1} &middot; {2}</div><div class='description'>{3}</div><table class='rules'>",
				Html(style.Name), Html(style.ParentCollection.Name), Html(style.Category), style.FormattedDescription);
			foreach (StyleRule rule in style.Rules)
			{
				sb.AppendFormat("<tr class='rule'><td class='match'>{0}</td><td class='suggestion'>{1}</td><td class='note'>{2}</td></tr>",
					Html(rule.MatchExpression), rule.IsInformational || string.IsNullOrEmpty(rule.Suggestion) ? "Follow usage guideline" : Html(rule.Suggestion),
					Html(rule.AdditionalDescription));
			}
			return string.Format("<html xmlns='http://www.w3.org/1999/xhtml'><head><link href='{0}/styles.css' rel='stylesheet' type='text/css' /></head><body>{1}</table></body></html>",
				DataPath, sb);
		}

		/// <summary>Text of a Word comment for a match of the style's rule matchExpression.</summary>
		public static string CreateWordComment(Style style, string matchExpression, string suggestion)
		{
			StyleRule rule = style.Rules.FirstOrDefault(r => r.MatchExpression == matchExpression);
			StringBuilder sb = new StringBuilder("StyleGuard - " + style.Name + ": ");
			sb.Append(string.IsNullOrEmpty(suggestion) ? "Follow usage guideline." : "Consider \"" + suggestion + "\".");
			if (rule != null && !string.IsNullOrEmpty(rule.AdditionalDescription))
				sb.Append(" " + rule.AdditionalDescription);
			if (!string.IsNullOrEmpty(style.Description))
				sb.Append(" " + style.Description);
			return sb.ToString();
		}

		/// <summary>
		/// The vendor site's activation page for a collection: Website/activate.aspx?id=ID, with
		/// includeMachine &amp;machine=this machine's name, with manual &amp;manual=1 (result shown for copying).
		/// </summary>
		public static string GetActivationTokenUrl(Guid id, bool includeMachine, bool manual)
		{
			return Website + "/activate.aspx?id=" + id
				+ (includeMachine ? "&machine=" + Uri.EscapeDataString(Environment.MachineName) : string.Empty)
				+ (manual ? "&manual=1" : string.Empty);
		}

		/// <summary>
		/// Asks Website/download/version.txt for the newest version. Newer than clientVersion:
		/// stores "UpdateMessage"; otherwise deletes it. A failed request changes nothing.
		/// </summary>
		public static void CheckVersion(string clientVersion)
		{
			try
			{
				string answer;
				using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
					answer = http.GetStringAsync(Website + "/download/version.txt").GetAwaiter().GetResult().Trim();
				Version latest = ParseVersion(answer), current = ParseVersion(clientVersion);
				if (latest == null || current == null)
				{
					Console.WriteLine("[ERROR] CheckVersion: cannot compare \"{0}\" with \"{1}\".", answer, clientVersion);
					return;
				}
				if (latest > current)
				{
					store.StoreValue("UpdateMessage", string.Format("A new version of StyleGuard ({0}) is available. You are using version {1}.",
						WebUtility.HtmlEncode(answer), WebUtility.HtmlEncode(clientVersion)));
				}
				else
				{
					store.DeleteValue("UpdateMessage");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("[ERROR] CheckVersion failed. " + ex.Message);
			}
		}

		static Version ParseVersion(string text)
		{
			Version v;
			if (string.IsNullOrEmpty(text) || !Version.TryParse(text.Contains('.') ? text : text + ".0", out v))
				return null;
			return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
		}

		static string Html(string text)
		{
			return WebUtility.HtmlEncode(text ?? string.Empty);
		}
	}
}
