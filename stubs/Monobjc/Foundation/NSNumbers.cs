// Stand-in for Monobjc's native number types (CGFloat, NSInteger, NSUInteger) and Foundation's NSNumber.
using System;
using System.Globalization;
using Monobjc.Foundation;

namespace Monobjc
{
	/// <summary>
	/// Wrappers converting to and from .NET numeric types.
	/// </summary>
	public struct CGFloat
	{
		readonly double value;

		public CGFloat(double value) { this.value = value; }

		public static implicit operator CGFloat(double value) { return new CGFloat(value); }

		public static explicit operator float(CGFloat value) { return (float)value.value; }
	}

	public struct NSInteger
	{
		readonly int value;

		public NSInteger(int value) { this.value = value; }

		public static implicit operator NSInteger(int value) { return new NSInteger(value); }

		public static implicit operator int(NSInteger value) { return value.value; }

		public override string ToString() { return value.ToString(CultureInfo.InvariantCulture); }
	}

	public struct NSUInteger
	{
		readonly uint value;

		public NSUInteger(uint value) { this.value = value; }

		public static explicit operator NSUInteger(int value) { return new NSUInteger((uint)value); }

		public static explicit operator int(NSUInteger value) { return (int)value.value; }
	}
}

namespace Monobjc.Foundation
{
	public class NSNumber : NSObject
	{
		/// <summary>
		/// Stores only a double; Foundation's NSNumber also keeps the type it was made from.
		/// </summary>
		readonly double value;

		public NSNumber(double value) { this.value = value; }

		public static NSNumber NumberWithInt(int value) { return new NSNumber(value); }

		public override string ToString() { return value.ToString(CultureInfo.InvariantCulture); }
	}
}
