// Style reference and collections: the program driven by the console, the vendor site
// stand-in (stubs/vendor-site/serve.py) served on a loopback port the test picks.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Ionic.Zip;
using Xunit;

namespace StyleGuard.Tests
{
	/// <summary>
	/// Shares the "Program" collection so these tests never run beside the checking tests.
	/// </summary>
	[Xunit.Collection("Program")]
	public class CollectionTests
	{
		/// <summary>
		/// The match view's text when Word has no document; waiting for it shows the program has
		/// drawn its views.
		/// </summary>
		const string NoDocument = "No Microsoft Word document is currently active.";
		/// <summary>
		/// Ids passed to the page's external calls; ProId has to be the id inside Pro's
		/// dictionary.xml, which one test replaces to make a second collection.
		/// </summary>
		const string ApId = "6f1d2c3a-0b5e-4c1a-9d7e-1a2b3c4d5e60";
		const string ProId = "3c9e7b52-8d41-4f0a-b6e2-7a1d9c0e5f21";
		/// <summary>
		/// A collection of one style whose rule matches the whole word zeal and suggests eagerness;
		/// tests expect it listed as Extra with a single row, zeal.
		/// </summary>
		const string Extra = "<Styles name='Extra' version='1.0' id='44444444-4444-4444-4444-444444444444' license='0'>"
			+ "<Style id='EX-1' name='zeal' importance='2' description='Extra style.'>"
			+ "<Rule id='44444444-0000-0000-0000-000000000001' match='\\bzeal\\b' suggestion='eagerness' /></Style></Styles>";

		/// <summary>
		/// The core's zip password, needed to read dictionary.xml and license.xml inside an
		/// installed collection.
		/// </summary>
		static readonly string Password = PrivoLix.StyleGuard.Core.StyleGuardSystem.ZipPassword;

