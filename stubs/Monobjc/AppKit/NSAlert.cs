// Stand-in for AppKit's NSAlert: RunModal prints the message and buttons to the console and takes the
// answer from the next console line while the console runs (else the first button).
using System;
using System.Collections.Generic;
using System.Linq;
using Monobjc.Foundation;

namespace Monobjc.AppKit
{
	public class NSAlert : NSObject
	{
		public const int NSAlertFirstButtonReturn = 1000;

		readonly List<NSButton> buttons = new List<NSButton>();

		public NSAlert() { }

		public NSString MessageText { get; set; }

		public NSAlertStyle AlertStyle { get; set; }

		public NSImage Icon { get; set; }

		public NSButton AddButtonWithTitle(NSString title)
		{
			NSButton button = new NSButton { Title = title };
			buttons.Add(button);
			return button;
		}

		/// <summary>Shows the alert on the console; returns 1000 + the index of the chosen button.</summary>
		public NSInteger RunModal()
		{
			List<string> titles = buttons.Select(b => (string)b.Title ?? string.Empty).ToList();
			if (titles.Count == 0)
			{
				titles.Add("OK");
			}
			lock (StandInConsole.AlertLock)
			{
				string line = StandInConsole.AskAlertAnswer(string.Format("[ALERT] {0}\n  buttons: {1}", (string)MessageText, string.Join(" | ", titles)));
				int index = Choose(line, titles);
				StandInConsole.Out.WriteLine("  answer: {0}", titles[index]);
				return NSAlertFirstButtonReturn + index;
			}
		}

		/// <summary>A button by title (any case) or number 1..n; anything else is the first button.</summary>
		static int Choose(string line, List<string> titles)
		{
			string answer = (line ?? string.Empty).Trim();
			int number;
			if (int.TryParse(answer, out number) && number >= 1 && number <= titles.Count)
			{
				return number - 1;
			}
			int index = titles.FindIndex(t => string.Equals(t, answer, StringComparison.OrdinalIgnoreCase));
			if (index < 0 && answer.Length > 0)
			{
				StandInConsole.Out.WriteLine("  (no button \"{0}\"; taking the first)", answer);
			}
			return Math.Max(index, 0);
		}
	}

	public enum NSAlertStyle
	{
		Warning = 0,
		Informational = 1,
		Critical = 2,
		NSWarningAlertStyle = 0,
		NSCriticalAlertStyle = 2
	}
}
