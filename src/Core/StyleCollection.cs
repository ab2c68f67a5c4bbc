/*
 * Reads a collection file from its zip (opened with StyleGuardSystem.ZipPassword) and writes a
 * license back into it. Load parses dictionary.xml into the collection's fields, category flags,
 * styles and compiled rules, then extracts the logo and decides Activated. A free collection
 * (LicenseLengthInDays <= 0) is activated outright. A paid one needs license.xml, whose code must
 * match the store's value under the file name and whose expiry must be absent or still ahead.
 * Activate writes that license.xml, and EnabledStyles filters AllStyles against CategoryList and
 * UserSettings.Importance each time it is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Ionic.Zip;

namespace PrivoLix.StyleGuard.Core
{
	/// <summary>
	/// A style collection file (.styleguard): a zip, entries possibly encrypted with
	/// StyleGuardSystem.ZipPassword, holding dictionary.xml and, once activated, license.xml.
	/// </summary>
	public class StyleCollection
	{
		/// <summary>
		/// Used both to write and to read the expiry. It has no zone part, so Load treats the text
		/// as UTC.
		/// </summary>
		const string DateFormat = "yyyy-MM-ddTHH:mm:ss";

		public Guid ID { get; set; }
		public string Name { get; set; }
		public string Version { get; set; }
		public string Author { get; set; }
		public string Description { get; set; }
		public double Price { get; set; }
		/// <summary>0: free, no activation needed.</summary>
		public int LicenseLengthInDays { get; set; }
		public string Logo { get; set; }
		/// <summary>The logo extracted from the file, or the default book image.</summary>
		public string LogoFileRuntime { get; set; }
		public string PurchaseURL { get; set; }
		/// <summary>Full path of the collection file.</summary>
		public string FileName { get; set; }
		/// <summary>DateTime.MinValue: never expires.</summary>
		public DateTime ExpirationDate { get; set; }
		/// <summary>Activation code that Activate() writes into license.xml.</summary>
		public string ActivationParameter { get; set; }
		public bool Activated { get; set; }
		public bool Enabled { get; set; }
		/// <summary>Category name to enabled flag; holds every category a style names.</summary>
		public Dictionary<string, bool> CategoryList { get; } = new Dictionary<string, bool>();
		public List<Style> AllStyles { get; } = new List<Style>();

		/// <summary>Styles whose category is enabled and importance not below the setting.</summary>
		public IEnumerable<Style> EnabledStyles
		{
			// The CategoryList lookup cannot miss for a loaded collection, because ReadDictionary
			// adds every style's category. A style of importance 2 is dropped when the setting is
			// 3.
			get { return AllStyles.Where(s => CategoryList[s.Category] && s.Importance >= UserSettings.Importance); }
		}

		public static StyleCollection Load(string fileName, IStore store)
		{
			// A full path keeps Activate on the same file even if the working directory changes
			// later.
			StyleCollection sc = new StyleCollection { FileName = Path.GetFullPath(fileName), Enabled = true };
			XElement license = null;
			using (ZipFile zip = ZipFile.Read(fileName))
			{
				zip.Password = StyleGuardSystem.ZipPassword;
				// The zip indexer gives null for an absent entry, so only dictionary.xml is
				// required; license.xml and the logo are optional.
				if (zip["dictionary.xml"] == null)
					throw new InvalidDataException("dictionary.xml missing in " + fileName);
				// This must run first, because it sets Logo and ID, which the logo step below
				// uses.
				sc.ReadDictionary(ReadXml(zip["dictionary.xml"]));
				if (zip["license.xml"] != null)
					license = ReadXml(zip["license.xml"]);
				if (!string.IsNullOrEmpty(sc.Logo) && zip[sc.Logo] != null)
				{
					// One folder per collection ID, so two collections whose logo entries share a
					// name don't overwrite each other.
					string folder = Path.Combine(Path.GetTempPath(), "StyleGuard", "Logos", sc.ID.ToString());
					zip[sc.Logo].Extract(folder, ExtractExistingFileAction.OverwriteSilently);
					sc.LogoFileRuntime = Path.Combine(folder, sc.Logo);
				}
			}
			// Without a DataPath, a collection with no logo keeps LogoFileRuntime null.
			if (string.IsNullOrEmpty(sc.LogoFileRuntime) && StyleGuardSystem.DataPath != null)
				sc.LogoFileRuntime = Path.Combine(StyleGuardSystem.DataPath, "Images", "Book45.png");

			// A missing or unparsable expiry stays MinValue, meaning it never expires. For
			// example, the empty expires="" that Activate writes for MinValue fails TryParseExact
			// and lands here.
			sc.ExpirationDate = DateTime.MinValue;
			// A paid collection with no license.xml keeps Activated false, its default.
			if (sc.LicenseLengthInDays <= 0)
			{
				sc.Activated = true;
			}
			else if (license != null)
			{
				DateTime expires;
				if (DateTime.TryParseExact((string)license.Attribute("expires"), DateFormat, CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expires))
					sc.ExpirationDate = expires;
				string code = (string)license.Attribute("code");
				// The key is the file name alone, not the full path. With no store, stored is null
				// and the check fails.
				string stored = store == null ? null : store.GetStoredValue(Path.GetFileName(sc.FileName));
				// For example, code "AB12" with stored "ab12" and no expiry gives true; the same
				// codes with an expiry in the past give false.
				sc.Activated = !string.IsNullOrEmpty(code) && string.Equals(code, stored, StringComparison.OrdinalIgnoreCase)
					&& (sc.ExpirationDate == DateTime.MinValue || sc.ExpirationDate > DateTime.UtcNow);
			}
			return sc;
		}

		/// <summary>
		/// Writes license.xml (ActivationParameter and ExpirationDate) into the collection file.
		/// The collection counts as activated once the same code is stored under its file name.
		/// </summary>
		public void Activate()
		{
			XElement license = new XElement("License",
				new XAttribute("code", ActivationParameter ?? string.Empty),
				new XAttribute("expires", ExpirationDate == DateTime.MinValue ? string.Empty : ExpirationDate.ToString(DateFormat, CultureInfo.InvariantCulture)));
			using (ZipFile zip = ZipFile.Read(FileName))
			{
				zip.Password = StyleGuardSystem.ZipPassword;
				zip.UpdateEntry("license.xml", license.ToString());
				zip.Save();
			}
			// This does not consult the store, whereas Load does on the next read.
			Activated = !string.IsNullOrEmpty(ActivationParameter) && (ExpirationDate == DateTime.MinValue || ExpirationDate > DateTime.UtcNow);
			Enabled = true;
			Console.WriteLine("[INFO] License written to {0}", FileName);
		}

		/// <summary>
		/// The cast of a missing "id" attribute throws, both here and on each Rule, so Load fails.
		/// Name and Version may stay null.
		/// </summary>
		void ReadDictionary(XElement root)
		{
			Name = (string)root.Attribute("name");
			Version = (string)root.Attribute("version");
			Author = (string)root.Attribute("author") ?? string.Empty;
			Description = (string)root.Attribute("description") ?? string.Empty;
			Price = (double?)root.Attribute("price") ?? 0;
			LicenseLengthInDays = (int?)root.Attribute("license") ?? 0;
			Logo = (string)root.Attribute("logo") ?? string.Empty;
			PurchaseURL = (string)root.Attribute("purchaseUrl") ?? string.Empty;
			ID = (Guid)root.Attribute("id");
			foreach (XElement cat in root.Elements("Category"))
				CategoryList[(string)cat.Attribute("name") ?? string.Empty] = (bool?)cat.Attribute("enabled") ?? true;
			foreach (XElement st in root.Elements("Style"))
			{
				Style style = new Style
				{
					ParentCollection = this,
					SourceID = (string)st.Attribute("id") ?? string.Empty,
					Name = (string)st.Attribute("name") ?? string.Empty,
					Category = (string)st.Attribute("category") ?? string.Empty,
					Importance = (int?)st.Attribute("importance") ?? 1,
					Description = (string)st.Attribute("description") ?? string.Empty
				};
				// Categories a style names without a Category element start enabled.
				if (!CategoryList.ContainsKey(style.Category))
					CategoryList[style.Category] = true;
				foreach (XElement ru in st.Elements("Rule"))
				{
					StyleRule rule = new StyleRule
					{
						ID = (Guid)ru.Attribute("id"),
						ParentStyle = style,
						MatchExpression = (string)ru.Attribute("match") ?? string.Empty,
						Suggestion = (string)ru.Attribute("suggestion") ?? string.Empty,
						IsInformational = (bool?)ru.Attribute("informational") ?? false,
						IsIssue = (bool?)ru.Attribute("issue") ?? false,
						AdditionalDescription = (string)ru.Attribute("description") ?? string.Empty
					};
					RuleCategory category;
					// The parse ignores case, so "usage" gives Usage; a missing or unknown value
					// gives Undetermined.
					rule.Category = Enum.TryParse((string)ru.Attribute("category"), true, out category) ? category : RuleCategory.Undetermined;
					// Compiled once per load. An invalid pattern throws here and aborts the whole
					// collection.
					rule.Regex = new Regex(rule.MatchExpression);
					style.Rules.Add(rule);
				}
				AllStyles.Add(style);
			}
		}

		static XElement ReadXml(ZipEntry entry)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				entry.Extract(ms);
				// Extract leaves the stream at its end, so it is rewound before parsing.
				ms.Position = 0;
				return XDocument.Load(ms).Root;
			}
		}
	}
}
