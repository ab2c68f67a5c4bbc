// Stand-in for Foundation's NSAppleScript: a script told to "Microsoft Word" goes to the Word
// stand-in; any other script fails, as AppleScript does with no application to answer it.
using System;
using Monobjc.Word;

namespace Monobjc.Foundation
{
	public class NSAppleScript : NSObject
	{
		readonly string source;

		public NSAppleScript(NSString source)
		{
			this.source = source;
		}

		/// <summary>The result (null when the script gives none), or null and errorInfo on failure.</summary>
		public NSAppleEventDescriptor ExecuteAndReturnError(out NSDictionary errorInfo)
		{
			errorInfo = null;
			try
			{
				if (source == null || !source.Contains("tell application \"Microsoft Word\""))
				{
					throw new WordScriptException("No application answers this script here: the stand-in runs only scripts told to \"Microsoft Word\".", -1708);
				}
				object value = WordApplication.RunScript(source);
				return value == null ? null : new NSAppleEventDescriptor(value);
			}
			catch (Exception e)
			{
				NSMutableDictionary error = new NSMutableDictionary();
				error.SetObjectForKey((NSString)e.Message, (NSString)"NSAppleScriptErrorMessage");
				error.SetObjectForKey(NSNumber.NumberWithInt(e is WordScriptException ? ((WordScriptException)e).Number : -2700), (NSString)"NSAppleScriptErrorNumber");
				errorInfo = error;
				return null;
			}
		}
	}
}
