// Stand-in for Foundation's NSAppleEventDescriptor: the value a script gave, with its type code,
// its items, its text and the Description text that AppleScript prints for it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Monobjc.Foundation
{
	public class NSAppleEventDescriptor : NSObject
	{
		// null, bool, int, string, List<object> (a list) or KeyValuePair<string, object>[] (a record)
		readonly object value;

		public NSAppleEventDescriptor(object value)
		{
			this.value = value;
		}

		/// <summary>The four-character type code: 'utxt', 'long', 'bool', 'list', 'reco' or 'null'.</summary>
		public uint DescriptorType
		{
			get
			{
				string code = value is string ? "utxt" : value is int ? "long" : value is bool ? "bool" : value is List<object> ? "list" : value is KeyValuePair<string, object>[] ? "reco" : "null";
				return code.Aggregate(0u, (c, ch) => (c << 8) | ch);
			}
		}

		/// <summary>Text, numbers and booleans as text; null for lists and records.</summary>
		public NSString StringValue
		{
			get { return value is string || value is int ? value.ToString() : value is bool ? ((bool)value ? "true" : "false") : null; }
		}

		/// <summary>A list's items; a record has one item, its 'usrf' list of labels and values.</summary>
		public NSInteger NumberOfItems
		{
			get { return value is List<object> ? ((List<object>)value).Count : value is KeyValuePair<string, object>[] ? 1 : 0; }
		}

		/// <summary>The item at index (from 1), or null.</summary>
		public NSAppleEventDescriptor DescriptorAtIndex(NSInteger index)
		{
			KeyValuePair<string, object>[] record = value as KeyValuePair<string, object>[];
			List<object> items = record != null ? new List<object> { record.SelectMany(f => new[] { f.Key, f.Value }).ToList() } : value as List<object>;
			return items != null && index >= 1 && index <= items.Count ? new NSAppleEventDescriptor(items[index - 1]) : null;
		}

		public override NSString Description
		{
			get { return "<NSAppleEventDescriptor: " + Print(value) + ">"; }
		}

		/// <summary>
		/// AppleScript's print form: text 'utxt'("...") (backslash and quote escaped), numbers bare,
		/// lists [ a, b ] (empty: [  ]), records { 'usrf':[ 'utxt'("label"), value, ... ] }.
		/// </summary>
		static string Print(object value)
		{
			KeyValuePair<string, object>[] record = value as KeyValuePair<string, object>[];
			if (record != null)
			{
				return "{ 'usrf':" + Print(record.SelectMany(f => new[] { f.Key, f.Value }).ToList()) + " }";
			}
			if (value is List<object>)
			{
				return "[ " + string.Join(", ", ((List<object>)value).Select(Print)) + " ]";
			}
			if (value is string)
			{
				return "'utxt'(\"" + ((string)value).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\")";
			}
			return value is int ? value.ToString() : value is bool ? ((bool)value ? "'true'" : "'fals'") : "'null'()";
		}
	}
}
