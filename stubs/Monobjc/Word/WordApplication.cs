// Stand-in for Microsoft Word: the documents it holds and the console's `word ...` commands.
// The answers to the program's AppleScript are in WordScripts.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Monobjc.Word
{
	/// <summary>A comment: its range runs from Start to its anchor character '\x05' at Anchor.</summary>
	public class WordComment
	{
		public int Start;
		public int Anchor;
		public string Text;
	}

	/// <summary>
	/// An open document: a plain-text file, one paragraph a line, held as the lines each ended by
	/// '\r'. Positions are character offsets from 0. Changes stay in memory.
	/// </summary>
	public class WordDocument
	{
		public string Path;
		public string Name;
		public string Text = "\r";
		public readonly Dictionary<string, int[]> Bookmarks = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
		public readonly List<WordComment> Comments = new List<WordComment>();
		public int SelectionStart;
		public int SelectionEnd;
		public bool ShowBookmarks;
		public bool ShowComments;
		public bool Protected;

		public static string ReadText(string path)
		{
			string text = File.ReadAllText(path, Encoding.UTF8).Replace("\r\n", "\n").Replace('\r', '\n');
			if (text.EndsWith("\n"))
			{
				text = text.Substring(0, text.Length - 1);
			}
			return text.Replace('\n', '\r') + "\r";
		}

		public int Clamp(int position)
		{
			return Math.Max(0, Math.Min(position, Text.Length));
		}

		public string Get(int start, int end)
		{
			start = Clamp(start);
			return Text.Substring(start, Math.Max(start, Clamp(end)) - start);
		}

		/// <summary>Replaces start..end by text; bookmarks, comments and selection follow the edit.</summary>
		public void Replace(int start, int end, string text, bool checkProtection)
		{
			if (checkProtection && Protected)
			{
				throw new WordScriptException("Microsoft Word got an error: This method or property is not available because the document is locked for editing.", -2700);
			}
			start = Clamp(start);
			end = Math.Max(start, Clamp(end));
			int delta = text.Length - (end - start);
			Text = Text.Substring(0, start) + text + Text.Substring(end);
			if (!Text.EndsWith("\r"))
			{
				Text += "\r";
			}
			Func<int, int> shift = p => p <= start ? p : p >= end ? p + delta : Math.Min(p, start + text.Length);
			Comments.RemoveAll(c => c.Anchor >= start && c.Anchor < end);
			foreach (WordComment c in Comments)
			{
				c.Start = shift(c.Start);
				c.Anchor = c.Anchor >= end ? c.Anchor + delta : c.Anchor;
			}
			foreach (int[] range in Bookmarks.Values)
			{
				range[0] = shift(range[0]);
				range[1] = shift(range[1]);
			}
			SelectionStart = shift(SelectionStart);
			SelectionEnd = shift(SelectionEnd);
		}

		/// <summary>Each paragraph as {start, end}; the end is just past its '\r'.</summary>
		public List<int[]> Paragraphs()
		{
			List<int[]> paragraphs = new List<int[]>();
			for (int start = 0; start < Text.Length;)
			{
				int end = Text.IndexOf('\r', start) + 1;
				end = end == 0 ? Text.Length : end;
				paragraphs.Add(new[] { start, end });
				start = end;
			}
			return paragraphs;
		}

		public int Words()
		{
			return Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
		}

		public static string Visible(string text)
		{
			return text.Replace('\x05', '`').Replace("\r", "\\r");
		}
	}

	public static partial class WordApplication
	{
		static readonly object sync = new object();
		// Open documents, the front (active) one last.
		static readonly List<WordDocument> documents = new List<WordDocument>();

		/// <summary>True once Word has been started (the first `word open`).</summary>
		public static bool IsRunning { get; private set; }

		/// <summary>The front document, or null when Word has none open.</summary>
		public static WordDocument ActiveDocument
		{
			get { lock (sync) { return documents.LastOrDefault(); } }
		}

		/// <summary>Runs a console `word ...` command (the text after "word "); returns what to print.</summary>
		public static string Command(string arguments)
		{
			lock (sync)
			{
				string[] parts = (arguments ?? string.Empty).Trim().Split(new[] { ' ' }, 2);
				WordDocument doc = documents.LastOrDefault();
				if (parts[0] == "open" && parts.Length == 2)
				{
					return Open(parts[1].Trim());
				}
				if (parts[0] != "close" && parts[0] != "protect" && parts[0] != "show")
				{
					return "Word: use word open PATH | close | protect | show";
				}
				if (doc == null)
				{
					return "Word: no document is open";
				}
				if (parts[0] == "close")
				{
					documents.Remove(doc);
					return "Word: closed " + doc.Name;
				}
				if (parts[0] == "protect")
				{
					doc.Protected = !doc.Protected;
					return "Word: " + doc.Name + (doc.Protected ? " is protected" : " is not protected");
				}
				return Show(doc);
			}
		}

		/// <summary>
		/// Opens the file, or brings it to front if already open: then its text is read again from
		/// the file, as one edit of the part that differs, so marks around it keep their places.
		/// </summary>
		static string Open(string path)
		{
			path = Path.GetFullPath(path);
			string text;
			try
			{
				text = WordDocument.ReadText(path);
			}
			catch (Exception e)
			{
				return "Word: cannot open " + path + ": " + e.Message;
			}
			IsRunning = true;
			WordDocument doc = documents.FirstOrDefault(d => d.Path == path);
			documents.Remove(doc);
			string said = "Word: brought to front and read again ";
			if (doc == null)
			{
				doc = new WordDocument { Path = path, Name = System.IO.Path.GetFileName(path) };
				said = "Word: opened ";
			}
			documents.Add(doc);
			int head = 0;
			int tail = 0;
			string old = doc.Text;
			while (head < old.Length && head < text.Length && old[head] == text[head])
			{
				head++;
			}
			while (tail < old.Length - head && tail < text.Length - head && old[old.Length - 1 - tail] == text[text.Length - 1 - tail])
			{
				tail++;
			}
			doc.Replace(head, old.Length - tail, text.Substring(head, text.Length - head - tail), false);
			return said + doc.Name + " (" + doc.Paragraphs().Count + " paragraphs)";
		}

		static string Show(WordDocument doc)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("Word: {0} ({1}), front of {2} open; protected: {3}; bookmarks shown: {4}; comments shown: {5}\n",
				doc.Name, doc.Path, documents.Count, doc.Protected, doc.ShowBookmarks, doc.ShowComments);
			foreach (int[] p in doc.Paragraphs())
			{
				sb.AppendFormat("{0}-{1}: {2}\n", p[0], p[1], WordDocument.Visible(doc.Get(p[0], p[1] - 1)));
			}
			foreach (KeyValuePair<string, int[]> b in doc.Bookmarks)
			{
				sb.AppendFormat("bookmark {0} {1}-{2} \"{3}\"\n", b.Key, b.Value[0], b.Value[1], WordDocument.Visible(doc.Get(b.Value[0], b.Value[1])));
			}
			foreach (WordComment c in doc.Comments)
			{
				sb.AppendFormat("comment {0}-{1} on \"{2}\": {3}\n", c.Start, c.Anchor, WordDocument.Visible(doc.Get(c.Start, c.Anchor)), c.Text);
			}
			sb.AppendFormat("selection {0}-{1} \"{2}\"", doc.SelectionStart, doc.SelectionEnd, WordDocument.Visible(doc.Get(doc.SelectionStart, doc.SelectionEnd)));
			return sb.ToString();
		}
	}
}
