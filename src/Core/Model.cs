using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace PrivoLix.StyleGuard.Core
{
	public enum RuleCategory
	{
		Undetermined,
		Usage,
		Capitalization,
		SpellCheck
	}

	public class StyleBase
	{
		public string Name { get; set; }
		public StyleCollection ParentCollection { get; set; }
	}

	public class Style : StyleBase
	{
		public string SourceID { get; set; }
		public string Description { get; set; }
		/// <summary>Style category name, a key of ParentCollection.CategoryList.</summary>
		public string Category { get; set; }
		/// <summary>1 is the lowest importance.</summary>
		public int Importance { get; set; }
		public List<StyleRule> Rules { get; } = new List<StyleRule>();

		public string FormattedDescription
		{
			get { return WebUtility.HtmlEncode(Description ?? string.Empty).Replace("\n", "<br/>"); }
		}
	}

	public class StyleRule
	{
		static readonly HashSet<Guid> ignoredIds = new HashSet<Guid>();

		public Guid ID { get; set; }
		public Style ParentStyle { get; set; }
		/// <summary>A .NET regular expression.</summary>
		public string MatchExpression { get; set; }
		/// <summary>Replacement in Regex.Replace form ($1 for groups); empty when there is none.</summary>
		public string Suggestion { get; set; }
		public RuleCategory Category { get; set; }
		public bool IsInformational { get; set; }
		public bool IsIssue { get; set; }
		public string AdditionalDescription { get; set; }
		internal Regex Regex { get; set; }

		/// <summary>
		/// Ignored rules stay out of the search dictionary. Kept by rule ID, so a reload of the
		/// collections in the same session keeps them ignored.
		/// </summary>
		public bool Ignored
		{
			get { lock (ignoredIds) return ignoredIds.Contains(ID); }
			set { lock (ignoredIds) { if (value) ignoredIds.Add(ID); else ignoredIds.Remove(ID); } }
		}

		internal static void ForgetIgnored()
		{
			lock (ignoredIds) ignoredIds.Clear();
		}
	}

	public class MatchedItem
	{
		/// <summary>Position in the analyzed text plus the offset given to AnalyzeText.</summary>
		public int start;
		public int length;
		public string text;
		public string suggestion;
		public string leftContext;
		public string rightContext;
		public bool leftContextEndText;
		public bool rightContextEndText;
		public StyleRule styleRule;
	}
}
