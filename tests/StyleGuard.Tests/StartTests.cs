// Start, later start, turning checking off, summary, window buttons, uninstall and quit: the program started as the README starts it, driven by the console.
using System.IO;
using System.Linq;
using Ionic.Zip;
using Xunit;

namespace StyleGuard.Tests
{
	[Xunit.Collection("Program")]
	public class StartTests
	{
		/// <summary>
		/// What the match view shows while no document is open.
		/// </summary>
		const string NoDocument = "No Microsoft Word document is currently active.";

		[Fact]
		public void FirstStartUnpacksDataAndShowsInstalledCollection()
		{
			using (ProgramRunner app = new ProgramRunner())
			{
				// These checks run right after the console reports ready, so they rely on
				// first-start unpacking having finished by then.
				Assert.True(File.Exists(Path.Combine(app.DataRoot, "storage.xml")));
				Assert.True(File.Exists(Path.Combine(app.DataRoot, "Data", "SuggestionTemplate.html")));
				Assert.True(File.Exists(Path.Combine(app.DataRoot, "AP.styleguard")));
				// ShowUntil polls because the view is filled by timers.
				app.ShowUntil("matchView", NoDocument);
				// The home had no ~/.config: made, and a document is checked.
				File.WriteAllText(Path.Combine(app.Home, "doc.txt"), "We utilize tools.\n");
				// The one "utilize" in the file gives the single match shown as "1 of 1".
				app.Send("word open " + Path.Combine(app.Home, "doc.txt"));
				app.ShowUntil("matchView", "1 of 1");
				app.Send("segment viewSegment 2");
				string list = app.ShowUntil("collectionListView", ">AP</div>");
				Assert.Contains("Enabled", list);
				Assert.Contains("Started", app.Log);
			}
		}

		[Fact]
		public void LaterStartRefreshesOnlyAfterUpdateAndKeepsApLicense()
		{
			string home = ProgramRunner.NewHome();
			try
			{
				string root = ProgramRunner.StartOnce(home);
				// A start whose stored appver is unchanged does not restore the deleted file,
				// which the assertion after this run shows.
				File.Delete(Path.Combine(root, "Data", "styles.css"));
				using (ProgramRunner same = new ProgramRunner(home))
				{
					Assert.True(same.Quit());
				}
				Assert.False(File.Exists(Path.Combine(root, "Data", "styles.css")));
				string storage = Path.Combine(root, "storage.xml");
				// The reader is closed before writing back to the same path; CurrentEncoding keeps
				// the encoding detected while reading.
				using (StreamReader reader = new StreamReader(storage, true))
				{
					string text = reader.ReadToEnd();
					reader.Close();
					File.WriteAllText(storage, text.Replace("key=\"appver\" value=\"2.0\"", "key=\"appver\" value=\"1.0\""), reader.CurrentEncoding);
				}
				using (ZipFile ap = new ZipFile(Path.Combine(root, "AP.styleguard")))
				{
					// A license added by hand lets the test check that the update refresh keeps
					// AP's existing license.
					ap.AddEntry("license.xml", "<License code=\"kept\" expires=\"\"/>");
					ap.Save();
				}
				using (ProgramRunner second = new ProgramRunner(home))
				{
					second.ShowUntil("matchView", NoDocument);
					Assert.Contains("Software version update", second.Log);
				}
				Assert.True(File.Exists(Path.Combine(root, "Data", "styles.css")));
				using (ZipFile ap = new ZipFile(Path.Combine(root, "AP.styleguard")))
				{
					Assert.Contains("kept", new StreamReader(ap["license.xml"].OpenReader(PrivoLix.StyleGuard.Core.StyleGuardSystem.ZipPassword)).ReadToEnd());
				}
			}
			finally
			{
				Directory.Delete(home, true);
			}
		}

		[Fact]
		public void StorageWithoutNodesIsRepairedAfterWarning()
		{
			string home = ProgramRunner.NewHome();
			try
			{
				string storage = Path.Combine(ProgramRunner.StartOnce(home), "storage.xml");
				// A root element with no entries makes the next start warn and rewrite
				// storage.xml, which then holds DataPath again.
				File.WriteAllText(storage, "<root></root>");
				using (ProgramRunner second = new ProgramRunner(home))
				{
					Assert.Contains("[ALERT] Found corrupted StyleGuard storage file", second.Output);
					Assert.Contains("DataPath", File.ReadAllText(storage));
				}
			}
			finally
			{
				Directory.Delete(home, true);
			}
		}

		[Fact]
		public void MinimizeThenCloseQuitsAndWritesStorage()
		{
			using (ProgramRunner app = new ProgramRunner())
			{
				string storage = Path.Combine(app.DataRoot, "storage.xml");
				// Deleting storage first shows that the rewrite with appver happens on the way
				// out, after minimize and close.
				File.Delete(storage);
				app.Send("click btnMinimize");
				Assert.Contains("miniaturized", app.Show("window"));
				app.Send("click btnClose");
				Assert.True(app.Quit());
				Assert.Contains("appver", File.ReadAllText(storage));
			}
		}

		[Fact]
		public void UninstallDeletesDataAndQuits()
		{
			using (ProgramRunner app = new ProgramRunner())
			{
				// The runner points TMPDIR at this tmp folder, and uninstall removes the
				// .styleguard files left there.
				File.WriteAllText(Path.Combine(app.Home, "tmp", "left.styleguard"), "x");
				app.Send("click menuUninstall");
				// "buttons:" is printed with the alert's choices, and the next line sent picks one
				// of them.
				app.WaitFor("buttons:");
				app.Send("Uninstall");
				Assert.True(app.Quit());
				Assert.False(Directory.Exists(app.DataRoot));
				Assert.False(Directory.GetFiles(Path.Combine(app.Home, "tmp"), "*.styleguard").Any());
			}
		}
	}
}
