// Stand-in for Foundation's NSString: a managed string that converts to and from System.String.
using System;

namespace Monobjc.Foundation
{
	/// <summary>
	/// Wraps a .NET string; the constructor turns null into an empty string.
	/// </summary>
	public class NSString : NSObject
	{
		readonly string value;

		public NSString() { value = string.Empty; }

		public NSString(string value) { this.value = value ?? string.Empty; }

		public static implicit operator NSString(string value)
		{
			return value == null ? null : new NSString(value);
		}

		public static implicit operator string(NSString value)
		{
			return value == null ? null : value.value;
		}

		public int Length
		{
			get { return value.Length; }
		}

		/// <summary>
		/// Needs the whole string to be an integer, unlike Foundation's intValue, which reads 12
		/// from "12ab".
		/// </summary>
		public int IntValue
		{
			get
			{
				int result;
				return int.TryParse(value.Trim(), out result) ? result : 0;
			}
		}

		public NSString SubstringToIndex(int index)
		{
			return new NSString(value.Substring(0, index));
		}

		public NSComparisonResult Compare(NSString other)
		{
			int c = string.CompareOrdinal(value, other == null ? null : other.value);
			return c < 0 ? NSComparisonResult.NSOrderedAscending : c > 0 ? NSComparisonResult.NSOrderedDescending : NSComparisonResult.NSOrderedSame;
		}

		public NSRange RangeOfString(NSString other)
		{
			int index = value.IndexOf(other.value, StringComparison.Ordinal);
			return index < 0 ? new NSRange(NSRange.NSNotFound, 0) : new NSRange((uint)index, (uint)other.value.Length);
		}

		public override bool Equals(object obj)
		{
			NSString other = obj as NSString;
			return other != null ? other.value == value : (obj is string && (string)obj == value);
		}

		public override int GetHashCode()
		{
			return value.GetHashCode();
		}

		public override string ToString()
		{
			return value;
		}
	}

	public enum NSComparisonResult
	{
		NSOrderedAscending = -1,
		NSOrderedSame = 0,
		NSOrderedDescending = 1
	}

	public struct NSRange
	{
		public const uint NSNotFound = uint.MaxValue;

		public uint location;
		public uint length;

		public NSRange(uint location, uint length)
		{
			this.location = location;
			this.length = length;
		}

		public static NSRange NSMakeRange(uint location, uint length)
		{
			return new NSRange(location, length);
		}
	}
}
