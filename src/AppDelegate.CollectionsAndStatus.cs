/*
 * Activates a style collection from an encrypted server response, saves the result, reinitializes
 * the style system and refreshes the style, index and match views. It also merges installed and
 * downloadable collections into one status list, and drives the summary, title, status image and
 * progress indicators. Several members share state: UserSettings.AllUserStyleCollections, styles
 * and filteredStyles, listCollections, arrMatches and forceProcess. UI work reached from another
 * thread is sent to the main thread with PerformSelectorOnMainThreadWithObjectWaitUntilDone. Each
 * selector string it passes must match an ObjectiveCMessage attribute below.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Net;
using System.Security;
using System.Net.NetworkInformation;
using System.Globalization;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Monobjc;
using Monobjc.Foundation;
using Monobjc.AppKit;
using Monobjc.WebKit;
using PrivoLix.StyleGuard;
using PrivoLix.StyleGuard.Core;
using System.Collections.Generic;

namespace StyleGuard
{
	public partial class AppDelegate : NSObject, IFileChooser, INSNibAwaking
	{
		/// <summary>
		/// Decrypts the token and splits it on '|' into at least five fields in this order:
		/// collection id, expiration date, activation code, machine name, server time. Returns true
		/// only when all checks pass, a collection with that id exists and the expiration date
		/// parses. Each rejected check shows a modal alert, logs the message and returns false. An
		/// unknown id returns false with no alert.
		/// </summary>
		private bool checkAndUpdateLicense( string resultToken )
		{
			if ( false == string.IsNullOrEmpty( resultToken ) ) {
				// decrypt
				string str = RijndaelAlgorithm.Decrypt( resultToken, true );
				
				string colid = str.Split('|')[0];
				string colExpireDateStr = str.Split('|')[1];
				string activationCode = str.Split('|')[2];
				string serverMachineName = str.Split('|')[3],
					serverTimeStr = str.Split('|')[4];
				
				// The response must name this machine. The alert blocks until the user dismisses
				// it, and only then is the message logged and the alert released.
				if (serverMachineName != Environment.MachineName) {
					NSAlert alert= new NSAlert();
					alert.MessageText = string.Format("Error activating collection. Invalid response returned from the server. Please contact support at support@helpdesk.example and include the exact text of the error for further assistant.");
					alert.AlertStyle= NSAlertStyle.Informational;
					alert.Icon = Util.GetImage(DEFAULT_STYLE_COLLECTION_LOGO);
					alert.RunModal();
				
					Console.WriteLine("[ERROR] " + alert.MessageText);
					
					alert.Release();
					return false;
				}
				
				// Get the time now the server is sending back to us.
				DateTime serverTime = DateTime.MinValue;
				// The server time must be in 12-hour invariant format with AM/PM, such as "3:04:05
				// PM" after the date. An empty value or one that won't parse is rejected with the
				// same wording.
				if (!string.IsNullOrEmpty(serverTimeStr)) {
					if ( DateTime.TryParseExact(serverTimeStr, "M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out serverTime) ) {
						// Give 4 hours, in case the server has no ntpdate
						serverTime = serverTime.AddHours(4);
					} else {
						NSAlert alert= new NSAlert();
						alert.MessageText = string.Format("Error activating collection. Illegal activation date \"{0}\" returned from the server. {1}", serverTimeStr, "Please contact support at support@helpdesk.example and include the exact text of the error for further assistant.");
						alert.AlertStyle = NSAlertStyle.Informational;
						alert.Icon = Util.GetImage(DEFAULT_STYLE_COLLECTION_LOGO);
						alert.RunModal();
					
						Console.WriteLine("[ERROR] " + alert.MessageText);
						
						alert.Release();
						return false;
					}
				} else {
					NSAlert alert= new NSAlert();
					alert.MessageText = string.Format("Error activating collection. Illegal activation date \"{0}\" returned from the server. {1}", serverTimeStr, "Please contact support at support@helpdesk.example and include the exact text of the error for further assistant.");
					alert.AlertStyle = NSAlertStyle.Informational;
					alert.Icon = Util.GetImage(DEFAULT_STYLE_COLLECTION_LOGO);
					alert.RunModal();
				
					Console.WriteLine("[ERROR] " + alert.MessageText);
					
					alert.Release();
					return false;
				}
				
				// The parsed time is compared as if it were UTC, after the 4-hour allowance. A
				// server time of 3:00:00 PM becomes 7:00:00 PM, so a local UTC clock at 6:59 PM
				// passes and one at 7:01 PM is rejected.
				if (DateTime.UtcNow > serverTime) {
					// Server time is behind. Don't allow them to activate, appears they are just changing the system clock on the local machine.
					NSAlert alert= new NSAlert();
					alert.MessageText = string.Format("Error activating collection. Illegal activation date response \"{0}\" returned from the server. {1}", serverTimeStr, "Please contact support at support@helpdesk.example and include the exact text of the error for further assistant.");
					alert.AlertStyle= NSAlertStyle.Informational;
					alert.Icon = Util.GetImage(DEFAULT_STYLE_COLLECTION_LOGO);
					alert.RunModal();
				
					Console.WriteLine("[ERROR] " + alert.MessageText + DateTime.UtcNow.ToString());
					
					alert.Release();
					return false;
				}
				
				// Ids are compared as strings, and the first collection whose ID.ToString() equals
				// the field wins.
				StyleCollection styleCollection = UserSettings.AllUserStyleCollections.Where(c => c.ID.ToString() == colid).FirstOrDefault();
				if (styleCollection != null) {
					// The expiration may carry a time or be a bare date. A bare date parses to
					// midnight of that day.
					string[] customDateFormats = { "M/d/yyyy h:mm:ss tt", "M/d/yyyy" };
					DateTime exprationDate = DateTime.UtcNow;
					if (DateTime.TryParseExact(colExpireDateStr, customDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out exprationDate)) {
						styleCollection.ExpirationDate = exprationDate;
						// The collection keeps the activation code in upper case, but the system
						// store below gets the code as received, keyed by the collection's file
						// name without its directory.
						styleCollection.ActivationParameter = activationCode.ToUpper();
						
						Console.WriteLine("[INFO] Activating Collection: {0}, Activated = {1}", styleCollection.Name, styleCollection.Activated);
						
						styleCollection.Activate();
						
						Console.WriteLine("[INFO] {0}: active = {1}, enabled = {2}", styleCollection.Name, styleCollection.Activated, styleCollection.Enabled);
						
						StyleGuardSystem.StoreValue(new FileInfo(styleCollection.FileName).Name, activationCode );
						
						// The data store XML and user settings are written before the system is
						// reinitialized with its last argument set to true. The search dictionary,
						// styles and tables are then rebuilt, in that order.
						serializeAppData();
						
						UserSettings.Save(false);
						
						Console.WriteLine("[INFO] User settings saved. Reinitializing the system.");
						
						StyleGuardSystem.Init(API_KEY, dataStore, this, true);
						
						ProcessDocument.BuildSearchDictionary();

						Console.WriteLine("[INFO] Reloading the styles from the style collections.");
						reloadStyles();
						refTable.ReloadData();
						indexTable.ReloadData();

						// forceProcess is a string flag, so this sets it to "True".
						forceProcess = true.ToString();
						NSString strMatchHtml = (NSString)CreateMatchViewHtml(true);
						// Waits until the main thread has shown the new match HTML. The collection
						// list refresh that follows does not wait, and its "false" argument means
						// no row is reselected afterwards.
						PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowMatchHtml:"), strMatchHtml, true);
						
						NSString strShouldUpdate = (NSString)"false";
						PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("DownloadStyleCollectionList:"), strShouldUpdate, false);
						
						return true;
					} else {
						NSAlert alert= new NSAlert();
						alert.MessageText = string.Format("Error activating collection. Illegal expiration date \"{0}\" returned from the server. {1}", colExpireDateStr, "Please contact support at support@helpdesk.example and include the exact text of the error for further assistant.");
						alert.AlertStyle= NSAlertStyle.Informational;
						alert.Icon = Util.GetImage(DEFAULT_STYLE_COLLECTION_LOGO);
						alert.RunModal();
					
						Console.WriteLine("[ERROR] " + alert.MessageText);
						
						alert.Release();
						return false;
					}
				}
			} else {
				Console.WriteLine("[ERROR] checkAndUpdateLicense: Invalid activation result: null or empty");
			}
			
			return false;
		}
		
		/// <summary>
		/// Overwrites the storage file with the data store's XML in UTF-8. A write failure is
		/// logged and not rethrown, so callers carry on as if the save had worked.
		/// </summary>
		private void serializeAppData()
        {
            string xml = dataStore.SerializeToXml();
            string filePath = GetStorageFilePath();
            try
            {
                File.WriteAllText(filePath, xml, Encoding.UTF8);
            }
            catch (Exception ex)
            {
				Console.WriteLine("[ERROR] AppData failed. " + ex.Message);
            }
        }
		
		public static string GetStorageFilePath()
        {
            return Path.Combine(STR_USER_APP_DATA_PATH, STORAGE_FILE);
        }
		
		/// <summary>
		/// Rebuilds styles from the collection selected in the combo box, clamped to the activated
		/// collections sorted by name, then rebuilds filteredStyles and the section index. The
		/// delegate is detached while the selection and text are changed, so those changes don't
		/// reach the delegate's handlers.
		/// </summary>
		private void reloadStyles()
		{
			refCollection.Delegate = null;

			int indexOfSelectedCollection = refCollection.IndexOfSelectedItem;
			// No selection (-1) becomes 0.
			indexOfSelectedCollection = Math.Max(indexOfSelectedCollection, 0);
			
			refCollection.ReloadData();
            styles = new List<Style>();
			if (UserSettings.AllUserStyleCollections.Where(cc => cc.Activated).Count() > 0)
			{
				// Caps the index at the last activated collection. A saved index of 5 with three
				// activated collections gives 2.
				int idx = Math.Min(indexOfSelectedCollection, UserSettings.AllUserStyleCollections.Where(cc => cc.Activated).Count() - 1);
				
				StyleCollection selectedStyleCol = UserSettings.AllUserStyleCollections.Where(cc => cc.Activated).OrderBy(cc => cc.Name).ToList()[idx];
									
				// Collects styles from every collection sharing the selected ID, not only the one
				// instance picked.
				IEnumerable<StyleCollection> styleCols = UserSettings.AllUserStyleCollections.Where(cc => cc.ID.Equals(selectedStyleCol.ID));
				foreach (StyleCollection col in styleCols)
				{
					styles.AddRange(col.AllStyles);
				}
				
				refCollection.SelectItemAtIndex(idx);
				refCollection.StringValue = selectedStyleCol.Name;
                // Segment 1 is enabled only while at least one activated collection exists.
                viewSegment.SetEnabledForSegment(true, 1);
			} else {
				refCollection.StringValue = string.Empty;
				viewSegment.SetEnabledForSegment(false, 1);
			}

            // filteredStyles is sorted by name, so the section index built from it lines up with
            // the table rows.
            filteredStyles = styles.OrderBy(ss => ss.Name).ToList();
			
            List<string> list = filteredStyles.Select(ss => ss.Name).ToList();
            
            secIndexPos = CreateTableSectionIndex(list);
			
			refCollection.Delegate = this;
		}
		
		private void TerminateApplication(Id sender) 
		{
			NSApplication.SharedApplication.Terminate(sender);
		}

        /// <summary>
        /// Maps each section name to the row where that letter's entries start. Every key in
        /// secNames starts at 0. The first name sets its letter, or "#" if it isn't a letter, at
        /// row 0. After that, a row is recorded each time a name starts with a letter different
        /// from the last letter seen. Names starting with non-letters after the first row change
        /// nothing. Example: ["apple", "Banana", "berry", "cat"] gives A=0, B=1, C=3, and all other
        /// keys stay 0. Every name must be non-empty for Substring(0,1).
        /// </summary>
        private Dictionary<string, int> CreateTableSectionIndex (List<string> list)
        {
			// Create index list for table section header
            Dictionary <string, int> result = new Dictionary<string, int>();

            // Initialize keys
            foreach ( string c in secNames)
            {
                result.Add(c, 0);
            }

            int nCount = list.Count;
            if ( 0 < nCount)
			{
                string sectionChar = list[0].Substring(0,1).ToUpper();
                string key = (char.IsLetter(sectionChar, 0)) ? sectionChar : "#";
                result[key] = 0;
                for (int i = 1; i < nCount; i++)
                {
                    string ch = list[i].Substring(0,1).ToUpper();
                    if(char.IsLetter (ch, 0) && !ch.Equals (sectionChar))
                    {
                        sectionChar = ch;
                        // The indexer adds a key when the letter isn't in secNames, and overwrites
                        // it when it is.
                        result[sectionChar] = i;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds listCollections. Installed collections are wrapped from user settings, and the
        /// downloadable list is fetched. Each installed entry is marked expired or given an update
        /// status. Downloadable entries that are already installed are dropped. The rest are
        /// merged, sorted by name, rendered as HTML and sent to the main thread. The method has its
        /// own autorelease pool, released at the end.
        /// </summary>
        [ObjectiveCMessage("DownloadStyleCollectionList:")]
        public void DownloadStyleCollectionList(NSString strShouldUpdate)
        {
            // Create autorelease subpool
            NSAutoreleasePool threadPool = new NSAutoreleasePool();

            InstalledSC = new List<Collection>();
			
			// Only installed collections must be loaded from settings
			Console.WriteLine("[INFO] All user style collections count = {0}", UserSettings.AllUserStyleCollections.Count);
            foreach (StyleCollection userStyleCollection in UserSettings.AllUserStyleCollections) 
			{
				InstalledSC.Add(new Collection(userStyleCollection));
			}

            foreach (Collection c in InstalledSC)
            {
                Console.WriteLine("[INFO] +++{0}\t{1}\t{2}", c.name, Path.GetFileName(c.filename), c.status);
            }

            try
            {
               // A failed download is logged and leaves AvailableSC as it was. A null list is
               // replaced by an empty one, so the merge below continues with installed entries
               // only.
               AvailableSC = Util.DownloadStyleCollectionList();
            }
            catch (WebException ex)
            {
                Console.WriteLine("[ERROR] DownloadStyleCollectionList failed with WebException. " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] DownloadStyleCollectionList(" + strShouldUpdate + ") failed. " + ex.Message);
            }

            if (AvailableSC == null)
            {
                AvailableSC = new List<Collection>();
            }
            
            foreach (Collection curcol in InstalledSC)
            {
                Console.WriteLine("[INFO] Installed collection: name = {0}, path = {1}; expire = {2}; status = {3}",
                    curcol.name, curcol.filename, curcol.expires, curcol.status);
                // DateTime.MinValue means the collection has no expiration. An expired collection
                // is not checked for updates.
                if (curcol.expires != DateTime.MinValue && curcol.expires < DateTime.UtcNow)
                {
                    curcol.status = CollectionStatus.EXPIRED;
                }
                else
                {
                    // Search for a newer version in the available collection list.
                    List<Collection> cols = AvailableSC.Where(cc => 0 == Path.GetFileName(cc.filename).ToLower().CompareTo(Path.GetFileName(curcol.filename).ToLower())).ToList();
                    if (cols.Count > 0)
                    {
                        Collection c = cols[0];
                        double dlocal, dremote;
                        // Versions are compared as numbers, not strings, and a value that won't
                        // parse skips the update check. "1.10" parses as 1.1, so it is not newer
                        // than "1.9".
                        if (double.TryParse(curcol.version, out dlocal) && double.TryParse(c.version, out dremote) && dremote > dlocal)
                        {
                            Console.WriteLine("[INFO] A newer version ({2}) of the style collection {0} ({1}) is available for download.",
                                c.name, curcol.version, c.version);
						
                            // An inactive collection keeps its inactive state while being flagged
                            // for update, and updateurl takes the available entry's file name.
                            curcol.status = curcol.status == CollectionStatus.INACTIVE ? CollectionStatus.INACTIVE_UPDATE :
                                CollectionStatus.UPDATE;
                            curcol.updateurl = c.filename;
                        }
                    }
                }
            }

            foreach (Collection curcol in InstalledSC)
            {
                // Removes available entries that match an installed file name, so each collection
                // appears once in the merged list.
                AvailableSC.RemoveAll(cc => 0 == Path.GetFileName(cc.filename).ToLower().CompareTo(Path.GetFileName(curcol.filename).ToLower()));
            }

            listCollections = new List<Collection>();
            listCollections.AddRange(InstalledSC);
            listCollections.AddRange(AvailableSC);

            listCollections = listCollections.OrderBy(cc => cc.name).ToList();
            
            NSString strCollectionList = CreateCollectionListViewHtml();
            
            PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowCollectionListHtml:"), strCollectionList, false);

            bool shouldUpdate = false;
            // Only the string "true" (any case) reselects a row. visibleCollectionIndex is clamped
            // to the list bounds, and nothing is selected when the list is empty.
            if (bool.TryParse(strShouldUpdate, out shouldUpdate) && shouldUpdate)
            {
                int index = Math.Max(0, Math.Min(visibleCollectionIndex, listCollections.Count - 1));
                if (0 < listCollections.Count)
                {
                    NSString selectStr = listCollections[index].name; 
                    PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("SelectCollectionRow:"), selectStr, false);
                }
            }

            //Release threadPool
            threadPool.Release();
        }

        /// <summary>
        /// Main-thread target for reloading a table from another thread.
        /// </summary>
        [ObjectiveCMessage("ReloadTable:")]
        public void ReloadTable(NSTableView tv)
        {
            tv.ReloadData();
        }

        /// <summary>
        /// Clears the detail view directly on the main thread. From any other thread it calls
        /// ClearDetailHtml on the main thread and blocks until that has run.
        /// </summary>
        public void SafeClearDetailHtml()
        {
            if (NSThread.CurrentThread.IsMainThread)
            {
                ShowDetailHtml(string.Empty);
            } else
            {
                PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ClearDetailHtml"), null, true);
            }
        }

        [ObjectiveCMessage("ClearDetailHtml")]
        public void ClearDetailHtml()
        {
            ShowDetailHtml(string.Empty);
        }

        /// <summary>
        /// Same pattern as SafeClearDetailHtml, for the match view.
        /// </summary>
        public void SafeClearMatchHtml()
        {
            if (NSThread.CurrentThread.IsMainThread)
            {
                ShowMatchHtml(string.Empty);
            }
            else
            {
                PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ClearMatchHtml"), null, true);
            }
        }

        [ObjectiveCMessage("ClearMatchHtml")]
        public void ClearMatchHtml()
        {
            ShowMatchHtml(string.Empty);
        }

        /// <summary>
        /// Builds the summary in one of two forms. Plain text with line breaks is used for the
        /// modal alert (isPopup true), and an HTML fragment with bold labels is used for the match
        /// page. Only the popup form includes the document name and the status lines in enabledStr.
        /// </summary>
        private string showSummaryString(bool isPopup)
        {
            string docName = "No Active Document";
            int wordCount = 0;

            int enabledStylesCount = 0;
            foreach (StyleCollection col in UserSettings.EnabledCollections)
            {
                enabledStylesCount += col.EnabledStyles.Count();
            }

            int rulesCount = ProcessDocument.EnabledRulesCount();
            // A zero rule count is replaced by the last positive count, and any other count
            // becomes the new last value. Counts of 12 then 0 show 12 both times.
            if (rulesCount <= 0 && rulesLast > 0)
            {
                rulesCount = rulesLast;
            } else
            {
                rulesLast = rulesCount;
            }

            string enabledStr = string.Empty;
            if (0 >= UserSettings.EnabledCollections.Count())
            {
                enabledStr += "\nYour document has no active style collection.";
            }

            if (IsSGEnabled)
            {
                if (arrMatches.Count > 0)
                {
                    if (UserSettings.ShowInformational)
                    {
                        int curInfoCnt = arrMatches.Where(mi => mi.Match.styleRule.IsInformational).Count();
						
						enabledStr += string.Format("\nInformational Styles: {0}", curInfoCnt);
                    }

                    if (UserSettings.ShowIssues)
                    {
                        // Rules flagged both as issue and informational are counted only as
                        // informational.
                        int curIssueCnt = arrMatches.Where(mi => mi.Match.styleRule.IsIssue && !mi.Match.styleRule.IsInformational).Count();

                        enabledStr += string.Format("\nPotential Issues: {0}", curIssueCnt);
                    }
                } else {
					enabledStr += "\nYour document does not contain any matches for any of the style rules you currently have enabled.";
				}
            }
            else
            {
                enabledStr += "\nStyleGuard is currently disabled.";
            }

            // Document name and word count are read only when Word is running with an active
            // document. Otherwise the defaults stay, and a zero word count leaves its line empty.
            if (Util.IsWordLaunched() && ScriptHelper.IsWordDocActive(this))
            {
                docName = ScriptHelper.GetWordDocName(this, false);
                wordCount = ScriptHelper.GetDocumentWordCount(this);
            }

            string sWCStr = wordCount > 0 ? string.Format("{0}Word Count:{1} {2:N0}", isPopup ? "" : "<b>", isPopup ? "" : "</b>", wordCount) : "";

            return isPopup ? 
                string.Format("Summary:\n\n\nDocument: {0}\n\n{1}\n\nStyles: {2:N0}\n\nRules: {3:N0}\n{4}",
                    docName, sWCStr, enabledStylesCount, rulesCount, enabledStr) :
                string.Format("{0}<br /><b>Styles:</b> {1:N0}<br /><b>Rules:</b> {2:N0}<br />", sWCStr, enabledStylesCount, rulesCount);
        }

        /// <summary>
        /// Records visibility in isSummaryVisible and shows the summary only when true. RunModal
        /// blocks until the alert is dismissed, and any exception is logged rather than thrown.
        /// </summary>
        private void HandleSummaryVisibility(bool isVisible)
        {
            try
            {
                isSummaryVisible = isVisible;

                if (isSummaryVisible)
                {
					string summary = showSummaryString(true);
					
					NSAlert alert= new NSAlert();
					alert.MessageText = summary;
					alert.AlertStyle= NSAlertStyle.Informational;
					alert.RunModal(); 
					alert.Release();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] HandleSummaryVisibility failed. " + ex.Message);
            }
        }
		
        /// <summary>
        /// Clears matches, context and paragraph data, and sets the document counters to -1 and the
        /// path and name to null. When the match list is visible, it removes the bookmark from the
        /// active Word document and shows a disabled-state page with the HTML summary. It then
        /// disables segment 2, hides both progress indicators and clears summary visibility. Any
        /// exception is logged.
        /// </summary>
        private void TurnOffSG()
        {
            try
            {
                arrMatches.Clear();
                dictContext.Clear();

                listPara = null;

                docCharCount = -1;
				docWordCount = -1;
				docParaCount = -1;
				docProperties = -1;
				curDocPath = null;
				curDocName = null;
				
				if (isMatchListVisible)
                {
                    if (Util.IsWordLaunched() && ScriptHelper.IsWordDocActive(this))
                    {
                        ScriptHelper.removeBookmarkFromWord(this, SG_BOOKMARK);
                    }

                    string sStatus = "StyleGuard is currently disabled.";
                    
                    StringBuilder sb = new StringBuilder();
					
					// Script and stylesheet paths in the page come from the data path stored under
					// STR_DATA_PATH_KEY.
					sb.Append(string.Format("<html xmlns='http://www.w3.org/1999/xhtml'><head><script type='text/javascript' src='{0}/script.js'></script><script type='text/javascript' src='https://code.jquery.com/jquery-latest.min.js'></script><link href='{0}/styles.css' rel='stylesheet' type='text/css' /></head><body><div style='background-color:'>", dataStore.GetStoredValue(STR_DATA_PATH_KEY)));
					    
                    sb.Append("<div style='border:1px solid #ddd; padding:15px 0 15px 0;text-align:center'><b>" + sStatus + "</b></div>");
                    sb.Append("<div style='border:1px solid #ddd; margin-top: 5px; padding:5px 0 5px 0;text-align:center; background-color: #F0F0F0'>" + showSummaryString(false) + "</div>");
                    sb.Append("</body></html>");

                    NSString strMatchHtml = sb.ToString();
                    
                    PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowMatchHtml:"), strMatchHtml, false);

                    // ClearDetailHtml is called directly, on whatever thread runs TurnOffSG.
                    ClearDetailHtml();
                }
                
                mainSegment.SetEnabledForSegment(false, 2);	
                
                UpdateProgressView(true);
                UpdateProgressMeter(true);
				
				HandleSummaryVisibility(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] TurnOffSG failed. " + ex.Message);
            }
        }

        /// <summary>
        /// The title label is shown only while the match list is visible. Segment 2 is re-enabled,
        /// and forceProcess is set to "True".
        /// </summary>
        private void TurnOnSG()
        {
            lblTitle.IsHidden = !isMatchListVisible;
            lblTitle.Display();

            mainSegment.SetEnabledForSegment(true, 2);
			
			HandleSummaryVisibility(false);
			
			forceProcess = true.ToString();
        }

        /// <summary>
        /// The label value is set on the calling thread. Only the redraw moves to the main thread,
        /// waiting for it to finish, and that redraw also enables the label.
        /// </summary>
        private void UpdateTitle(string title)
        {
            lblTitle.StringValue = title;
            if (NSThread.CurrentThread.IsMainThread)
            {
                LblTitleDisplay();
            } else
            {
                PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("LblTitleDisplay"), null, true);
            }
        }

        [ObjectiveCMessage("LblTitleDisplay")]
        public void LblTitleDisplay()
        {
            lblTitle.IsEnabled = true;
            lblTitle.Display();
        }

        /// <summary>
        /// A null or empty name hides the status image and drops its image. Only the main-thread
        /// selector path also resizes the view to 22×22 before redrawing.
        /// </summary>
        private void UpdateStatusImage(string imgName)
        {
            if (string.IsNullOrEmpty(imgName))
            {
                imgStatus.IsHidden = true;
                imgStatus.Image = null;
            }
            else
            {
                imgStatus.IsHidden = false;
                imgStatus.Image = Util.GetImage(imgName);
            }

            if (NSThread.CurrentThread.IsMainThread)
            {
                imgStatus.Display();
            }
            else
            {
                PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ImgStatusDisplay"), null, true);
            }
        }

        [ObjectiveCMessage("ImgStatusDisplay")]
        public void ImgStatusDisplay()
        {
            imgStatus.SetFrameSize(new NSSize(22.0f, 22.0f));
            imgStatus.Display();
        }

        /// <summary>
        /// Hidden stops the animation and shown starts it. The redraw runs on the main thread,
        /// waiting for it to finish.
        /// </summary>
        private void UpdateProgressMeter(bool isHidden)
        {
            progressMeter.IsHidden = isHidden;
            if (isHidden)
            {
                progressMeter.StopAnimation(this);
            }
            else
            {
                progressMeter.StartAnimation(this);
            }
            if (NSThread.CurrentThread.IsMainThread)
            {
                progressMeter.Display();
            }
            else
            {
                PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ProgressMeterDisplay"), null, true);
            }
        }

        [ObjectiveCMessage("ProgressMeterDisplay")]
        public void ProgressMeterDisplay()
        {
            progressMeter.Display();
        }

        /// <summary>
        /// Same pattern as UpdateProgressMeter, for progressView.
        /// </summary>
        private void UpdateProgressView(bool isHidden)
        {
            progressView.IsHidden = isHidden;
            if (isHidden)
            {
                progressView.StopAnimation(this);
            }
            else
            {
                progressView.StartAnimation(this);
            }
            if (NSThread.CurrentThread.IsMainThread)
            {
                progressView.Display();
            }
            else
            {
                PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ProgressViewDisplay"), null, true);
            }
        }
        /// <summary>
        /// Main-thread target used by UpdateProgressView to redraw the progress view.
        /// </summary>
        [ObjectiveCMessage("ProgressViewDisplay")]
        public void ProgressViewDisplay()
        {
            progressView.Display();
        }
    }
}
