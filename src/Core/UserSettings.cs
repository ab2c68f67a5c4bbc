/*
 * Keeps the installed style collections and the user's display choices, and persists those choices
 * in Preferences.xml beside the collection files. Load reads the XML, falls back to defaults when
 * it is missing or unreadable, can reread the collection files, and then sets each collection's
 * Enabled flag from its matching element. Save writes the current values and every collection's id
 * and enabled flag back. EnabledCollections is what the search dictionary is built from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PrivoLix.StyleGuard.Core
{
	/// <summary>
	/// The installed collections and the user's choices. Preferences.xml, beside the collections:
	/// &lt;Preferences showInformational= showIssues= importance=&gt;&lt;Collection id= enabled= /&gt;...
	/// </summary>
	public static class UserSettings
	{
		static List<StyleCollection> collections = new List<StyleCollection>();

		public static bool ShowInformational { get; set; }
		public static bool ShowIssues { get; set; } = true;
		/// <summary>Styles below this importance are left out; 1 is the lowest.</summary>
		public static int Importance { get; set; } = 1;

		/// <summary>The collection files in StylesPath read at the last Load(true), ordered by collection name.</summary>
		public static List<StyleCollection> AllUserStyleCollections
		{
			get { return collections; }
		}

		public static IEnumerable<StyleCollection> EnabledCollections
		{
			// A collection counts only when it is both Activated and Enabled; ToList returns a
			// separate list, so callers do not enumerate the shared field directly.
			get { return collections.Where(c => c.Activated && c.Enabled).ToList(); }
		}

		static string PreferencesFile
		{
			get { return Path.Combine(StyleGuardSystem.StylesPath, "Preferences.xml"); }
		}

		/// <summary>Writes Preferences.xml (every caller passes reloadCollections false).</summary>
		public static void Save(bool reloadCollections)
		{
			try
			{
				new XElement("Preferences",
					new XAttribute("showInformational", ShowInformational),
					new XAttribute("showIssues", ShowIssues),
					new XAttribute("importance", Importance),
					collections.Select(c => new XElement("Collection", new XAttribute("id", c.ID), new XAttribute("enabled", c.Enabled)))
				).Save(PreferencesFile);
			}
			catch (Exception ex)
			{
				Console.WriteLine("[ERROR] UserSettings.Save failed. " + ex.Message);
			}
		}

		/// <summary>Reads Preferences.xml (defaults when missing); with reloadCollections, also rereads the collection files.</summary>
		public static void Load(bool reloadCollections)
		{
			XElement prefs = null;
			try
			{
				if (File.Exists(PreferencesFile))
					prefs = XDocument.Load(PreferencesFile).Root;
			}
			catch (Exception ex)
			{
				Console.WriteLine("[ERROR] UserSettings.Load: Preferences.xml unreadable. " + ex.Message);
			}
			// Each attribute falls back to its default when the file, the root or the attribute
			// itself is absent.
			ShowInformational = (bool?)prefs?.Attribute("showInformational") ?? false;
			ShowIssues = (bool?)prefs?.Attribute("showIssues") ?? true;
			Importance = (int?)prefs?.Attribute("importance") ?? 1;

			// Without reloadCollections the existing list is kept and only its Enabled flags are
			// refreshed.
			if (reloadCollections)
				collections = ReadCollections();
			foreach (StyleCollection c in collections)
			{
				// Collections are matched by their ID in string form; a collection with no element
				// in the file is enabled.
				XElement e = prefs?.Elements("Collection").FirstOrDefault(x => (string)x.Attribute("id") == c.ID.ToString());
				c.Enabled = (bool?)e?.Attribute("enabled") ?? true;
			}
		}

		static List<StyleCollection> ReadCollections()
		{
			List<StyleCollection> list = new List<StyleCollection>();
			if (!Directory.Exists(StyleGuardSystem.StylesPath))
				return list;
			foreach (string file in Directory.GetFiles(StyleGuardSystem.StylesPath))
			{
				string ext = Path.GetExtension(file).ToLowerInvariant();
				// Extensions are compared in lower case, so ".StyleGuard" also matches; a file
				// that throws while loading is logged and skipped, and the rest still load.
				if (ext != ".styleguard" && ext != ".sgcollection")
					continue;
				try
				{
					list.Add(StyleCollection.Load(file, StyleGuardSystem.Store));
				}
				catch (Exception ex)
				{
					Console.WriteLine("[ERROR] Cannot read style collection {0}: {1}", file, ex.Message);
				}
			}
			Console.WriteLine("[INFO] Loaded {0} style collection(s) from {1}", list.Count, StyleGuardSystem.StylesPath);
			// Sorting by name makes the list independent of the directory's file order.
			return list.OrderBy(c => c.Name).ToList();
		}
	}
}
