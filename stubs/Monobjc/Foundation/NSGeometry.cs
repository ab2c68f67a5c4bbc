// Stand-in for Foundation's geometry: NSPoint, NSSize and NSRect with the NSMake…/NSInsetRect helpers.
using System;
using System.Globalization;

namespace Monobjc.Foundation
{
	/// <summary>
	/// Plain float structs for points, sizes and rects, printed in braces with invariant numbers.
	/// </summary>
	public struct NSPoint
	{
		public static readonly NSPoint NSZeroPoint = new NSPoint(0, 0);

		public float x;
		public float y;

		public NSPoint(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{{{0}, {1}}}", x, y);
		}
	}

	public struct NSSize
	{
		public float width;
		public float height;

		public NSSize(float width, float height)
		{
			this.width = width;
			this.height = height;
		}

		public static NSSize NSMakeSize(float width, float height) { return new NSSize(width, height); }

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{{{0}, {1}}}", width, height);
		}
	}

	public struct NSRect
	{
		public static readonly NSRect NSZeroRect = new NSRect(0, 0, 0, 0);

		public NSPoint origin;
		public NSSize size;

		public NSRect(float x, float y, float width, float height)
		{
			origin = new NSPoint(x, y);
			size = new NSSize(width, height);
		}

		public NSRect(NSPoint origin, NSSize size)
		{
			this.origin = origin;
			this.size = size;
		}

		public float MinX { get { return origin.x; } }

		public float MaxX { get { return origin.x + size.width; } }

		public float MinY { get { return origin.y; } }

		public float MaxY { get { return origin.y + size.height; } }

		public static NSRect NSMakeRect(float x, float y, float width, float height)
		{
			return new NSRect(x, y, width, height);
		}

		public static NSRect NSInsetRect(NSRect rect, float dx, float dy)
		{
			return new NSRect(rect.origin.x + dx, rect.origin.y + dy, rect.size.width - 2 * dx, rect.size.height - 2 * dy);
		}

		public override string ToString()
		{
			return string.Format("{{{0}, {1}}}", origin, size);
		}
	}
}