		static string Root
		{
			// Five folders above the test's base directory; the stubs folder is looked for under
			// it.
			get { return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..")); }
		}

		static string ProDictionary
		{
			get { return File.ReadAllText(Path.Combine(Root, "stubs", "vendor-site", "collections", "Pro", "dictionary.xml")); }
		}

		/// <summary>The collection list's row for one collection.</summary>
		static string Row(string list, string name)
		{
			// Splitting at each row's opening div leaves one piece per row, so the name check
			// picks only that row's cells; when no row matches, the whole list goes into the
			// failure message.
			foreach (string row in list.Split("<div id='div"))
			{
				if (row.Contains(">" + name + "</div>"))
				{
					return row;
				}
			}
			throw new Xunit.Sdk.XunitException("no row " + name + " in\n" + list);
		}

		/// <summary>Waits up to the given seconds for the condition.</summary>
		static void Until(Func<bool> condition, string what, int seconds = 30)
		{
			// Checks every 500 ms, so 30 seconds means at most 60 waits; the condition is checked
			// once more for the assert, so success on the last wait still passes.
			for (int i = 0; i < seconds * 2 && !condition(); i++)
			{
				Thread.Sleep(500);
			}
			Assert.True(condition(), what);
		}

		/// <summary>The vendor site stand-in on a free loopback port; its temporary files in a folder of its own.</summary>
		sealed class VendorSite : IDisposable
		{
			readonly Process process;
			/// <summary>
			/// A folder unique to this server, so parallel or leftover runs never share temporary
			/// files.
			/// </summary>
			readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sg-site-" + Guid.NewGuid().ToString("N"))).FullName;

			public VendorSite()
			{
				int port = ProgramRunner.FreePort();
				Url = "http://127.0.0.1:" + port;
				ProcessStartInfo info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
				info.ArgumentList.Add(Path.Combine(Root, "stubs", "vendor-site", "serve.py"));
				info.ArgumentList.Add(port.ToString());
				// Points the server's temporary files into that folder, which Dispose deletes.
				info.Environment["TMPDIR"] = temp;
				process = Process.Start(info);
				// Standard error is read in the background and dropped so a full pipe cannot stall
				// the server; from standard output only the first line is read.
				process.ErrorDataReceived += (sender, e) => { };
				process.BeginErrorReadLine();
				// The first line must name the URL; ReadLine gives null if the server ends first,
				// and the assert then shows the fallback message.
				Assert.Contains(Url, process.StandardOutput.ReadLine() ?? "(vendor site did not start)");
			}

			public string Url { get; private set; }

			public void Dispose()
			{
				// Kill and WaitForExit come before the delete so the process has ended when its
				// folder is removed.
				process.Kill();
				process.WaitForExit();
				process.Dispose();
				Directory.Delete(temp, true);
			}
		}

		[Fact]
		public void StyleReferenceSortsJumpsFiltersAndSwitchesCollection()
		{
			using (ProgramRunner app = new ProgramRunner())
			{
				app.ShowUntil("matchView", NoDocument);
				// Segment 1 is the style reference: seven styles sorted by name, one shown with
				// two names.
				app.Send("segment viewSegment 1");
				string rows = app.ShowUntil("refTable", "rows=7");
				Assert.Matches("0: alot\n.*1: literally\n.*2: months\n.*3: over, more than\n.*4: synergy\n.*5: toward\n.*6: utilize", rows);
				// Row 19 of the index table selects synergy, while row 2 is refused with a console
				// message.
				app.Send("row indexTable 19");
				Assert.Contains("* 4: synergy", app.Show("refTable"));
				Assert.Contains("synergy", app.Show("refDetail"));
				app.Send("row indexTable 2");
				app.WaitFor("row 2 of indexTable cannot be selected");
				// Searching SHORTER leaves only utilize; typing the empty literal clears the
				// filter back to seven rows.
				app.Send("type refSearch SHORTER");
				rows = app.Show("refTable");
				Assert.Contains("rows=1", rows);
				Assert.Contains("0: utilize", rows);
				app.Send("type refSearch \"\"");
				Assert.Contains("rows=7", app.Show("refTable"));
				// A source id jumps to its style and switches the view to segment 1; ShowAllStyles
				// with a name selects that style the same way.
				app.Send("js matchView external.ShowStyleBySourceID('', '', 'AP-006')");
				Assert.Contains("* 1:", app.Show("viewSegment"));
				Assert.Contains("* 5: toward", app.Show("refTable"));
				app.Send("js refDetail external.ShowAllStyles('', '', 'months')");
				Assert.Contains("* 2: months", app.Show("refTable"));
				// Opening Extra adds it as entry 1 of the collection combo; choosing it shows its
				// one style.
				app.Send("open " + ProgramRunner.WriteCollection(Path.Combine(app.Home, "Extra.styleguard"), Extra));
				app.ShowUntil("refCollection", "1: Extra");
				app.Send("combo refCollection 1");
				rows = app.Show("refTable");
				Assert.Contains("rows=1", rows);
				Assert.Contains("0: zeal", rows);
			}
		}

		[Fact]
		public void CollectionsListShowsInstalledAndAvailable()
		{
			using (VendorSite site = new VendorSite())
			using (ProgramRunner app = new ProgramRunner(website: site.Url))
			{
				// With the site running, AP is offered as an update and Pro as a download, its row
				// showing 365 and 49.99 from the site.
				app.Send("segment viewSegment 2");
				string list = app.ShowUntil("collectionListView", ">Pro</div>");
				Assert.Contains(">Update<", Row(list, "AP"));
				string pro = Row(list, "Pro");
				Assert.Contains(">Download<", pro);
				Assert.Contains(">365<", pro);
				Assert.Contains(">49.99<", pro);
				// Selecting the Pro row shows its description in the detail view.
				app.Send("js collectionListView external.SelectCollectionRow('Pro')");
				app.ShowUntil("refDetail", "Business and legal writing styles");
			}
		}

		[Fact]
		public void DisabledCollectionsMatchesGoAndComeBack()
		{
			using (ProgramRunner app = new ProgramRunner())
			{
				string doc = Path.Combine(app.Home, "doc.txt");
				// One utilize gives a match from AP to watch vanish and come back.
				File.WriteAllText(doc, "We utilize it.\n");
				app.Send("word open " + doc);
				app.ShowUntil("matchView", "'matchedtext'>utilize<");
				app.Send("segment viewSegment 2");
				app.ShowUntil("collectionListView", ">AP</div>");
				// The first toggle disables AP, leaving no enabled collection, so the match view
				// says so; the second toggle enables it and the match returns.
				app.Send("js collectionListView external.ToggleCollection('" + ApId + "')");
				app.ShowUntil("collectionListView", ">Disabled<");
				app.Send("segment viewSegment 0");
				app.ShowUntil("matchView", "No style collection has been enabled.");
				app.Send("segment viewSegment 2");
				app.Send("js collectionListView external.ToggleCollection('" + ApId + "')");
				app.ShowUntil("collectionListView", ">Enabled<");
				app.Send("segment viewSegment 0");
				app.ShowUntil("matchView", "'matchedtext'>utilize<");
			}
		}

		[Fact]
		public void DeleteAsksThenRemovesFileAndStoredCode()
		{
			// This home has no runner owning it, so the finally block deletes it; StartOnce runs
			// the program once to create the data folder and storage.xml.
			string home = ProgramRunner.NewHome();
			try
			{
				string root = ProgramRunner.StartOnce(home);
				string storage = Path.Combine(root, "storage.xml");
				string pro = ProgramRunner.WriteCollection(Path.Combine(root, "Pro.styleguard"), ProDictionary);
				// Pro's file is put in the data folder and storage gets a node keyed by its file
				// name, which the second run logs as stored.
				File.WriteAllText(storage, File.ReadAllText(storage).Replace("</root>", "<node key=\"Pro.styleguard\" value=\"stored\"></node></root>"));
				using (ProgramRunner second = new ProgramRunner(home))
				{
					second.Send("segment viewSegment 2");
					second.ShowUntil("collectionListView", ">Pro</div>");
					Assert.Contains("Storing -->Pro.styleguard<--", second.Log);
					// Deleting asks first with name and version; the Delete answer removes the row
					// and the file.
					second.Send("js collectionListView external.DeleteCollection('" + ProId + "')");
					Assert.Contains("Are you sure you want to delete the style collection: Pro v1.0?", second.WaitFor("buttons: Delete | Cancel"));
					second.Send("Delete");
					Until(() => !second.Show("collectionListView").Contains(">Pro</div>"), "Pro no longer listed");
					Assert.False(File.Exists(pro));
					Assert.True(second.Quit());
				}
				// Read after Quit returned true: the stored entry for Pro is gone.
				Assert.DoesNotContain("Pro.styleguard", File.ReadAllText(storage));
			}
			finally
			{
				Directory.Delete(home, true);
			}
		}

		[Fact]
		public void DownloadInstallsLicensedAndUpdateKeepsLicense()
		{
			using (VendorSite site = new VendorSite())
			using (ProgramRunner app = new ProgramRunner(website: site.Url))
			{
				app.Send("segment viewSegment 2");
				app.ShowUntil("collectionListView", ">Download<");
				// AP gets a license.xml before any download so the later update can be checked for
				// keeping it.
				string ap = Path.Combine(app.DataRoot, "AP.styleguard");
				using (ZipFile zip = ZipFile.Read(ap))
				{
					zip.AddEntry("license.xml", "<License code=\"kept\" expires=\"\"/>");
					zip.Save();
				}
				// A downloaded Pro installs inactive, its Activate button with an empty display
				// style, that is, shown.
				app.Send("js collectionListView external.DownloadCollection('download/StyleCollections/Pro.styleguard')");
				string pro = Row(app.ShowUntil("collectionListView", ">Inactive<"), "Pro");
				Assert.Matches("value='Activate'[^>]*display:' />", pro);
				Assert.True(File.Exists(Path.Combine(app.DataRoot, "Pro.styleguard")));
				// A missing file logs the failure and leaves nothing in the data folder.
				app.Send("js collectionListView external.DownloadCollection('download/StyleCollections/Missing.styleguard')");
				Until(() => app.Log.Contains("file download failed"), "failed download logged");
				Assert.False(File.Exists(Path.Combine(app.DataRoot, "Missing.styleguard")));
				// AP 1.0 is installed and the site has 1.1, so overwriting is asked; after Yes the
				// row shows 1.1 enabled and the zip holds the new dictionary and the old license.
				app.Send("js collectionListView external.DownloadCollection('download/StyleCollections/AP.styleguard')");
				Assert.Contains("Version 1.0 of AP already exists. Do you want to overwrite it with version 1.1?", app.WaitFor("buttons: Yes | No"));
				app.Send("Yes");
				Assert.Contains(">Enabled<", Row(app.ShowUntil("collectionListView", ">1.1<"), "AP"));
				using (ZipFile zip = ZipFile.Read(ap))
				{
					Assert.Contains("version=\"1.1\"", new StreamReader(zip["dictionary.xml"].OpenReader(Password)).ReadToEnd());
					Assert.Contains("kept", new StreamReader(zip["license.xml"].OpenReader(Password)).ReadToEnd());
				}
			}
		}

		[Fact]
		public void OpenInstallsCollectionFile()
		{
			using (ProgramRunner app = new ProgramRunner())
			{
				app.ShowUntil("matchView", NoDocument);
				// Opening a collection file copies it into the data folder and lists it enabled.
				app.Send("open " + ProgramRunner.WriteCollection(Path.Combine(app.Home, "Extra.styleguard"), Extra));
				Assert.Contains(">Enabled<", Row(app.ShowUntil("collectionListView", ">Extra</div>"), "Extra"));
				Assert.True(File.Exists(Path.Combine(app.DataRoot, "Extra.styleguard")));
			}
		}

		[Fact]
		public void VendorSiteRefusesActivation()
		{
			using (VendorSite site = new VendorSite())
			using (ProgramRunner app = new ProgramRunner(website: site.Url))
			{
				// The site's empty activation answer is logged as an error, a results page shows,
				// and Pro stays inactive.
				app.Send("open " + ProgramRunner.WriteCollection(Path.Combine(app.Home, "Pro.styleguard"), ProDictionary));
				app.ShowUntil("collectionListView", ">Inactive<");
				app.Send("js collectionListView external.GetActivationForm('" + ProId + "')");
				Until(() => app.Log.Contains("[ERROR] checkAndUpdateLicense: Invalid activation result: null or empty"), "refusal logged");
				Assert.Contains("StyleGuard Activation Results", app.Show("refDetail"));
				Assert.Contains(">Inactive<", Row(app.Show("collectionListView"), "Pro"));
			}
		}

		[Fact]
		public void WithoutVendorSiteNoProxyWindowCopiesUrlAndRefusesPastedResult()
		{
			using (ProgramRunner app = new ProgramRunner())
			{
				// Without a website the activation window stays hidden until activation is asked
				// for.
				Assert.Contains("hidden", app.Show("NoProxyWindow"));
				app.Send("open " + ProgramRunner.WriteCollection(Path.Combine(app.Home, "Pro.styleguard"), ProDictionary));
				app.ShowUntil("collectionListView", ">Inactive<");
				// Activate on a row never selected: the URL names that row's collection, then the next one's.
				app.Send("js collectionListView external.GetActivationForm('" + ProId + "')");
				app.ShowUntil("NoProxyWindow", "visible");
				// Copy puts the activation URL with the collection id, a machine value and
				// manual=1 on the pasteboard.
				app.Send("click btnNoProxyCopy");
				Assert.Matches("/activate\\.aspx\\?id=" + ProId + "&machine=[^&\\s]+&manual=1", app.Show("pasteboard"));
				string otherId = "55555555-5555-5555-5555-555555555555";
				// A second collection made from Pro's dictionary with id and name replaced checks
				// that the URL follows the id passed.
				app.Send("open " + ProgramRunner.WriteCollection(Path.Combine(app.Home, "Other.styleguard"), ProDictionary.Replace(ProId, otherId).Replace("name=\"Pro\"", "name=\"Other\"")));
				app.ShowUntil("collectionListView", ">Other<");
				app.Send("js collectionListView external.GetActivationForm('" + otherId + "')");
				app.Send("click btnNoProxyCopy");
				Assert.Contains("id=" + otherId + "&", app.Show("pasteboard"));
				// A pasted answer that is no token gives an alert; the window stays visible and
				// Pro stays inactive.
				app.Send("type tfNoProxyResult not-a-token");
				app.Send("click btnNoProxyActivate");
				Assert.Contains("Invalid response returned from the server", app.WaitFor("buttons: OK"));
				app.Send("OK");
				Assert.Contains("visible", app.Show("NoProxyWindow"));
				Assert.Contains(">Inactive<", Row(app.Show("collectionListView"), "Pro"));
			}
		}

		[Fact]
		public void ExpiredCollectionAlertsAndIsNotUsed()
		{
			using (ProgramRunner app = new ProgramRunner())
			{
				app.ShowUntil("matchView", NoDocument);
				// A license whose expiry has passed brings an alert on open; the row shows Expired
				// and the collection combo leaves it out.
				string file = ProgramRunner.WriteCollection(Path.Combine(app.Home, "Pro.styleguard"), ProDictionary, "<License code=\"old\" expires=\"2020-01-01T00:00:00\"/>");
				app.Send("open " + file);
				Assert.Contains("Your subscription for the style collection \"Pro\" expired", app.WaitFor("buttons: OK"));
				app.Send("OK");
				Assert.Contains(">Expired ", Row(app.ShowUntil("collectionListView", ">Pro</div>"), "Pro"));
				Assert.DoesNotContain("Pro", app.Show("refCollection"));
			}
		}

		[Fact]
		public void NewVersionNoticeShownAfterLicenseCheck()
		{
			using (VendorSite site = new VendorSite())
			using (ProgramRunner app = new ProgramRunner(website: site.Url))
			{
				app.ShowUntil("matchView", NoDocument);
				// ActivationCheckTimerFired runs 200 ms after the start; the notice shows at the next display update.
				Until(() => app.Log.Contains("Storing -->UpdateMessage<--"), "version checked");
				// Switching to segment 2 and back gives the display update the notice waits for.
				app.Send("segment viewSegment 2");
				app.Send("segment viewSegment 0");
				app.ShowUntil("refDetail", "A new version of StyleGuard (2.5) is available. You are using version 2.0.");
			}
		}
	}
}
