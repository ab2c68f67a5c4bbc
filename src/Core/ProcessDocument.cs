using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrivoLix.StyleGuard.Core
{
	/// <summary>
	/// Checks text against the search dictionary: the rules of the enabled collections that the
	/// user's settings let through.
	/// </summary>
	public static class ProcessDocument
	{
		const int ContextLength = 40;
		static readonly object sync = new object();
		static List<StyleRule> dictionary;

		public static void BuildSearchDictionary()
		{
			List<StyleRule> rules = new List<StyleRule>();
			foreach (StyleCollection col in UserSettings.EnabledCollections)
				foreach (Style style in col.EnabledStyles)
					rules.AddRange(style.Rules.Where(r => !r.Ignored
						&& (!r.IsInformational || UserSettings.ShowInformational)
						&& (!r.IsIssue || UserSettings.ShowIssues)));
			lock (sync)
				dictionary = rules;
			Console.WriteLine("[INFO] Search dictionary built with {0} rules.", rules.Count);
		}

		/// <summary>Empties the dictionary; the next AnalyzeText builds it again.</summary>
		public static void ClearDictionary()
		{
			lock (sync)
				dictionary = null;
		}

		/// <summary>Drops one rule from the current dictionary (until it is built again).</summary>
		public static void RemoveStyleEntry(StyleRule rule)
		{
			lock (sync)
				if (dictionary != null)
					dictionary = dictionary.Where(r => r.ID != rule.ID).ToList();
		}

		public static int EnabledRulesCount()
		{
			return Rules().Count;
		}

		/// <summary>
		/// Every match of every rule, ordered by start. The fillers '\b' and '\x05' split the text:
		/// no match spans or contains one.
		/// </summary>
		public static List<MatchedItem> AnalyzeText(string text, int offset)
		{
			List<MatchedItem> result = new List<MatchedItem>();
			if (string.IsNullOrEmpty(text))
				return result;
			List<StyleRule> rules = Rules();
			int segment = 0;
			for (int i = 0; i <= text.Length; i++)
			{
				if (i < text.Length && !IsFiller(text[i]))
					continue;
				if (i > segment)
				{
					foreach (StyleRule rule in rules)
					{
						for (Match m = rule.Regex.Match(text, segment, i - segment); m.Success; m = m.NextMatch())
							if (m.Length > 0)
								result.Add(CreateItem(text, m, rule, offset));
					}
				}
				segment = i + 1;
			}
			return result.OrderBy(mi => mi.start).ToList();
		}

		static List<StyleRule> Rules()
		{
			lock (sync)
			{
				if (dictionary == null)
					BuildSearchDictionary();
				return dictionary;
			}
		}

		static MatchedItem CreateItem(string text, Match m, StyleRule rule, int offset)
		{
			int from = m.Index, end = m.Index + m.Length, to = end;
			while (from > 0 && m.Index - from < ContextLength && !IsStop(text[from - 1]))
				from--;
			if (from > 0 && !IsStop(text[from - 1]))
			{
				// Cut by the length limit: drop the partial word.
				int space = text.IndexOf(' ', from, m.Index - from);
				if (space >= 0)
					from = space + 1;
			}
			while (to < text.Length && to - end < ContextLength && !IsStop(text[to]))
				to++;
			if (to < text.Length && !IsStop(text[to]) && to > end)
			{
				int space = text.LastIndexOf(' ', to - 1, to - end);
				if (space >= 0)
					to = space;
			}
			return new MatchedItem
			{
				start = m.Index + offset,
				length = m.Length,
				text = m.Value,
				suggestion = string.IsNullOrEmpty(rule.Suggestion) ? string.Empty : m.Result(rule.Suggestion),
				leftContext = text.Substring(from, m.Index - from).TrimStart(),
				rightContext = text.Substring(end, to - end).TrimEnd(),
				leftContextEndText = IsBlank(text, 0, from),
				rightContextEndText = IsBlank(text, to, text.Length),
				styleRule = rule
			};
		}

		static bool IsFiller(char c)
		{
			return c == '\b' || c == '\x05';
		}

		/// <summary>Context stops at fillers and line breaks.</summary>
		static bool IsStop(char c)
		{
			return IsFiller(c) || c == '\r' || c == '\n' || c == '\v' || c == '\f';
		}

		static bool IsBlank(string text, int from, int to)
		{
			for (int i = from; i < to; i++)
				if (!IsStop(text[i]) && !char.IsWhiteSpace(text[i]))
					return false;
			return true;
		}
	}
}
