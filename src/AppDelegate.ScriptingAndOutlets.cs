/*
 * Lets pages in the app's WebKit views call back into the delegate, runs AppleScript on the main
 * thread, feeds the collection combo box, and binds the nib outlets. webScriptNameForSelector and
 * IsSelectorExcludedFromWebScript expose a fixed set of selectors to page script under colon-free
 * names. Those handlers then change shared view state such as visibleMatchIndex,
 * visibleCollectionIndex or the selected style row, and redraw. AppleScript goes through
 * ExecuteAppleScript, which refuses to run off the main thread and allows one run at a time on
 * appleScriptLock. The public ExecuteAppleScriptWith... wrappers hop to the main thread and block
 * until done, passing the suppress flag in and the result out through shared fields. Each outlet
 * property reads and writes an Objective-C instance variable by name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Monobjc;
using Monobjc.Foundation;
using Monobjc.AppKit;
using Monobjc.CoreServices;
using Monobjc.WebKit;
using PrivoLix.StyleGuard.Core;

namespace StyleGuard
{
	public partial class AppDelegate : NSObject, IFileChooser, INSNibAwaking
	{
		#region WebScript Exported Methods
		/// <summary>
		/// WebKit asks this for the name page script uses to call a selector: each listed selector
		/// is returned without its trailing colons, so "ShowAllStyles:::" becomes "ShowAllStyles".
		/// Any other selector, and the listed ones that have no colons, come back unchanged. A new
		/// exported method needs an entry both here and in IsSelectorExcludedFromWebScript.
		/// </summary>
		[ObjectiveCMessage("webScriptNameForSelector:")]
		public static NSString webScriptNameForSelector(IntPtr aSelector)
		{
			string name = ObjectiveCRuntime.Selector(aSelector);
			if (name.Equals("ShowStyleBySourceID:::"))
				name = "ShowStyleBySourceID";
			 else if(name.Equals("ShowAllStyles:::"))
				name = "ShowAllStyles";
			else if(name.Equals("GetActivationForm:"))
				name = "GetActivationForm";
			else if (name.Equals("ShowPrevMatch"))
				name = "ShowPrevMatch";
			else if (name.Equals("ShowNextMatch"))
				name = "ShowNextMatch";
			else if (name.Equals("SelectMatchRow:"))
				name = "SelectMatchRow";
			else if (name.Equals("Comment"))
				name = "Comment";
			else if (name.Equals("ApplyStyle"))
				name = "ApplyStyle";
			else if (name.Equals("ApplyStyleAll"))
				name = "ApplyStyleAll";
			else if (name.Equals("IgnoreStyleAll"))
				name = "IgnoreStyleAll";
			else if (name.Equals("DownloadCollection:"))
				name = "DownloadCollection";
			else if (name.Equals("ToggleCollection:"))
				name = "ToggleCollection";
			else if (name.Equals("DeleteCollection:"))
				name = "DeleteCollection";
			else if (name.Equals("SelectCollectionRow:"))
				name = "SelectCollectionRow";
			

			return new NSString(name);
		}
		
		/// <summary>
		/// Starts from excluded and clears the flag only for the fourteen selectors listed, so
		/// every other selector of this object stays hidden from page script.
		/// </summary>
		[ObjectiveCMessage("isSelectorExcludedFromWebScript:")]
		public static bool IsSelectorExcludedFromWebScript(IntPtr aSelector)
		{
			string name = ObjectiveCRuntime.Selector(aSelector);
			bool isExcluded = true;
			
			if(name.Equals("ShowStyleBySourceID:::") ||
			   name.Equals("ShowAllStyles:::") ||
			   name.Equals("GetActivationForm:") ||
			   name.Equals("ShowPrevMatch") ||
			   name.Equals("ShowNextMatch") ||
			   name.Equals("SelectMatchRow:") ||
			   name.Equals("Comment") ||
			   name.Equals("ApplyStyle") ||
			   name.Equals("ApplyStyleAll") ||
			   name.Equals("IgnoreStyleAll") ||
			   name.Equals("DownloadCollection:") ||
			   name.Equals("ToggleCollection:") ||
			   name.Equals("DeleteCollection:") ||
			   name.Equals("SelectCollectionRow:"))
				isExcluded = false;
			
			return isExcluded;
		}
		
		[ObjectiveCMessage("ShowStyleBySourceID:::")]
		public void ShowStyleBySourceID(NSString first, NSString second, NSString sourceId)
		{
			// Only the third argument is used; the first two are accepted so the selector matches
			// the three-argument call from the page.
			string sid = sourceId.ToString();
			// FindIndex gives -1 when no style has this SourceID; selectTableRowForClickedLink
			// ignores out-of-range indexes, so an unknown id does nothing.
			int i =	styles.FindIndex(
				delegate (Style st) 
				{
					return 0 == st.SourceID.CompareTo(sid);
				});
			
			selectTableRowForClickedLink(i);
		}
		
		[ObjectiveCMessage("ShowPrevMatch")]
		public void ShowPrevMatch()
		{
			// The lock is shared with ShowNextMatch; if it is not obtained within the timeout, the
			// click is dropped.
			if(!GetLock(1500))
			{
				Console.WriteLine("[WARNING] ShowPrevMatch: Failed to get lock");
				return; // we do not want to get into a queue
			}
			
			try
			{
				// Steps back one match but stops at 0: index 3 becomes 2, index 0 stays 0.
				visibleMatchIndex = (visibleMatchIndex > 0) ? --visibleMatchIndex : visibleMatchIndex;
				
				SafeUpdateSGDisplay(true,true);
			}
			catch(Exception ex)
			{ 
				Console.WriteLine("[ERROR] ShowPrevMatch failed. " + ex.Message); 
			}
			// Reached on both the normal and the caught-exception path, because the catch swallows
			// errors; this keeps a failed redraw from leaving the lock held.
			ReleaseLock();
		}
		
		[ObjectiveCMessage("ShowNextMatch")]
		public void ShowNextMatch()
		{
			if(!GetLock(1500))
			{
				Console.WriteLine("[WARNING] ShowNextMatch: Failed to get lock");
				return; // we do not want to get into a queue
			}
			try
			{
				// Steps forward but stops at the last match: with 5 matches index 4 stays 4. With
				// no matches, Count - 1 is -1, so the index is left as it is.
				visibleMatchIndex = (visibleMatchIndex < (arrMatches.Count - 1)) ? ++visibleMatchIndex : visibleMatchIndex;

				SafeUpdateSGDisplay(true,true);
			}
			catch(Exception ex)
			{ 
				Console.WriteLine("[ERROR] ShowNextMatch failed. " + ex.Message); 
			}
			ReleaseLock();
		}
		
		[ObjectiveCMessage("SelectCollectionRow:")]
		public void SelectCollectionRow(NSString name)
		{
			// Linear search by name; the first collection with an equal name wins and the loop
			// breaks, and a name with no match changes nothing.
			for(int i = 0; i < listCollections.Count; i++)
			{
				Collection c = listCollections[i];
				if(c.name.CompareTo((string)name) == 0)
				{
					visibleCollectionIndex = i;
					NSString html = CreateCollectionListViewHtml();
					// The list HTML is rebuilt after visibleCollectionIndex changes so the newly
					// chosen row is drawn; this call does not wait for the main thread.
					PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowCollectionListHtml:"), html, false);

					// Name and description are HTML-encoded before going into the page, and the
					// stylesheet is linked from the stored data path. An empty or null description
					// shows the fallback sentence instead.
					string detailHtml = string.Format("<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><link href=\"{0}/styles.css\" rel=\"stylesheet\" type=\"text/css\" /></head><body><div style='padding-bottom: 10px;color:#777777'><h2>{1}</h2><br>{2}</div></body></html>", dataStore.GetStoredValue(STR_DATA_PATH_KEY), System.Net.WebUtility.HtmlEncode(c.name), string.IsNullOrEmpty(c.desc) ? "No description available." : System.Net.WebUtility.HtmlEncode(c.desc));
										
					SafeShowDetailHtml(detailHtml);
					
					break;
				}
			}
		}
		
		[ObjectiveCMessage("SelectMatchRow:")]
		public void SelectMatchRow(NSString strRowIndex)
		{
			int messageIndex = 0;
			// Text that is not an integer leaves visibleMatchIndex unchanged and skips the redraw.
			if(int.TryParse(strRowIndex, out messageIndex))
			{
				visibleMatchIndex = messageIndex;
				// Visible Match Index Changed
				SafeUpdateSGDisplay(true,true);
			}
		}
		
		[ObjectiveCMessage("ShowAllStyles:::")]
		public void ShowAllStyles(NSString first, NSString second, NSString styleName)
		{
			string name = styleName.ToString();
			// Matches on Name rather than SourceID; if several styles share a name, the first one
			// in styles is taken.
			int i =	styles.FindIndex(
				delegate(Style st)
				{
						return 0 == st.Name.CompareTo(name);
				});
			
			selectTableRowForClickedLink(i);
		}
				
		[ObjectiveCMessage("GetActivationForm:")]
		public void GetActivationForm(NSString styleColId)
		{
			// An unparsable id leaves Guid.Empty, and so does an empty GUID string; in both cases
			// nothing happens.
			Guid id = Guid.Empty;
			Guid.TryParse((string)styleColId, out id);
			if(Guid.Empty != id)
			{
				// An empty or null URL also ends the call without touching the views.
				string url = StyleGuardSystem.GetActivationTokenUrl(id,true, false);
				if (!String.IsNullOrEmpty(url))
				{
					// Keeps the collection id in the text field so later steps of the activation
					// flow can read it.
					noProxyCollectionId.StringValue = (NSString)id.ToString();
					// Stops any page still loading in the detail view before the activation page
					// replaces it.
					refDetail.StopLoading(null);
					NSURLRequest req = new NSURLRequest(new NSURL((NSString)url));
					// Set before LoadRequest so the flag is already in place when the new page
					// starts loading.
					isActivatingCollection = true; // block javascript recall and void this whole template!

					refDetail.MainFrame.LoadRequest(req);
				}
			}
		}
		#endregion
		
		/// <summary>
		/// index points into styles, whose order differs from the table's. The method switches
		/// views, waiting for that to finish, and clears the search. It rebuilds filteredStyles as
		/// all styles sorted by name, then finds the row again by SourceID. Example: styles [B, A]
		/// and index 0 gives B, which sits at row 1 of the sorted [A, B].
		/// </summary>
		void selectTableRowForClickedLink(int index)
		{
			if(index >= 0 && index < styles.Count)
			{
				PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("HandleViewChange:"), new NSString("1"), true);
				refSearch.StringValue = string.Empty;
				filteredStyles = styles.OrderBy(ss => ss.Name).ToList();
				refTable.ReloadData();
				
				int row = filteredStyles.FindIndex(
					delegate(Style st)
					{
						return 0 == st.SourceID.CompareTo(styles[index].SourceID);
					});
				
				SelectTableRow(refTable, row, false);
			}
		}
	
		#region AppleScript Event Handlers -----------------------------
		/// <summary>
		/// Runs one AppleScript on the main thread and returns its result as text, or null when the
		/// call is off the main thread, the lock is busy, there is no descriptor, or an error is
		/// suppressed.
		/// </summary>
		static string ExecuteAppleScript(NSString script, bool suppressException)
		{
			string result = null;
			NSAppleScript appleScript = null;
			NSDictionary appleScriptError = null;
			NSAppleEventDescriptor descriptor = null;
			bool lockTaken = false;
			
			try
			{
				// APPLE SCRIPT WILL ONLY RUN ON THE MAIN THREAD -----
				if(!NSThread.CurrentThread.IsMainThread)
				{
					Console.WriteLine("ERROR] ExecuteAppleScript not in main thread.");
					return result;
				}
				
				// Enforce only one execution at a time
				if(!Monitor.TryEnter(appleScriptLock, 1000))
				{
					Console.WriteLine("ERROR] ExecuteAppleScript failed to get lock for script -->{0}<--", script.ToString().Substring(0, 30));
					return result;
				}
				// Recorded so the finally block exits the monitor only when this call actually
				// entered it.
				lockTaken = true;
				
				appleScript = new NSAppleScript(script);
				descriptor = appleScript.ExecuteAndReturnError(out appleScriptError);
			
				if(appleScriptError == null)
				{
					if(descriptor != null)
					{
						// Create a UTI type from the OSType code descriptor returned by AppleScript to base new logic on that could handle other things like lists
						NSString utiString = UTType.UTCreateStringForOSType(descriptor.DescriptorType);
						// Lists and records have no single string value, so their Description text
						// is returned; every other type returns StringValue.
						if( utiString.ToString().Equals("list") || utiString.ToString().Equals("reco") ) // Could be a list or record
						{
							// SubstringToIndex with the full length takes the whole string.
							result = descriptor.Description.SubstringToIndex(descriptor.Description.Length);
						}
						else
						{
							result = descriptor.StringValue.SubstringToIndex(descriptor.StringValue.Length);
						}
					}
				}
				else
				{					
					// Something went wrong, output error info to debug log & terminal
					Console.WriteLine(string.Format("[ERROR] Error occurred when executing applescript:\nAppleScript:\n{0}\nError Description:\n{1}", script, appleScriptError.Description));
					if(!suppressException)
					{
						Console.WriteLine("!!! Throwing Error as AppleScript Exception !!!");
						// Thrown inside the try, so the catch below catches it and, since
						// suppressException is still false, wraps its message in a second
						// exception for the caller.
						throw new Exception(string.Format("Error occurred when executing applescript:\nAppleScript:\n{0}\nError Description:\n{1}", script, appleScriptError.Description));
					}
					else
					{
						Console.WriteLine("!!! SUPPRESS throwing error as AppleScript exception !!!");
					}
				}
			}
			catch(Exception ex)
			{
				// With suppressException true any exception, including one from the script itself,
				// is swallowed and the method returns whatever result held, usually null.
				if(!suppressException)
				{
					Console.WriteLine("[ERROR] Re-Throwing AppleScript Exception.");
					throw new Exception(string.Format("Error occurred when executing applescript:\nError Description:\n{0}", ex.Message ));
				}
			}
			finally
			{				
				appleScript = null;
				descriptor = null;
				appleScriptError = null;
				
				if(lockTaken)
					Monitor.Exit(appleScriptLock);
			}
			
			return result;
		}
		
		/// <summary>
		/// The result travels back through the shared scriptBoolResult field, so this relies on
		/// waitUntilDone being true: the main-thread call must have finished before scriptBoolResult is
		/// read.
		/// </summary>
		public bool ExecuteAppleScriptWithBoolReturn(string script, bool suppressException)
		{
			NSString s = script;
			// The main-thread selector carries only the script, so the suppress flag travels
			// through this shared field.
			scriptSuppressException = suppressException;
			if(NSThread.CurrentThread.IsMainThread)
			{
				ExecuteScriptWithBoolReturn(s);
			}
			else
			{
				PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ExecuteScriptWithBoolReturn:"), s, true);
			}
			
			return scriptBoolResult;
		}
		
		/// <summary>
		/// Returns scriptStringResult after the main-thread call finishes; it can be null when the
		/// script ran but produced no descriptor.
		/// </summary>
		public string ExecuteAppleScriptWithStringReturn(string script, bool suppressException)
		{
			NSString s = script;
			scriptSuppressException = suppressException;
			if(NSThread.CurrentThread.IsMainThread)
			{
				ExecuteScriptWithStringReturn(s);
			}
			else
			{
				PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ExecuteScriptWithStringReturn:"), s, true);
			}
			
			return scriptStringResult;
		}
		
		public void ExecuteAppleScriptWithVoidReturn(string script, bool suppressException)
		{
			NSString s = script;
			// Same hop as the other wrappers; the call blocks until the main thread has run the
			// script, but no result is kept.
			scriptSuppressException = suppressException;
			if(NSThread.CurrentThread.IsMainThread)
			{
				ExecuteScriptWithVoidReturn(s);
			}
			else
			{
				PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ExecuteScriptWithVoidReturn:"), s, true);
			}
		}
		
		/// <summary>
		/// Leaves scriptBoolResult false when the script fails or returns null, or when its text is
		/// anything other than "true" or "false"; bool.Parse throws on such text and the catch
		/// swallows it.
		/// </summary>
		[ObjectiveCMessage("ExecuteScriptWithBoolReturn:")]
		public void ExecuteScriptWithBoolReturn(NSString script)
		{
			String res = "false";
			scriptBoolResult = false;
			try
			{
				res = ExecuteAppleScript(script, scriptSuppressException);
				// A null or non-boolean result makes bool.Parse throw, and the catch below then
				// leaves scriptBoolResult false.
				scriptBoolResult = bool.Parse(res);
			}
			catch(Exception ex)
			{
				Console.WriteLine("[ERROR] Error in AppleScript:\n{0}\n\nwith bool return -->{1}<--.\n\n{2}", script, res, ex.Message );	
			}
		}
		
		[ObjectiveCMessage("ExecuteScriptWithStringReturn:")]
		public void ExecuteScriptWithStringReturn(NSString script)
		{
			// scriptStringResult is reset first so a failed script does not leave the previous call's
			// result behind.
			scriptStringResult = string.Empty;
			try
			{
				scriptStringResult = ExecuteAppleScript(script, scriptSuppressException);
			}
			catch(Exception ex)
			{
				Console.WriteLine("[ERROR] Error in AppleScript:\n{0}\n\nwith string return.\n\n{1}", script, ex.Message );	
			}
		}
		
		[ObjectiveCMessage("ExecuteScriptWithVoidReturn:")]
		public void ExecuteScriptWithVoidReturn(NSString script)
		{
			// Errors are logged and dropped here, so even with suppressException false the
			// exception never reaches the caller of the wrapper.
			try
			{
				ExecuteAppleScript(script, scriptSuppressException);
			}
			catch(Exception ex)
			{
				Console.WriteLine("[ERROR] Error in AppleScript:\n{0}\n\nwith void return.\n\n{1}", script, ex.Message );	
			}
		}
		#endregion

		#region UI Action Event Handlers -----------------------------
		/// <summary>
		/// Combo box data source: the list of activated collections sorted by name is rebuilt on
		/// every call, and index selects from it. The order and filter must stay the same as in
		/// NumberOfItemsInComboBox.
		/// </summary>
		[ObjectiveCMessage("comboBox:objectValueForItemAtIndex:")]
		public virtual Id ComboBoxObjectValueForItemAtIndex(NSComboBox aComboBox, NSInteger index)
		{			
			// Just showing string now, method could be extended to show an image if private var[index] was NSString or NSImage
			return (NSString)(
				UserSettings.AllUserStyleCollections.Where(cc => cc.Activated == true)
				.OrderBy(ec => ec.Name)
				.Select(ec => ec.Name))
				.ToList()[index];
		}
		
		[ObjectiveCMessage("numberOfItemsInComboBox:")]
		public virtual NSInteger NumberOfItemsInComboBox(NSComboBox aComboBox)
		{
			// Counts the same activated collections the item method lists; a different filter
			// would make indexes run past the list.
			return UserSettings.AllUserStyleCollections.Where(cc => cc.Activated == true).Select(ec => ec.Name).Count();
		}
		
		[ObjectiveCMessage("comboBoxSelectionDidChange:")]
		public virtual void ComboBoxSelectionDidChange(NSNotification notification)
		{			
			// Clear search field
			refSearch.StringValue = string.Empty;
			
			// Styles are reloaded for the newly chosen collection after the search text is
			// cleared, then the table is redrawn with no selection and an empty detail view.
			reloadStyles();
			
			refTable.ReloadData();
			refTable.DeselectAll(null);
			ClearDetailHtml();
			
			// A 1×1 rectangle at the origin scrolls the table back to its top.
			refTable.ScrollRectToVisible(NSRect.NSMakeRect(0, 0, 1, 1));	
		}
		
		#endregion
		
		#region Outlets -----------------------------
		/// <summary>
		/// Every outlet below stores nothing in managed code; the getter and setter go straight to
		/// the Objective-C instance variable named in the attribute, which the nib connects to.
		/// </summary>
		[ObjectiveCIVar("NoProxyWindow")]
		[IBOutlet]
		public virtual NSWindow NoProxyWindow
		{
			get { return this.GetInstanceVariable<NSWindow>("NoProxyWindow"); }
			set { this.SetInstanceVariable<NSWindow>("NoProxyWindow", value); }
		}
		
		[ObjectiveCIVar("btnClose")]
		[IBOutlet]
		public virtual ButtonHover btnClose
		{
			get { return this.GetInstanceVariable<ButtonHover>("btnClose"); }
			set { this.SetInstanceVariable<ButtonHover>("btnClose", value); }
		}
		
		[ObjectiveCIVar("btnMinimize")]
		[IBOutlet]
		public virtual ButtonHover btnMinimize
		{
			get { return this.GetInstanceVariable<ButtonHover>("btnMinimize"); }
			set { this.SetInstanceVariable<ButtonHover>("btnMinimize", value); }
		}
		
		[ObjectiveCIVar("btnNoProxyActivate")]
		[IBOutlet]
		public virtual NSButton btnNoProxyActivate
		{
			get { return this.GetInstanceVariable<NSButton>("btnNoProxyActivate"); }
			set { this.SetInstanceVariable<NSButton>("btnNoProxyActivate", value); }
		}
		
		[ObjectiveCIVar("btnNoProxyCopy")]
		[IBOutlet]
		public virtual NSButton btnNoProxyCopy
		{
			get { return this.GetInstanceVariable<NSButton>("btnNoProxyCopy"); }
			set { this.SetInstanceVariable<NSButton>("btnNoProxyCopy", value); }
		}
		
		[ObjectiveCIVar("collectionListView")]
		[IBOutlet]
		public virtual WebView collectionListView
		{
			get { return this.GetInstanceVariable<WebView>("collectionListView"); }
			set { this.SetInstanceVariable<WebView>("collectionListView", value); }
		}
		
		[ObjectiveCIVar("comboLabel")]
		[IBOutlet]
		public virtual NSTextField comboLabel
		{
			get { return this.GetInstanceVariable<NSTextField>("comboLabel"); }
			set { this.SetInstanceVariable<NSTextField>("comboLabel", value); }
		}
		
		[ObjectiveCIVar("containerRefView")]
		[IBOutlet]
		public virtual NSView containerRefView
		{
			get { return this.GetInstanceVariable<NSView>("containerRefView"); }
			set { this.SetInstanceVariable<NSView>("containerRefView", value); }
		}
		
		[ObjectiveCIVar("downloadTable")]
		[IBOutlet]
		public virtual NSTableView downloadTable
		{
			get { return this.GetInstanceVariable<NSTableView>("downloadTable"); }
			set { this.SetInstanceVariable<NSTableView>("downloadTable", value); }
		}
		
		[ObjectiveCIVar("fileDownloadProgressMeter")]
		[IBOutlet]
		public virtual NSProgressIndicator fileDownloadProgressMeter
		{
			get { return this.GetInstanceVariable<NSProgressIndicator>("fileDownloadProgressMeter"); }
			set { this.SetInstanceVariable<NSProgressIndicator>("fileDownloadProgressMeter", value); }
		}
		
		[ObjectiveCIVar("imgBeta")]
		[IBOutlet]
		public virtual NSImageView imgBeta
		{
			get { return this.GetInstanceVariable<NSImageView>("imgBeta"); }
			set { this.SetInstanceVariable<NSImageView>("imgBeta", value); }
		}
		
		[ObjectiveCIVar("imgStatus")]
		[IBOutlet]
		public virtual NSImageView imgStatus
		{
			get { return this.GetInstanceVariable<NSImageView>("imgStatus"); }
			set { this.SetInstanceVariable<NSImageView>("imgStatus", value); }
		}
		
		[ObjectiveCIVar("indexTable")]
		[IBOutlet]
		public virtual NSTableView indexTable
		{
			get { return this.GetInstanceVariable<NSTableView>("indexTable"); }
			set { this.SetInstanceVariable<NSTableView>("indexTable", value); }
		}
		
		[ObjectiveCIVar("indexTableContainer")]
		[IBOutlet]
		public virtual NSScrollView indexTableContainer
		{
			get { return this.GetInstanceVariable<NSScrollView>("indexTableContainer"); }
			set { this.SetInstanceVariable<NSScrollView>("indexTableContainer", value); }
		}
		
		[ObjectiveCIVar("labelFileDownload")]
		[IBOutlet]
		public virtual NSTextField labelFileDownload
		{
			get { return this.GetInstanceVariable<NSTextField>("labelFileDownload"); }
			set { this.SetInstanceVariable<NSTextField>("labelFileDownload", value); }
		}
		
		/// <summary>
		/// The property is named lblTitle, but its instance variable and nib connection use the
		/// name "lblDocTitle".
		/// </summary>
		[ObjectiveCIVar("lblDocTitle")]
		[IBOutlet]
		public virtual NSTextField lblTitle
		{
			get { return this.GetInstanceVariable<NSTextField>("lblDocTitle"); }
			set { this.SetInstanceVariable<NSTextField>("lblDocTitle", value); }
		}
		
		[ObjectiveCIVar("mainSegment")]
		[IBOutlet]
		public virtual NSSegmentedControl mainSegment
		{
			get { return this.GetInstanceVariable<NSSegmentedControl>("mainSegment"); }
			set { this.SetInstanceVariable<NSSegmentedControl>("mainSegment", value); }
		}
		
		[ObjectiveCIVar("matchView")]
		[IBOutlet]
		public virtual WebView matchView
		{
			get { return this.GetInstanceVariable<WebView>("matchView"); }
			set { this.SetInstanceVariable<WebView>("matchView", value); }
		}
		
		[ObjectiveCIVar("noProxyCollectionId")]
		[IBOutlet]
		public virtual NSTextField noProxyCollectionId
		{
			get { return this.GetInstanceVariable<NSTextField>("noProxyCollectionId"); }
			set { this.SetInstanceVariable<NSTextField>("noProxyCollectionId", value); }
		}
		
		[ObjectiveCIVar("progressMeter")]
		[IBOutlet]
		public virtual NSProgressIndicator progressMeter
		{
			get { return this.GetInstanceVariable<NSProgressIndicator>("progressMeter"); }
			set { this.SetInstanceVariable<NSProgressIndicator>("progressMeter", value); }
		}
		
		[ObjectiveCIVar("progressView")]
		[IBOutlet]
		public virtual NSProgressIndicator progressView
		{
			get { return this.GetInstanceVariable<NSProgressIndicator>("progressView"); }
			set { this.SetInstanceVariable<NSProgressIndicator>("progressView", value); }
		}
		
		[ObjectiveCIVar("refCollection")]
		[IBOutlet]
		public virtual NSComboBox refCollection
		{
			get { return this.GetInstanceVariable<NSComboBox>("refCollection"); }
			set { this.SetInstanceVariable<NSComboBox>("refCollection", value); }
		}
		
		[ObjectiveCIVar("refDetail")]
		[IBOutlet]
		public virtual WebView refDetail
		{
			get { return this.GetInstanceVariable<WebView>("refDetail"); }
			set { this.SetInstanceVariable<WebView>("refDetail", value); }
		}
		
		[ObjectiveCIVar("refSearch")]
		[IBOutlet]
		public virtual NSSearchField refSearch
		{
			get { return this.GetInstanceVariable<NSSearchField>("refSearch"); }
			set { this.SetInstanceVariable<NSSearchField>("refSearch", value); }
		}
		
		[ObjectiveCIVar("refTable")]
		[IBOutlet]
		public virtual NSTableView refTable
		{
			get { return this.GetInstanceVariable<NSTableView>("refTable"); }
			set { this.SetInstanceVariable<NSTableView>("refTable", value); }
		}
		
		[ObjectiveCIVar("refTableContainer")]
		[IBOutlet]
		public virtual NSScrollView refTableContainer
		{
			get { return this.GetInstanceVariable<NSScrollView>("refTableContainer"); }
			set { this.SetInstanceVariable<NSScrollView>("refTableContainer", value); }
		}
		
		[ObjectiveCIVar("tfNoProxyResult")]
		[IBOutlet]
		public virtual NSTextField tfNoProxyResult
		{
			get { return this.GetInstanceVariable<NSTextField>("tfNoProxyResult"); }
			set { this.SetInstanceVariable<NSTextField>("tfNoProxyResult", value); }
		}
		
		[ObjectiveCIVar("view1")]
		[IBOutlet]
		public virtual NSView view1
		{
			get { return this.GetInstanceVariable<NSView>("view1"); }
			set { this.SetInstanceVariable<NSView>("view1", value); }
		}
		
		[ObjectiveCIVar("view2")]
		[IBOutlet]
		public virtual NSView view2
		{
			get { return this.GetInstanceVariable<NSView>("view2"); }
			set { this.SetInstanceVariable<NSView>("view2", value); }
		}
		
		[ObjectiveCIVar("viewSegment")]
		[IBOutlet]
		public virtual NSSegmentedControl viewSegment
		{
			get { return this.GetInstanceVariable<NSSegmentedControl>("viewSegment"); }
			set { this.SetInstanceVariable<NSSegmentedControl>("viewSegment", value); }
		}
		
		[ObjectiveCIVar("webProgressView")]
		[IBOutlet]
		public virtual NSProgressIndicator webProgressView
		{
			get { return this.GetInstanceVariable<NSProgressIndicator>("webProgressView"); }
			set { this.SetInstanceVariable<NSProgressIndicator>("webProgressView", value); }
		}
		
		[ObjectiveCIVar("window")]
		[IBOutlet]
		public virtual AppWindow window
		{
			get { return this.GetInstanceVariable<AppWindow>("window"); }
			set { this.SetInstanceVariable<AppWindow>("window", value); }
		}
		#endregion
	}
}
