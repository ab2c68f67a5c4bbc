// Stand-in for CoreServices' UTType functions: the text of a four-character type code.
using System;
using Monobjc.Foundation;

namespace Monobjc.CoreServices
{
	public static class UTType
	{
		/// <summary>'list' gives "list", 'utxt' gives "utxt", ...</summary>
		public static NSString UTCreateStringForOSType(uint code)
		{
			return new string(new[] { (char)(code >> 24), (char)((code >> 16) & 0xFF), (char)((code >> 8) & 0xFF), (char)(code & 0xFF) });
		}
	}
}
