// Stand-in for the mouse and the screen: reads one command a line and runs it on the main thread
// (click, segment, row, combo, type, js, show, open, word, wait, quit); prints to the real standard
// output. While an alert waits, the next input line answers it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Monobjc.Foundation;
using Monobjc.WebKit;

namespace Monobjc.AppKit
{
	/// <summary>
	/// A background thread reads the input, and every command except wait runs on the main thread
	/// through OnMainThread. While that action runs, the reader blocks on the gate monitor until
	/// the action finishes. If the action raises an alert, AskAlertAnswer sets alertWaiting and
	/// waits on the same monitor, so the reader wakes, reads the next line and hands it over
	/// through Answer. Objects are looked up by their nib id in NSApplication.NibObjects. A failed
	/// command throws an exception, which ReadCommands prints as an error before going on to the
	/// next line. End of input ends the loop and terminates the application.
	/// </summary>
	public static class StandInConsole
	{
		/// <summary>One alert at a time asks for an answer.</summary>
		internal static readonly object AlertLock = new object();

		static readonly object gate = new object();
		static TextReader input;
		static bool running;
		static bool alertWaiting;
		static string alertAnswer;

		static StandInConsole()
		{
			Out = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
		}

		/// <summary>The real standard output (captured before the program sends Console.Out to its log).</summary>
		public static TextWriter Out { get; set; }

		/// <summary>Reads commands from the input on a thread of its own; end of input quits.</summary>
		public static void Start(TextReader reader)
		{
			lock (gate)
			{
				if (running)
				{
					return;
				}
				running = true;
				input = reader;
			}
			Thread thread = new Thread(ReadCommands) { IsBackground = true, Name = "StandInConsole" };
			thread.Start();
			Out.WriteLine("[console] ready");
		}

		/// <summary>Prints the alert, then waits for the next input line; null when the console does not run.</summary>
		internal static string AskAlertAnswer(string alert)
		{
			lock (gate)
			{
				if (!running)
				{
					Out.WriteLine(alert);
					return null;
				}
				alertWaiting = true;
				Out.WriteLine(alert);
				alertAnswer = null;
				Monitor.PulseAll(gate);
				while (alertWaiting)
				{
					Monitor.Wait(gate);
				}
				return alertAnswer;
			}
		}

		/// <summary>Gives the line to a waiting alert; false when none waits.</summary>
		static bool Answer(string line)
		{
			lock (gate)
			{
				if (!alertWaiting)
				{
					return false;
				}
				alertAnswer = line;
				alertWaiting = false;
				Monitor.PulseAll(gate);
				return true;
			}
		}

		static void ReadCommands()
		{
			while (true)
			{
				string line = input.ReadLine();
				if (Answer(line))
				{
					continue;
				}
				if (line == null)
				{
					break;
				}
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
				{
					continue;
				}
				Out.WriteLine("> {0}", line);
				try
				{
					Run(line);
				}
				catch (Exception ex)
				{
					Out.WriteLine("[console] error: {0}", ex.Message);
				}
			}
			lock (gate)
			{
				running = false;
			}
			Out.WriteLine("> quit (end of input)");
			Quit();
		}

		static void Run(string line)
		{
			string[] parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
			string verb = parts[0].ToLowerInvariant();
			string rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
			switch (verb)
			{
				case "wait":
					Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
					break;
				case "quit":
					Quit();
					break;
				case "word":
					OnMainThread(() => Print(Monobjc.Word.WordApplication.Command(rest)));
					break;
				case "open":
					OnMainThread(() => Open(rest));
					break;
				default:
					string[] args = rest.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
					if (args.Length == 0)
					{
						throw new ArgumentException("usage: " + verb + " ID ...");
					}
					OnMainThread(() => Execute(verb, args[0], args.Length > 1 ? args[1].Trim() : string.Empty));
					break;
			}
		}

		static void Quit()
		{
			OnMainThread(() => NSApplication.SharedApplication.Terminate(null));
		}

