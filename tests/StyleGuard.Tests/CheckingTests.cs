// Checking jobs and quit: a document opened in the Word stand-in, checked by the program's timer and
// worked on through the page scripts, as the README's start command and the console drive it.
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace StyleGuard.Tests
{
	/// <summary>
	/// Shares the "Program" collection with the other program tests, so xUnit runs these one after
	/// another and never beside them.
	/// </summary>
	[Xunit.Collection("Program")]
	public class CheckingTests
	{
		// Paragraphs 0-37, 37-73, 73-97; matches utilize 3, utilize 23, "over 5" 46, january 64,
		// literally 81 (informational, hidden at first), alot 91.
		const string Text = "We utilize tools. They utilize more.\nIt costs over 5 dollars in january.\nThis is literally alot.\n";
		/// <summary>
		/// The start of a bookmark line in the `word show` printout; tests add "start-end "text""
		/// to it, such as 3-10 "utilize" for the first match of Text.
		/// </summary>
		const string Bookmark = "bookmark sgMatchd7f8101da824483c99bdd4b242fff0df ";

		/// <summary>Starts the program, opens the document in Word and waits for the first check.</summary>
		static ProgramRunner Open(string text = Text, string name = "doc.txt")
		{
			ProgramRunner app = new ProgramRunner();
			// Five matches are listed at first because literally is informational and hidden, so
			// the first utilize shows as "1 of 5".
			OpenIn(app, text, name, "1 of 5");
			return app;
		}

		static void OpenIn(ProgramRunner app, string text, string name, string shown)
		{
			// The file is written under the runner's home; opening the same name again with new
			// text is how the tests make the document change.
			string path = Path.Combine(app.Home, name);
			File.WriteAllText(path, text);
			app.Send("word open " + path);
			// Waits for the console to answer the Word command, then polls matchView until the
			// expected text appears.
			app.WaitFor("Word: ");
			app.ShowUntil("matchView", shown);
		}

		/// <summary>What `word show` prints for the front document.</summary>
		static string Word(ProgramRunner app)
		{
			// Tests read paragraphs as "start-end: text", bookmarks and comments from this
			// printout; waiting for the selection line means it has got that far.
			app.Send("word show");
			return app.WaitFor("\nselection ");
		}

		static string WordUntil(ProgramRunner app, string text)
		{
			// Polls every 300 ms for up to 20 s, because the program moves bookmarks and edits
			// text on its timer; the final assert reports the last printout if the text never
			// came.
			DateTime end = DateTime.UtcNow.AddSeconds(20);
			string shown = Word(app);
			while (!shown.Contains(text) && DateTime.UtcNow < end)
			{
				Thread.Sleep(300);
				shown = Word(app);
			}
			Assert.Contains(text, shown);
			return shown;
		}

		[Fact]
		public void CheckListsMatchesInContextWithDetailAndBookmarkThenRechecksEdits()
		{
			using (ProgramRunner app = Open())
			{
				string list = app.Show("matchView");
				// Only the first utilize is marked: each row shows its paragraph with just its own
				// match highlighted.
				Assert.Contains("We <span class='matchedtext'>utilize</span> tools. They utilize more.", list);
				Assert.DoesNotContain("src='http:", list);
				string detail = app.Show("refDetail");
				Assert.Contains("<span class=\"suggestiontext\">use</span>", detail);
				Assert.Contains("window.external.ApplyStyle()", detail);
				WordUntil(app, Bookmark + "3-10 \"utilize\"");
				// The first paragraph shrinks, the others move: 4 matches, alot still found at its new place.
				OpenIn(app, Text.Replace(" They utilize more.", ""), "doc.txt", "of 4");
				// Removing 19 characters moves alot from 91 to 72, and with the second utilize
				// gone, row 3 (counted from 0) is now alot.
				app.Send("js matchView window.external.SelectMatchRow(\"3\")");
				WordUntil(app, Bookmark + "72-76 \"alot\"");
				// The paragraph before the last removed, then the last: their matches go, none twice.
				OpenIn(app, "We utilize tools.\nThis is literally alot.\n", "doc.txt", "of 2");
				OpenIn(app, "We utilize tools.\n", "doc.txt", "1 of 1");
				// Over 300 paragraphs, the first one edited: the whole document is read again.
				string text = "";
				// Every 40th line (0, 40, …, 280) holds utilize, which gives 8 matches.
				for (int i = 0; i < 320; i++)
				{
					text += i % 40 == 0 ? "We utilize tools in line " + i + ".\n" : "Plain line " + i + ".\n";
				}
				OpenIn(app, text, "long.txt", "1 of 8");
				text = text.Replace("tools in line 0.", "alot of tools in line 0.");
				OpenIn(app, text, "long.txt", "of 9");
				app.Send("js matchView window.external.SelectMatchRow(\"8\")");
				WordUntil(app, Bookmark + text.LastIndexOf("utilize") + "-" + (text.LastIndexOf("utilize") + 7) + " \"utilize\"");
				app.Send("js refDetail window.external.ApplyStyle()");
				WordUntil(app, "We use tools in line 280.");
			}
		}

		[Fact]
		public void NextPreviousSelectAndPageView()
		{
			using (ProgramRunner app = Open())
			{
				// Next moves from utilize at 3 to the second one at 23.
				app.Send("js matchView window.external.ShowNextMatch()");
				app.ShowUntil("matchView", "2 of 5");
				WordUntil(app, Bookmark + "23-30 \"utilize\"");
				app.Send("js matchView window.external.ShowPrevMatch()");
				app.ShowUntil("matchView", "1 of 5");
				// Row 2 is "over 5", shown as 3 of 5, and its detail suggests "more than 5".
				app.Send("js matchView window.external.SelectMatchRow(\"2\")");
				Assert.Contains("It costs <span class='matchedtext'>over 5</span> dollars", app.ShowUntil("matchView", "3 of 5"));
				Assert.Contains("more than 5", app.Show("refDetail"));
				WordUntil(app, Bookmark + "46-52 \"over 5\"");
				// Segment 0 lists every row as div0 to div4, so waiting for div4 means all five
				// are drawn; the selected row keeps its class and no "n of 5" counter is shown.
				app.Send("segment mainSegment 0");
				string list = app.ShowUntil("matchView", "id='div4'");
				Assert.Contains("id='div2' class='selectedmatchrow'", list);
				Assert.DoesNotContain(" of 5", list);
			}
		}

		[Fact]
		public void ApplyReplacesTextAndShiftsLaterMatches()
		{
			using (ProgramRunner app = Open())
			{
				// Replacing "over 5" with "more than 5" adds 5 characters: january moves 64 to 69,
				// paragraph 2 ends at 78 and alot moves 91 to 96; row 2 is then january, "3 of 4".
				app.Send("js matchView window.external.SelectMatchRow(\"2\")");
				app.ShowUntil("matchView", "3 of 5");
				app.Send("js refDetail window.external.ApplyStyle()");
				app.ShowUntil("matchView", "3 of 4");
				string word = WordUntil(app, Bookmark + "69-76 \"january\"");
				Assert.Contains("37-78: It costs more than 5 dollars in january.", word);
				app.Send("js matchView window.external.SelectMatchRow(\"3\")");
				WordUntil(app, Bookmark + "96-100 \"alot\"");
			}
		}

		[Fact]
		public void ApplyAllReplacesEveryMatchOfTheRule()
		{
			using (ProgramRunner app = Open())
			{
				// Both utilize become use, 4 shorter each: paragraph 1 becomes 0-29, "over 5"
				// moves 46 to 38 and alot 91 to 83, leaving three matches with "over 5" first.
				app.Send("js refDetail window.external.ApplyStyleAll()");
				app.ShowUntil("matchView", "1 of 3");
				string word = WordUntil(app, Bookmark + "38-44 \"over 5\"");
				Assert.Contains("0-29: We use tools. They use more.", word);
				app.Send("js matchView window.external.SelectMatchRow(\"2\")");
				WordUntil(app, Bookmark + "83-87 \"alot\"");
			}
		}

		[Fact]
		public void IgnoreAllDropsTheRule()
		{
			using (ProgramRunner app = Open())
			{
				// Both utilize matches go and the text is unchanged, so paragraph 1 stays 0-37;
				// the summary then counts 6 rules where SummaryCountsTheDocument sees 7.
				app.Send("js refDetail window.external.IgnoreStyleAll()");
				Assert.Contains("over 5</span>", app.ShowUntil("matchView", "1 of 3"));
				Assert.Contains("0-37: We utilize tools. They utilize more.", WordUntil(app, Bookmark + "46-52 \"over 5\""));
				app.Send("segment mainSegment 3");
				Assert.Contains("Rules: 6", app.WaitFor("buttons:"));
				// An empty line answers the summary alert.
				app.Send("");
			}
		}

		[Fact]
		public void CommentIsMadeAtTheMatchAndLaterPositionsMoveByOne()
		{
			using (ProgramRunner app = Open())
			{
				// Row 1 is the second utilize (23-30); the comment mark goes in at 30, so
				// paragraph 1 grows to 0-38, the mark shows right after utilize, and alot moves 91
				// to 92.
				app.Send("js matchView window.external.SelectMatchRow(\"1\")");
				app.ShowUntil("matchView", "2 of 5");
				app.Send("js refDetail window.external.Comment()");
				string word = WordUntil(app, "comment 23-30");
				Assert.Contains("0-38: We utilize tools. They utilize` more.", word);
				Assert.Contains("comment 23-30 on \"utilize\": StyleGuard - utilize", word);
				app.Send("js matchView window.external.SelectMatchRow(\"4\")");
				WordUntil(app, Bookmark + "92-96 \"alot\"");
			}
		}

		[Fact]
		public void DocumentsKeepTheirMatchesNoDocumentAndProtected()
		{
			using (ProgramRunner app = Open())
			{
				// The selection made here, row 2, comes back as "3 of 5" once doc.txt is opened
				// again after other.txt; after protect, the changed text is not checked and the
				// protected notice shows.
				app.Send("js matchView window.external.SelectMatchRow(\"2\")");
				app.ShowUntil("matchView", "3 of 5");
				OpenIn(app, "It is over 7.\n", "other.txt", "1 of 1");
				OpenIn(app, Text, "doc.txt", "3 of 5");
				app.Send("word protect");
				OpenIn(app, Text + "More.\n", "doc.txt", "Current document is <i>protected</i> and cannot be checked");
				// Closing the front document brings back other.txt with its one match; the second
				// close leaves no document.
				app.Send("word close");
				app.ShowUntil("matchView", "1 of 1");
				app.Send("word close");
				app.ShowUntil("matchView", "No Microsoft Word document is currently active.");
			}
		}

		[Fact]
		public void TurningCheckingOffRemovesTheBookmark()
		{
			using (ProgramRunner app = Open())
			{
				// The bookmark must exist first; segment 1 turns checking off and, sent again,
				// back on.
				WordUntil(app, Bookmark);
				app.Send("segment mainSegment 1");
				app.ShowUntil("matchView", "StyleGuard is currently disabled.");
				Assert.DoesNotContain(Bookmark, Word(app));
				app.Send("segment mainSegment 1");
				app.ShowUntil("matchView", "of 5");
				WordUntil(app, Bookmark);
			}
		}

		[Fact]
		public void InformationalMatchesComeAndGo()
		{
			using (ProgramRunner app = Open())
			{
				// Segment 2 brings in the informational literally as a sixth match; in the list
				// view it is row div5 with its own class, and a second press hides it again.
				app.Send("segment mainSegment 2");
				app.ShowUntil("matchView", "of 6");
				app.Send("segment mainSegment 0");
				Assert.Contains("This is <span class='infomatchedtext'>literally</span> alot.", app.ShowUntil("matchView", "id='div5'"));
				app.Send("segment mainSegment 2");
				Assert.DoesNotContain("literally</span>", app.ShowUntil("matchView", "id='div4'"));
			}
		}

		[Fact]
		public void SummaryCountsTheDocument()
		{
			using (ProgramRunner app = Open())
			{
				app.Send("segment mainSegment 3");
				string alert = app.WaitFor("buttons:");
				Assert.Contains("Document: doc.txt", alert);
				// 17 words: 6 in the first paragraph, 7 in the second, 4 in the third.
				Assert.Contains("Word Count: 17", alert);
				Assert.Contains("Styles: 6", alert);
				Assert.Contains("Rules: 7", alert);
				Assert.Contains("Potential Issues: 1", alert);
				app.Send("");
			}
		}

		[Fact]
		public void QuitRemovesTheBookmark()
		{
			using (ProgramRunner app = Open())
			{
				// Waiting for the bookmark first makes its absence after quit mean something.
				WordUntil(app, Bookmark);
				Assert.True(app.Quit());
				// Word keeps running: the console prints its document once the program has ended.
				string after = string.Empty;
				for (DateTime end = DateTime.UtcNow.AddSeconds(10); !after.Contains("\nselection ") && DateTime.UtcNow < end; Thread.Sleep(100))
				{
					// Cutting the output at the console's marker leaves out earlier `word show`
					// printouts that still held the bookmark.
					int at = app.Output.IndexOf("[console] Word after the program ended:", StringComparison.Ordinal);
					after = at < 0 ? string.Empty : app.Output.Substring(at);
				}
				Assert.Contains("0-37: We utilize tools.", after);
				Assert.DoesNotContain(Bookmark, after);
			}
		}
	}
}
