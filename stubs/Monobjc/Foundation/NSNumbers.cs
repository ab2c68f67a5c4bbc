// Stand-in for Monobjc's native number types (CGFloat, NSInteger, NSUInteger) and Foundation's NSNumber.
using System;
using System.Globalization;
using Monobjc.Foundation;

namespace Monobjc
{
	public struct CGFloat
	{
		readonly double value;

		public CGFloat(double value) { this.value = value; }

		public static implicit operator CGFloat(double value) { return new CGFloat(value); }

		public static implicit operator double(CGFloat value) { return value.value; }

		public static explicit operator float(CGFloat value) { return (float)value.value; }

		public override string ToString() { return value.ToString(CultureInfo.InvariantCulture); }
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

		public static implicit operator NSUInteger(uint value) { return new NSUInteger(value); }

		public static explicit operator NSUInteger(int value) { return new NSUInteger((uint)value); }

		public static implicit operator uint(NSUInteger value) { return value.value; }

		public static explicit operator int(NSUInteger value) { return (int)value.value; }

		public override string ToString() { return value.ToString(CultureInfo.InvariantCulture); }
	}
}

namespace Monobjc.Foundation
{
	public class NSNumber : NSObject
	{
		readonly double value;

		public NSNumber() { }

		public NSNumber(double value) { this.value = value; }

		public static NSNumber NumberWithInt(int value) { return new NSNumber(value); }

		public static NSNumber NumberWithDouble(double value) { return new NSNumber(value); }

		public static NSNumber NumberWithBool(bool value) { return new NSNumber(value ? 1 : 0); }

		public int IntValue { get { return (int)value; } }

		public double DoubleValue { get { return value; } }

		public bool BoolValue { get { return value != 0; } }

		public NSString StringValue { get { return new NSString(ToString()); } }

		public override bool Equals(object obj)
		{
			NSNumber other = obj as NSNumber;
			return other != null && other.value == value;
		}

		public override int GetHashCode() { return value.GetHashCode(); }

		public override string ToString() { return value.ToString(CultureInfo.InvariantCulture); }
	}
}