		/// <summary>Runs the action on the main thread; answers alerts it raises from the input meanwhile.</summary>
		static void OnMainThread(Action action)
		{
			bool done = false;
			Exception error = null;
			NSThread.PostToMainThread(() =>
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					error = ex;
				}
				finally
				{
					lock (gate)
					{
						done = true;
						Monitor.PulseAll(gate);
					}
				}
			});
			while (true)
			{
				lock (gate)
				{
					while (!done && !alertWaiting)
					{
						Monitor.Wait(gate);
					}
					if (done)
					{
						break;
					}
				}
				Answer(input.ReadLine());
			}
			if (error != null)
			{
				throw error is TargetInvocationException && error.InnerException != null ? error.InnerException : error;
			}
		}

		static void Print(string text)
		{
			if (!string.IsNullOrEmpty(text))
			{
				Out.WriteLine(text.TrimEnd('\r', '\n'));
			}
		}

		static T Find<T>(string id, string what) where T : class
		{
			Id obj;
			if (!NSApplication.NibObjects.TryGetValue(id, out obj))
			{
				throw new ArgumentException("no object with id " + id);
			}
			T result = obj as T;
			if (result == null)
			{
				throw new ArgumentException(id + " is not " + what);
			}
			return result;
		}

		static int Index(string text, int count, string what)
		{
			int n;
			if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 0 || (count >= 0 && n >= count))
			{
				throw new ArgumentException(string.Format("no {0} {1} (there are {2})", what, text, count));
			}
			return n;
		}

		static NSNotification Notification(string name, Id obj)
		{
			return new NSNotification(new NSString(name), obj);
		}

		static void Execute(string verb, string id, string rest)
		{
			switch (verb)
			{
				case "click":
					Click(id);
					break;
				case "segment":
					NSSegmentedControl segmented = Find<NSSegmentedControl>(id, "a segmented control");
					int segment = Index(rest, segmented.SegmentCount > 0 ? segmented.SegmentCount : -1, "segment");
					if (!segmented.IsEnabled || !segmented.IsEnabledForSegment(segment))
					{
						throw new InvalidOperationException(string.Format("segment {0} of {1} is disabled", segment, id));
					}
					segmented.SelectedSegment = segment;
					segmented.SendActionTo(segmented.Action, segmented.Target);
					break;
				case "row":
					NSTableView table = Find<NSTableView>(id, "a table view");
					int row = Index(rest, table.NumberOfRows, "row");
					if (!Native.ToBool(Native.Ask(table.Delegate, "tableView:shouldSelectRow:", table, row), true))
					{
						throw new InvalidOperationException(string.Format("row {0} of {1} cannot be selected", row, id));
					}
					table.SelectRowIndexesByExtendingSelection(NSIndexSet.IndexSetWithIndex(row), false);
					break;
				case "combo":
					NSComboBox combo = Find<NSComboBox>(id, "a combo box");
					combo.SelectItemAtIndex(Index(rest, combo.NumberOfItems, "item"));
					Native.Ask(combo.Delegate, "comboBoxSelectionDidChange:", Notification("NSComboBoxSelectionDidChangeNotification", combo));
					break;
				case "type":
					NSTextField field = Find<NSTextField>(id, "a text field");
					field.StringValue = Unquote(rest);
					Native.Ask(field.Delegate, "controlTextDidChange:", Notification("NSControlTextDidChangeNotification", field));
					break;
				case "js":
					Script(Find<WebView>(id, "a web view"), id, rest);
					break;
				case "show":
					Show(id);
					break;
				default:
					throw new ArgumentException("unknown command " + verb);
			}
		}

		static void Click(string id)
		{
			Id obj;
			NSApplication.NibObjects.TryGetValue(id, out obj);
			NSMenuItem item = obj as NSMenuItem;
			NSControl control = obj as NSControl;
			if (item == null && control == null)
			{
				throw new ArgumentException(obj == null ? "no object with id " + id : id + " is not a button or menu item");
			}
			if (!(item != null ? item.IsEnabled : control.IsEnabled))
			{
				throw new InvalidOperationException(id + " is disabled");
			}
			bool sent = item != null ? Native.SendAction(item.Action, item.Target, item) : control.SendActionTo(control.Action, control.Target);
			if (!sent)
			{
				throw new InvalidOperationException(id + " has no action its target answers");
			}
		}

		/// <summary>Sends the application delegate application:openFiles: with the paths (quoted or bare).</summary>
		static void Open(string rest)
		{
			List<string> paths = Arguments(rest).Select(p => Path.GetFullPath(p)).ToList();
			if (paths.Count == 0)
			{
				throw new ArgumentException("usage: open PATH...");
			}
			NSArray files = new NSArray(paths.Select(p => (Id)new NSString(p)));
			ObjectiveCRuntime.Send(NSApplication.SharedApplication.Delegate, "application:openFiles:", NSApplication.SharedApplication, files);
		}

		/// <summary>
		/// Runs window.external.NAME(args) on the web view's "external" object: the selector whose
		/// webScriptNameForSelector: is NAME and that isSelectorExcludedFromWebScript: lets through.
		/// </summary>
		static void Script(WebView view, string id, string call)
		{
			Match m = Regex.Match(call, @"^(?:window\.)?external\.(\w+)\s*\((.*)\)\s*;?$", RegexOptions.Singleline);
			if (!m.Success)
			{
				throw new ArgumentException("not a call of window.external: " + call);
			}
			Id external = view.WindowScriptObject.ValueForKey(new NSString("external"));
			if (external == null)
			{
				throw new InvalidOperationException(id + " has no external object");
			}
			string name = m.Groups[1].Value;
			string selector = null;
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
			foreach (string candidate in ObjectiveCRuntime.Messages(external.GetType(), flags).Select(m => m.Key).Distinct())
			{
				IntPtr sel = ObjectiveCRuntime.Selector(candidate);
				object scriptName = Native.Ask(external, "webScriptNameForSelector:", sel);
				string jsName = scriptName != null ? scriptName.ToString() : candidate.Replace(':', '_');
				if (jsName == name && !Native.ToBool(Native.Ask(external, "isSelectorExcludedFromWebScript:", sel), true))
				{
					selector = candidate;
					break;
				}
			}
			if (selector == null)
			{
				throw new InvalidOperationException("the page's external object offers no " + name);
			}
			object[] args = Arguments(m.Groups[2].Value).Select(a => (object)new NSString(a)).ToArray();
			ObjectiveCRuntime.Send(external, selector, args);
		}

		/// <summary>Arguments: "double" or 'single' quoted (with \ escapes), or bare words; commas between.</summary>
		static List<string> Arguments(string text)
		{
			List<string> result = new List<string>();
			foreach (Match m in Regex.Matches(text, @"""((?:[^""\\]|\\.)*)""|'((?:[^'\\]|\\.)*)'|([^,\s]+)"))
			{
				string value = m.Groups[3].Success ? m.Groups[3].Value : (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
				result.Add(m.Groups[3].Success ? value : Regex.Replace(value, @"\\(.)", "$1"));
			}
			return result;
		}

		static string Unquote(string text)
		{
			if (text.Length >= 2 && (text[0] == '"' || text[0] == '\'') && text[text.Length - 1] == text[0])
			{
				return text.Substring(1, text.Length - 2);
			}
			return text;
		}

		/// <summary>Prints what the object shows: "[show ID] summary", its lines, then "[/show]".</summary>
		static void Show(string id)
		{
			StringBuilder sb = new StringBuilder();
			if (id == "pasteboard")
			{
				sb.AppendFormat("[show pasteboard] {0}\n", (string)NSPasteboard.GeneralPasteboard.StringForType(NSPasteboard.NSStringPboardType));
			}
			else
			{
				Id obj = Find<Id>(id, "an object");
				sb.AppendFormat("[show {0}] ", id);
				if (obj is WebView)
				{
					WebView view = (WebView)obj;
					sb.AppendFormat("url={0}\n{1}\n", (string)view.MainFrameURL, view.MainFrame.HTML);
				}
				else if (obj is NSTableView)
				{
					NSTableView table = (NSTableView)obj;
					int count = table.NumberOfRows;
					sb.AppendFormat("rows={0} selected={1}\n", count, table.SelectedRow);
					for (int i = 0; i < count; i++)
					{
						sb.AppendFormat("{0}{1}: {2}\n", i == table.SelectedRow ? "* " : "  ", i, table.ObjectValueForRow(table.FirstColumn, i));
					}
				}
				else if (obj is NSComboBox)
				{
					NSComboBox combo = (NSComboBox)obj;
					int count = combo.NumberOfItems;
					sb.AppendFormat("text=\"{0}\" selected={1}\n", (string)combo.StringValue, combo.IndexOfSelectedItem);
					for (int i = 0; i < count; i++)
					{
						sb.AppendFormat("{0}{1}: {2}\n", i == combo.IndexOfSelectedItem ? "* " : "  ", i, combo.ItemObjectValueAtIndex(i));
					}
				}
				else if (obj is NSTextField)
				{
					sb.AppendFormat("{0}\n", (string)((NSTextField)obj).StringValue);
				}
				else if (obj is NSSegmentedControl)
				{
					NSSegmentedControl segmented = (NSSegmentedControl)obj;
					sb.AppendFormat("selected={0}\n", segmented.SelectedSegment);
					for (int i = 0; i < segmented.SegmentCount; i++)
					{
						sb.AppendFormat("{0}{1}: {2}{3}\n", segmented.IsSelectedForSegment(i) ? "* " : "  ", i, segmented.ImageForSegment(i), segmented.IsEnabledForSegment(i) ? string.Empty : " (disabled)");
					}
				}
				else if (obj is NSWindow)
				{
					NSWindow window = (NSWindow)obj;
					sb.AppendFormat("{0}{1} frame={2}\n", window.IsVisible ? "visible" : "hidden", window.IsMiniaturized ? " miniaturized" : string.Empty, window.Frame);
				}
				else
				{
					sb.AppendFormat("{0}{1}\n", obj.GetType().Name, Details(obj));
				}
			}
			Out.Write(sb.Append("[/show]").ToString().Replace("\r", string.Empty));
			Out.WriteLine();
		}

		static string Details(Id obj)
		{
			StringBuilder sb = new StringBuilder();
			NSView view = obj as NSView;
			if (view != null)
			{
				sb.AppendFormat(view.IsHidden ? " hidden" : " visible").AppendFormat(" frame={0}", view.Frame);
				if (view.ToolTip != null)
				{
					sb.AppendFormat(" tooltip=\"{0}\"", (string)view.ToolTip);
				}
			}
			NSControl control = obj as NSControl;
			if (control != null && !control.IsEnabled)
			{
				sb.Append(" disabled");
			}
			NSImage image = obj is NSButton ? ((NSButton)obj).Image : obj is NSImageView ? ((NSImageView)obj).Image : null;
			if (image != null)
			{
				sb.AppendFormat(" image={0}", image);
			}
			if (obj is NSProgressIndicator)
			{
				sb.AppendFormat(" value={0}", ((NSProgressIndicator)obj).DoubleValue.ToString(CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}
	}
}
