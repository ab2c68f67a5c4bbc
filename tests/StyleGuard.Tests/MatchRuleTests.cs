// The match bookkeeping the checking jobs rest on, in process: AppDelegate's private members reached
// by reflection on an AppDelegate that is never awakened (no nib, no timers, no Word, no core state).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PrivoLix.StyleGuard.Core;
using Xunit;
using Para = StyleGuard.ScriptHelper.WordParagraph;

namespace StyleGuard.Tests
{
	[Xunit.Collection("Program")]
	public class MatchRuleTests
	{
		const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
		static readonly StyleRule Utilize = new StyleRule { ID = Guid.NewGuid(), Suggestion = "use" };
		static readonly StyleRule Over = new StyleRule { ID = Guid.NewGuid(), Suggestion = "more than $1" };
		readonly AppDelegate app = new AppDelegate();

		T Get<T>(string field)
		{
			return (T)typeof(AppDelegate).GetField(field, Private).GetValue(app);
		}

		void Set(string field, object value)
		{
			typeof(AppDelegate).GetField(field, Private).SetValue(app, value);
		}

		object Call(string method, params object[] args)
		{
			return typeof(AppDelegate).GetMethod(method, Private, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(app, args);
		}

		List<AdjustedMatchItem> Matches
		{
			get { return Get<List<AdjustedMatchItem>>("arrMatches"); }
		}

		/// <summary>A paragraph as Word reports it: its range runs past its '\r', its text stops before.</summary>
		static Para P(int n, int s, string t)
		{
			return new Para { n = n, s = s, e = s + t.Length + 1, t = t };
		}

		static AdjustedMatchItem M(Para p, string text, StyleRule rule, string suggestion, int occurrence = 0)
		{
			int at = -1;
			for (int i = 0; i <= occurrence; i++)
			{
				at = p.t.IndexOf(text, at + 1, StringComparison.Ordinal);
			}
			return new AdjustedMatchItem(new MatchedItem { start = at, length = text.Length, text = text, suggestion = suggestion, styleRule = rule }, p.s, p.n);
		}

		/// <summary>Sets the caches as ProcessParagraphs leaves them.</summary>
		void Load(IList<Para> paras, params AdjustedMatchItem[] matches)
		{
			Set("listPara", paras);
			Set("arrMatches", matches.ToList());
			Set("dictMatches", matches.GroupBy(m => m.Match.styleRule.ID).ToDictionary(g => g.Key, g => g.Count()));
			Set("hyperlinks", new List<HyperlinkObject>());
			Set("comments", new List<CommentObject>());
			Set("deletions", new List<DeletionObject>());
			Set("docCharCount", paras.Last().e);
		}

		void Update(IList<Para> oldParas, IList<Para> newParas, int start, int end)
		{
			object[] args = { oldParas, newParas, start, end };
			typeof(AppDelegate).GetMethod("UpdateMatchesInPara", Private).Invoke(app, args);
		}

		static readonly Para A = P(1, 0, "We utilize tools. They utilize more."), B = P(2, 37, "It costs over 5 dollars."), C = P(3, 62, "Then utilize it.");

		[Fact]
		public void InsertedParagraphMovesTheMatchesAfterIt()
		{
			// TimerFired's range for old A B C, new A X B C: from 1 (X) to 1 (the end walk stops at B).
			AdjustedMatchItem over = M(B, "over 5", Over, "more than 5"), later = M(C, "utilize", Utilize, "use");
			Load(new List<Para> { A, B, C }, M(A, "utilize", Utilize, "use"), over, later);
			Para x = P(2, 37, "New text.");
			Update(new List<Para> { A, B, C }, new List<Para> { A, x, P(3, 47, B.t), P(4, 72, C.t) }, 1, 1);
			Assert.Equal(3, Matches.Count);
			Assert.Equal(new[] { 3, 4 }, new[] { over.ParagraphIndex, later.ParagraphIndex });
			Assert.Equal(new[] { 56, 77 }, new[] { over.AdjustedStart, later.AdjustedStart });
		}

