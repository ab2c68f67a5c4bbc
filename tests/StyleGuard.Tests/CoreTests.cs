/*
 * Exercises the core engine in process, without starting the program. Each test zips style
 * collections into its own temporary root, stores that root's Data subfolder under "DataPath" in a
 * DataStore and calls Init, which loads the collections placed in the root beside Data. The tests
 * then drive text analysis, settings-driven rule filtering, licensing, saving and loading
 * preferences, and the version check. UserSettings, ProcessDocument and StyleGuardSystem are used
 * through static members, so each test starts its own state by calling Init again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using PrivoLix.StyleGuard;
using PrivoLix.StyleGuard.Core;
using StyleGuard;
using Xunit;

namespace StyleGuard.Tests
{
	/// <summary>
	/// The shared collection name keeps xUnit from running these tests in parallel with the other
	/// classes in "Program", which matters because the static settings and system state are
	/// replaced by every Init.
	/// </summary>
	[Xunit.Collection("Program")]
	public class CoreTests : IDisposable
	{
		/// <summary>
		/// A collection root with no styles and a nonzero license attribute; the licensing test
		/// derives Old and Wrong from it by renaming it and swapping the id prefix, so each copy
		/// gets its own name and id.
		/// </summary>
		const string Pro = "<Styles name='Pro' version='1.0' id='22222222-2222-2222-2222-222222222222' license='365' />";
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own folder and Dispose
		/// removes only that folder.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), "sgcore-" + Guid.NewGuid().ToString("N"));
		readonly DataStore store = new DataStore();

		public CoreTests()
		{
			Directory.CreateDirectory(Path.Combine(root, "Data"));
			// Collections are written into root, one level above this folder, and Preferences.xml
			// also lands in root.
			store.StoreValue("DataPath", Path.Combine(root, "Data"));
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		/// <summary>
		/// Builds dictionary.xml with license '0' and a disabled category 'Off', so any style
		/// placed in 'Off' (S6 below) is never matched.
		/// </summary>
		static string Dictionary(string name, string styles)
		{
			return "<Styles name='" + name + "' version='1.0' id='11111111-1111-1111-1111-111111111111' license='0'>"
				+ "<Category name='Off' enabled='false' />" + styles + "</Styles>";
		}

		/// <summary>
		/// Six one-rule styles, each testing one filter: S2 fills its suggestion from capture group
		/// $1, S3 is informational, S4 is an issue, S5 has importance 1 and S6 sits in the disabled
		/// category.
		/// </summary>
		const string Styles =
			"<Style id='S1' name='utilize' category='Usage' importance='2' description='Say &lt;use&gt;.'>"
			+ "<Rule id='00000000-0000-0000-0000-000000000001' match='\\butilize\\b' suggestion='use' category='Usage' /></Style>"
			+ "<Style id='S2' name='over' importance='2'>"
			+ "<Rule id='00000000-0000-0000-0000-000000000002' match='\\bover (\\d+)' suggestion='more than $1' /></Style>"
			+ "<Style id='S3' name='info' importance='2'>"
			+ "<Rule id='00000000-0000-0000-0000-000000000003' match='\\bvery\\b' informational='true' /></Style>"
			+ "<Style id='S4' name='issue' importance='2'>"
			+ "<Rule id='00000000-0000-0000-0000-000000000004' match='\\balot\\b' suggestion='a lot' issue='true' /></Style>"
			+ "<Style id='S5' name='low' importance='1'>"
			+ "<Rule id='00000000-0000-0000-0000-000000000005' match='\\btowards\\b' suggestion='toward' /></Style>"
			+ "<Style id='S6' name='jargon' category='Off' importance='2'>"
			+ "<Rule id='00000000-0000-0000-0000-000000000006' match='\\bsynergy\\b' suggestion='cooperation' /></Style>";

		void Init()
		{
			StyleGuardSystem.Init("key", store, null, true, false);
		}

		string[] Found(string text)
		{
			return ProcessDocument.AnalyzeText(text, 0).Select(m => m.text).ToArray();
		}

		[Fact]
		public void AnalyzeTextFindsReplacementsWithContexts()
		{
			ProgramRunner.WriteCollection(Path.Combine(root, "Test.styleguard"), Dictionary("Test", Styles));
			Init();
			string text = "We will utilize it over 50 times\b\b in a long closing sentence that keeps on going.";
			// The offset 100 is added to every start: "utilize" at index 8 becomes 108 and "over
			// 50" at 19 becomes 119, with "$1" filled as "more than 50".
			var matches = ProcessDocument.AnalyzeText(text, 100);
			Assert.Equal(2, matches.Count);
			MatchedItem plain = matches[0], group = matches[1];
			// The left context reaches the start of the text, so its flag is true; the right
			// context stops at the backspace characters after "times", so its flag is false.
			Assert.Equal(new object[] { 108, 7, "utilize", "use", "We will ", true, " it over 50 times", false },
				new object[] { plain.start, plain.length, plain.text, plain.suggestion, plain.leftContext, plain.leftContextEndText, plain.rightContext, plain.rightContextEndText });
			Assert.Equal(new object[] { 119, 7, "over 50", "more than 50", "We will utilize it ", true, " times", false },
				new object[] { group.start, group.length, group.text, group.suggestion, group.leftContext, group.leftContextEndText, group.rightContext, group.rightContextEndText });
			Assert.Equal("S2", group.styleRule.ParentStyle.SourceID);

			MatchedItem far = ProcessDocument.AnalyzeText("Lorem ipsum dolor sit amet consectetur adipiscing elit utilize sed do", 0).Single();
			// A longer text cuts the left context to the five words before the match (flag false),
			// while the right context reaches the end (flag true).
			Assert.Equal(new object[] { "sit amet consectetur adipiscing elit ", false, " sed do", true },
				new object[] { far.leftContext, far.leftContextEndText, far.rightContext, far.rightContextEndText });

			// A control character inside a word splits it, and "over\x05 5" lacks the space the S2
			// pattern needs, so nothing matches.
			Assert.Empty(Found("util\bize util\x05ize over\x05 5"));
			// Control characters are not regex word characters, so they count as word boundaries
			// on both sides of each "utilize".
			Assert.Equal(new[] { "utilize", "utilize" }, Found("\butilize\x05utilize\b"));
		}

		[Fact]
		public void DictionaryFollowsSettings()
		{
			ProgramRunner.WriteCollection(Path.Combine(root, "Test.styleguard"), Dictionary("Test", Styles));
			Init();
			const string text = "utilize over 5 very alot towards synergy";
			// With the defaults, informational S3 and the 'Off' style S6 are skipped, while issue
			// S4 and importance-1 S5 are kept.
			Assert.Equal(new[] { "utilize", "over 5", "alot", "towards" }, Found(text));
			Assert.Equal(4, ProcessDocument.EnabledRulesCount());

			UserSettings.ShowInformational = true;
			UserSettings.ShowIssues = false;
			UserSettings.Importance = 2;
			// The count still reflects the dictionary built before the settings changed;
			// ClearDictionary makes the next analysis rebuild it, which hides S4 (an issue) and S5
			// (importance 1 is below 2) and shows S3.
			Assert.Equal(4, ProcessDocument.EnabledRulesCount());
			ProcessDocument.ClearDictionary();
			Assert.Equal(new[] { "utilize", "over 5", "very" }, Found(text));

			StyleRule utilize = UserSettings.AllUserStyleCollections[0].AllStyles[0].Rules[0];
			ProcessDocument.RemoveStyleEntry(utilize);
			Assert.Equal(new[] { "over 5", "very" }, Found(text));
			ProcessDocument.BuildSearchDictionary();
			// The count of 3 covers S1, S2 and S3, so the rebuild brings back the rule that
			// RemoveStyleEntry took out; Ignored, set below, is what keeps it out after later
			// rebuilds.
			Assert.Equal(3, ProcessDocument.EnabledRulesCount());

			utilize.Ignored = true;
			ProcessDocument.ClearDictionary();
			Assert.Equal(new[] { "over 5", "very" }, Found(text));

			UserSettings.AllUserStyleCollections[0].Enabled = false;
			ProcessDocument.BuildSearchDictionary();
			Assert.Empty(Found(text));
		}

		[Fact]
		public void LicensedCollectionsNeedTheirStoredCodeAndTime()
		{
			ProgramRunner.WriteCollection(Path.Combine(root, "Free.styleguard"), Dictionary("Free", ""));
			string pro = ProgramRunner.WriteCollection(Path.Combine(root, "Pro.styleguard"), Pro);
			ProgramRunner.WriteCollection(Path.Combine(root, "Old.styleguard"), Pro.Replace("Pro", "Old").Replace("22222222-", "33333333-"),
				"<License code='OLD1' expires='2001-01-01T00:00:00' />", true);
			ProgramRunner.WriteCollection(Path.Combine(root, "Wrong.styleguard"), Pro.Replace("Pro", "Wrong").Replace("22222222-", "44444444-"),
				"<License code='RIGHT' expires='2999-01-01T00:00:00' />");
			store.StoreValue("Old.styleguard", "old1");
			store.StoreValue("Wrong.styleguard", "WRONG");
			Init();
			// Free has license '0' and is active. Pro has no license.xml. Old carries a 2001
			// expiry in an encrypted zip, and Wrong has a future expiry but a stored code other
			// than RIGHT.
			Assert.Equal(new[] { "Free:True", "Old:False", "Pro:False", "Wrong:False" },
				UserSettings.AllUserStyleCollections.Select(c => c.Name + ":" + c.Activated).ToArray());
			// Index 1 is Old, so the expiry was read from the password-protected license.xml.
			Assert.Equal(new DateTime(2001, 1, 1), UserSettings.AllUserStyleCollections[1].ExpirationDate);
			Assert.Equal("Free", Assert.Single(UserSettings.EnabledCollections).Name);

			StyleCollection sc = UserSettings.AllUserStyleCollections[2];
			sc.ActivationParameter = "PRO1";
			sc.ExpirationDate = DateTime.UtcNow.AddDays(-1);
			sc.Activate();
			StyleGuardSystem.StoreValue("Pro.styleguard", "pro1");
			// Init rebuilds the collection list, so the instance has to be fetched again; the
			// expiry set before Activate comes back, but a date in the past leaves it unactivated.
			Init();
			sc = UserSettings.AllUserStyleCollections[2];
			Assert.False(sc.Activated);
			Assert.True(sc.ExpirationDate < DateTime.UtcNow && sc.ExpirationDate > DateTime.UtcNow.AddDays(-2));

			// Input that is not Base64, and Base64 that does not decrypt to a token, both give
			// "||||" rather than an exception.
			Assert.Equal("||||", RijndaelAlgorithm.Decrypt("not a token", true));
			Assert.Equal("||||", RijndaelAlgorithm.Decrypt(Convert.ToBase64String(new byte[48]), false));
		}

		[Fact]
		public void SaveThenLoadKeepsSettings()
		{
			ProgramRunner.WriteCollection(Path.Combine(root, "Test.styleguard"), Dictionary("Test", Styles));
			Init();
			// These are the settings in effect before anything is saved.
			Assert.Equal(new object[] { false, true, 1 }, new object[] { UserSettings.ShowInformational, UserSettings.ShowIssues, UserSettings.Importance });
			UserSettings.ShowInformational = true;
			UserSettings.ShowIssues = false;
			UserSettings.Importance = 3;
			UserSettings.AllUserStyleCollections[0].Enabled = false;
			UserSettings.Save(false);
			UserSettings.ShowInformational = false;
			UserSettings.ShowIssues = true;
			UserSettings.Importance = 1;
			// Load replaces the in-memory values changed after Save with the saved ones, including
			// the collection's Enabled flag.
			UserSettings.Load(true);
			Assert.True(File.Exists(Path.Combine(root, "Preferences.xml")));
			Assert.Equal(new object[] { true, false, 3, false },
				new object[] { UserSettings.ShowInformational, UserSettings.ShowIssues, UserSettings.Importance, UserSettings.AllUserStyleCollections[0].Enabled });
		}

		[Fact]
		public void CheckVersionStoresMessageOnlyForNewerVersion()
		{
			string answer = "9.1";
			int port = ProgramRunner.FreePort();
			HttpListener server = new HttpListener();
			server.Prefixes.Add("http://127.0.0.1:" + port + "/");
			server.Start();
			// The thread answers each request with the current value of answer, which the lambda
			// captures, so changing answer changes the next reply; only the version path gets 200.
			new Thread(() =>
			{
				while (server.IsListening)
				{
					try
					{
						HttpListenerContext ctx = server.GetContext();
						byte[] body = Encoding.UTF8.GetBytes(answer);
						ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/download/version.txt" ? 200 : 404;
						ctx.Response.OutputStream.Write(body, 0, body.Length);
						ctx.Response.Close();
					}
					catch (Exception)
					{
					}
				}
			}) { IsBackground = true }.Start();
			// Environment variables are process-wide, so the old value is restored in finally.
			string old = Environment.GetEnvironmentVariable("STYLEGUARD_WEBSITE");
			try
			{
				Environment.SetEnvironmentVariable("STYLEGUARD_WEBSITE", "http://127.0.0.1:" + port);
				Init();
				StyleGuardSystem.CheckVersion("2.0");
				Assert.Contains("9.1", store.GetStoredValue("UpdateMessage"));
				answer = "2.0";
				// An equal version removes the stored message.
				StyleGuardSystem.CheckVersion("2.0");
				Assert.Null(store.GetStoredValue("UpdateMessage"));
				store.StoreValue("UpdateMessage", "kept");
				server.Stop();
				// With the server stopped, a failed check leaves the stored message unchanged even
				// for an older current version.
				StyleGuardSystem.CheckVersion("1.0");
				Assert.Equal("kept", store.GetStoredValue("UpdateMessage"));
			}
			finally
			{
				Environment.SetEnvironmentVariable("STYLEGUARD_WEBSITE", old);
				server.Close();
			}
		}
	}
}
