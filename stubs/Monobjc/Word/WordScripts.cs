// Stand-in for Microsoft Word's AppleScript dictionary: each script the program sends is known by
// its statements, its numbers and strings are read out of it, and the answer is computed from the
// front document as Word would give it. Values: null (no result), bool, int, string,
// List<object> (a list) or KeyValuePair<string, object>[] (a record).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Monobjc.Word
{
	/// <summary>An AppleScript error, with the message and number AppleScript reports.</summary>
	public class WordScriptException : Exception
	{
		public readonly int Number;

		public WordScriptException(string message, int number) : base(message)
		{
			Number = number;
		}
	}

	public static partial class WordApplication
	{
		delegate object Answer(Match m, WordDocument doc);

		static readonly Regex find = Pattern("set selection start of selection of active window to NUM\nset selection end of selection of active window to NUM\nexecute find find object of selection of active window find text LIT");
		static readonly Regex replaceStep = Pattern("create range start NUM end NUM\nif \\(content of theRange is LIT\\) then\nset content of theRange to LIT\n");

		// The script shapes, first match wins; every script checks "exists active document", so doc
		// is null when Word has no document and the answer is what the script gives then.
		static readonly Tuple<Regex, Answer>[] scripts =
		{
			Shape(@"set listAttributes to \{\}", (m, doc) => doc == null ? List() : List(doc.Path, doc.Name, doc.Text.Length, doc.Words())),
			Shape(@"set listDelta to \{\}[\s\S]*", (m, doc) => ReplaceAll(m.Value, Need(doc, "listDelta"))),
			Shape(@"set allParas to every paragraph of theRange", (m, doc) => doc == null ? List() :
				doc.Paragraphs().Select((p, i) => Paragraph(doc, p, i + 1)).Where(r => 1 < ((string)r[3].Value).Length).Cast<object>().ToList()),
			Shape(@"set newpara to \{n:NUM,", (m, doc) => Paragraph(Need(doc, "newpara"), Number(m, 1))),
			Shape(@"every hyperlink object of text object of active document", (m, doc) =>
			{
				Need(doc, "listlinks");
				return List();
			}),
			Shape(@"set listDeletions to \{\}", (m, doc) => List()),
			Shape(@"set rValue to -1", (m, doc) => doc == null ? -1 : doc.Protected ? 1 : 0),
			Shape(@"set n to compute statistics of active document", (m, doc) => doc == null ? -1 : doc.Words()),
			Shape(@"set n to count paragraphs of textObject", (m, doc) => doc == null ? -1 : doc.Paragraphs().Count),
			Shape(@"set n to count of characters of active document", (m, doc) => doc == null ? -1 : doc.Text.Length),
			Shape(@"create range start NUM end NUM\nmake new Word comment at theRange with properties \{comment text:LIT\}", (m, doc) => AddComment(doc, m)),
			Shape(@"make new bookmark at active document with properties \{name:LIT, start of bookmark:NUM, end of bookmark:NUM\}", (m, doc) => AddBookmark(doc, m)),
			Shape(@"\ndelete bookmark LIT of (?:active document|document of window LIT)\n", (m, doc) => DeleteBookmark(doc, m)),
			Shape(@"\nselect bookmark LIT of active document\n", (m, doc) => doc == null ? null : SelectBookmark(doc, Text(m, 1))),
			Shape(@"\nset show (bookmarks|comments) of view of active window to (True|False)\n", (m, doc) =>
				doc == null ? null : m.Groups[1].Value == "bookmarks" ? doc.ShowBookmarks = m.Groups[2].Value == "True" : doc.ShowComments = m.Groups[2].Value == "True"),
			Shape(@"\nshow (bookmarks|comments) of view of active window\n", (m, doc) =>
				doc == null ? null : (object)(m.Groups[1].Value == "bookmarks" ? doc.ShowBookmarks : doc.ShowComments)),
			Shape(@"create range start NUM end NUM\nset content of theRange to LIT\n", (m, doc) => Edit(doc, m)),
			Shape(@"create range start NUM end NUM\nget content of theRange\n", (m, doc) => doc == null ? null : doc.Get(Number(m, 1), Number(m, 2))),
			Tuple.Create(find, (Answer)((m, doc) => doc == null ? null : (object)Find(doc, m))),
			Shape(@"\nselection start of selection of active window\n", (m, doc) => doc == null ? null : (object)doc.SelectionStart),
			Shape(@"\npath of documents of windows\n", (m, doc) => documents.Select(d => d.Path).Reverse().Cast<object>().ToList()),
			Shape(@"\npath of active document\n", (m, doc) => doc == null ? null : doc.Path),
			Shape(@"\nname of active document\n", (m, doc) => doc == null ? null : doc.Name),
			Shape(@"\nexists active document\nend tell", (m, doc) => doc != null),
		};

		/// <summary>A pattern where LIT stands for an AppleScript string literal and NUM for an integer.</summary>
		static Regex Pattern(string pattern)
		{
			return new Regex(pattern.Replace("LIT", "\"((?:[^\"\\\\]|\\\\.)*)\"").Replace("NUM", @"(-?\d+)"));
		}

		static Tuple<Regex, Answer> Shape(string pattern, Answer answer)
		{
			return Tuple.Create(Pattern(pattern), answer);
		}

		/// <summary>Runs a script told to "Microsoft Word"; throws WordScriptException as AppleScript errs.</summary>
		internal static object RunScript(string script)
		{
			lock (sync)
			{
				foreach (Tuple<Regex, Answer> shape in scripts)
				{
					Match m = shape.Item1.Match(script);
					if (m.Success)
					{
						return shape.Item2(m, documents.LastOrDefault());
					}
				}
				throw new WordScriptException("Microsoft Word got an error: the stand-in does not know this script.", -1708);
			}
		}

		static int Number(Match m, int group)
		{
			return int.Parse(m.Groups[group].Value);
		}

		/// <summary>The text of a string literal: \" \\ \r \n \t undone.</summary>
		static string Text(Match m, int group)
		{
			return Regex.Replace(m.Groups[group].Value, @"\\(.)", e =>
				e.Groups[1].Value == "r" ? "\r" : e.Groups[1].Value == "n" ? "\n" : e.Groups[1].Value == "t" ? "\t" : e.Groups[1].Value);
		}

		static List<object> List(params object[] items)
		{
			return items.ToList();
		}

		/// <summary>A script whose result variable is set only inside "if (exists active document)" fails without one.</summary>
		static WordDocument Need(WordDocument doc, string variable)
		{
			if (doc == null)
			{
				throw new WordScriptException("The variable " + variable + " is not defined.", -2753);
			}
			return doc;
		}

		/// <summary>The record {n:, s:, e:, t:} of paragraph n (from 1); its text ends with its '\r'.</summary>
		static KeyValuePair<string, object>[] Paragraph(WordDocument doc, int n)
		{
			List<int[]> paragraphs = doc.Paragraphs();
			if (n < 1 || n > paragraphs.Count)
			{
				throw new WordScriptException("The variable newpara is not defined.", -2753);
			}
			return Paragraph(doc, paragraphs[n - 1], n);
		}

		static KeyValuePair<string, object>[] Paragraph(WordDocument doc, int[] p, int n)
		{
			return new[]
			{
				new KeyValuePair<string, object>("n", n), new KeyValuePair<string, object>("s", p[0]),
				new KeyValuePair<string, object>("e", p[1]), new KeyValuePair<string, object>("t", doc.Get(p[0], p[1]))
			};
		}

		static object Edit(WordDocument doc, Match m)
		{
			if (doc != null)
			{
				doc.Replace(Number(m, 1), Number(m, 2), Text(m, 3), true);
			}
			return null;
		}

		/// <summary>Each range still holding its original text (AppleScript compares ignoring case) is
		/// replaced; the answer lists each step's change in length as a one-item list.</summary>
		static List<object> ReplaceAll(string script, WordDocument doc)
		{
			List<object> deltas = new List<object>();
			foreach (Match m in replaceStep.Matches(script))
			{
				int before = doc.Text.Length;
				if (string.Equals(doc.Get(Number(m, 1), Number(m, 2)), Text(m, 3), StringComparison.OrdinalIgnoreCase))
				{
					doc.Replace(Number(m, 1), Number(m, 2), Text(m, 4), true);
				}
				deltas.Add(List(doc.Text.Length - before));
			}
			Match found = find.Match(script);
			if (found.Success)
			{
				Find(doc, found);
			}
			return deltas;
		}

		/// <summary>Sets the selection, then finds the text inside it (ignoring case) and selects what it found.</summary>
		static bool Find(WordDocument doc, Match m)
		{
			doc.SelectionStart = doc.Clamp(Number(m, 1));
			doc.SelectionEnd = Math.Max(doc.SelectionStart, doc.Clamp(Number(m, 2)));
			string text = Text(m, 3);
			int at = text.Length == 0 ? -1 : doc.Text.IndexOf(text, doc.SelectionStart, doc.SelectionEnd - doc.SelectionStart, StringComparison.OrdinalIgnoreCase);
			if (at >= 0)
			{
				doc.SelectionStart = at;
				doc.SelectionEnd = at + text.Length;
			}
			return at >= 0;
		}

		static object AddComment(WordDocument doc, Match m)
		{
			if (doc != null)
			{
				int start = doc.Clamp(Number(m, 1));
				int end = Math.Max(start, doc.Clamp(Number(m, 2)));
				doc.Replace(end, end, "\x05", true);
				doc.Comments.Add(new WordComment { Start = start, Anchor = end, Text = Text(m, 3) });
			}
			return null;
		}

		static object AddBookmark(WordDocument doc, Match m)
		{
			if (doc != null)
			{
				doc.Bookmarks[Text(m, 1)] = new[] { doc.Clamp(Number(m, 2)), doc.Clamp(Number(m, 3)) };
			}
			return null;
		}

		static object DeleteBookmark(WordDocument doc, Match m)
		{
			if (m.Groups[2].Success)
			{
				doc = documents.LastOrDefault(d => d.Name == Text(m, 2));
			}
			if (doc != null)
			{
				doc.Bookmarks.Remove(Text(m, 1));
			}
			return null;
		}

		static object SelectBookmark(WordDocument doc, string name)
		{
			int[] range;
			if (!doc.Bookmarks.TryGetValue(name, out range))
			{
				throw new WordScriptException("Microsoft Word got an error: bookmark \"" + name + "\" of active document doesn't understand the select message.", -1708);
			}
			doc.SelectionStart = range[0];
			doc.SelectionEnd = range[1];
			return null;
		}
	}
}