		[Fact]
		public void RemovedParagraphLosesItsMatchesAndLaterOnesMoveBack()
		{
			// Old A B C D, new A C D: the range is 1 to 1 (C, read again); D moves back.
			Para d = P(4, 79, "Or utilize me.");
			AdjustedMatchItem later = M(d, "utilize", Utilize, "use");
			Load(new List<Para> { A, B, C, d }, M(A, "utilize", Utilize, "use"), M(B, "over 5", Over, "more than 5"), M(C, "utilize", Utilize, "use"), later);
			Update(new List<Para> { A, B, C, d }, new List<Para> { A, P(2, 37, C.t), P(3, 54, d.t) }, 1, 1);
			Assert.Equal(new[] { 3, 57 }, Matches.Select(m => m.AdjustedStart));
			Assert.Equal(3, later.ParagraphIndex);
			Assert.Equal(0, Get<Dictionary<Guid, int>>("dictMatches")[Over.ID]);
			Assert.Equal(2, Get<Dictionary<Guid, int>>("dictMatches")[Utilize.ID]);
		}

		[Fact]
		public void ChangeReachingTheEndDropsTheOldMatchesOfTheBlock()
		{
			AdjustedMatchItem[] matches = { M(A, "utilize", Utilize, "use"), M(B, "over 5", Over, "more than 5"), M(C, "utilize", Utilize, "use") };
			// Old A B C, new A C: the range is 1 to 1; C is read again, its old match must not stay.
			Load(new List<Para> { A, B, C }, matches);
			Update(new List<Para> { A, B, C }, new List<Para> { A, P(2, 37, C.t) }, 1, 1);
			Assert.Equal(new[] { 3 }, Matches.Select(m => m.AdjustedStart));
			// Old A B C, new A B: every paragraph both hold is equal, the range is 2 to 1.
			Load(new List<Para> { A, B, C }, matches);
			Update(new List<Para> { A, B, C }, new List<Para> { A, B }, 2, 1);
			Assert.Equal(new[] { 3, 46 }, Matches.Select(m => m.AdjustedStart));
			Assert.Equal(1, Get<Dictionary<Guid, int>>("dictMatches")[Utilize.ID]);
			// An unknown range drops every match.
			Update(new List<Para> { A, B }, new List<Para> { A }, -1, -1);
			Assert.Empty(Matches);
		}

		[Fact]
		public void MatchesAtOneStartKeepTheLongerOne()
		{
			Para p = P(1, 0, "We utilizes it over 5 times.");
			AdjustedMatchItem shortOne = M(p, "utilize", Utilize, "use"), longOne = M(p, "utilizes", Utilize, "uses");
			AdjustedMatchItem plain = M(p, "over 5", Over, "more"), richer = M(p, "over 5", Over, "more than 5"), other = M(p, "times", Over, "x");
			object[] args = { new List<AdjustedMatchItem> { shortOne, longOne, plain, richer, other } };
			typeof(AppDelegate).GetMethod("SanitizeMatchList", Private).Invoke(app, args);
			Assert.Equal(new[] { longOne, richer, other }, (List<AdjustedMatchItem>)args[0]);
			// Three at one start, the longest last: only it stays.
			AdjustedMatchItem utili = M(p, "utili", Utilize, "x"), uti = M(p, "uti", Utilize, "x"), utiliz = M(p, "utiliz", Utilize, "x");
			args[0] = new List<AdjustedMatchItem> { utili, uti, utiliz };
			typeof(AppDelegate).GetMethod("SanitizeMatchList", Private).Invoke(app, args);
			Assert.Equal(new[] { utiliz }, (List<AdjustedMatchItem>)args[0]);
		}

		[Fact]
		public void ClosestMatchIsTheOneAtOrBeforeTheLocationOrTheNextWhenPreferred()
		{
			Load(new List<Para> { A, B }, M(A, "utilize", Utilize, "use"), M(A, "utilize", Utilize, "use", 1), M(B, "over 5", Over, "more than 5"));
			Func<int, bool, int> closest = (at, next) => (int)Call("FindClosestMatchIndexForLocation", at, next);
			Assert.Equal(-1, closest(0, false));
			Assert.Equal(0, closest(0, true));
			Assert.Equal(0, closest(15, false));
			Assert.Equal(1, closest(15, true));
			Assert.Equal(1, closest(23, false));
			Assert.Equal(2, closest(90, true));
			Set("arrMatches", new List<AdjustedMatchItem>());
			Assert.Equal(-1, closest(10, true));
		}
	}
}
