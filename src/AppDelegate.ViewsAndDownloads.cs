/*
 * Builds the HTML shown in the match panel, switches the main panel among the match list, style
 * reference and collection views, and installs style collection archives that are opened directly
 * or downloaded from a URL. CreateMatchViewHtml renders from arrMatches, visibleMatchIndex and
 * docProperties, which it shares with the rest of the class. HandleViewChange uses
 * FindClosestMatchIndexForLocation to pick the match nearest the document selection.
 * DownloadFileAsync saves a file to the temp folder, and FileDownloadCompleted hands it to
 * HandleOpenFiles on the main thread, which copies it into the styles folder, reloads settings and
 * styles, and shows the collections view.
 */
using System;
using Monobjc;
using Monobjc.Foundation;
using Monobjc.AppKit;
using Monobjc.WebKit;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Text;
using PrivoLix.StyleGuard.Core;
using System.Security;
using Ionic.Zip;

namespace StyleGuard
{
	public partial class AppDelegate : NSObject, IFileChooser, INSNibAwaking
	{
		#region Public Methods

		/// <summary>
		/// Returns a whole HTML page with one of four bodies: an error when the active document
		/// can't be checked, a status message when there is no document or no matches, a single
		/// match card in single page view, or a list of every match. Passing false skips the
		/// document check and always gives the status message.
		/// </summary>
		private string CreateMatchViewHtml(bool wordDocActive = true)
		{
			StringBuilder matchHtml = new StringBuilder();
			// Script, stylesheet and images are resolved relative to the stored data path, so the
			// page only renders styled when that value points at the folder holding script.js and
			// styles.css.
			matchHtml.Append(string.Format("<html xmlns='http://www.w3.org/1999/xhtml'><head><script type='text/javascript' src='{0}/script.js'></script><script type='text/javascript' src='https://code.jquery.com/jquery-latest.min.js'></script><link href='{0}/styles.css' rel='stylesheet' type='text/css' /></head><body><div style='background-color:'>", dataStore.GetStoredValue(STR_DATA_PATH_KEY)));

			try
			{
				// A negative docProperties skips this check, while any non-negative value that
				// Util.IsDocumentCheckable rejects shows an error instead of matches.
				if (wordDocActive && docProperties >= 0 && !Util.IsDocumentCheckable(docProperties))
				{
					string issue;
					string resolution;
					// The bit tests run in order, so a value with 0x01 and bits in 0x0c both set
					// reports only the protected message. A value with neither falls to the
					// generic message, which shows the raw number.
					if ((docProperties & 0x01) > 0)
					{
						issue = "Current document is <i>protected</i>";
						resolution = "On the <i>Tools</i> menu, click <i>Unprotect Document</i>.";
					}
					else if ((docProperties & 0x0c) > 0)
					{
						issue = "Current document is not set to <i>Final Showing Markup</i>";
						resolution = "On the <i>Review tab</i>, under <i>Tracking</i>, select <i>Final Showing Markup</i>.";
					}
					else
					{
						issue = "Current document has unknown properties (" + docProperties + ")";
						resolution = "Please email error to <i>support@helpdesk.example</i>.";
					}

					matchHtml.Append("<h2>Error</h2>" + issue + " and cannot be checked by StyleGuard.<br><br><b><i>Possible Fix:</i></b><br>" + resolution);
					// The detail pane is cleared so it holds no details of a match from a document
					// that can't be checked.
					SafeClearDetailHtml();
				}
				else if (!wordDocActive || arrMatches == null || arrMatches.Count == 0)
				{
					string messageHtml = null;

					// Messages go by priority: disabled first, then no enabled collections, then a
					// live document, which shows the processing text while IsContextValid is
					// false, and otherwise no active document.
					if (IsSGEnabled)
					{
						if (UserSettings.EnabledCollections.Count() == 0)
						{
							messageHtml = "No style collection has been enabled.";
						}
						else if (Util.IsWordLaunched() && wordDocActive)
						{
							messageHtml = IsContextValid ? "No matches found" : "... Processing ...";
						}
						else
						{
							messageHtml = "No Microsoft Word document is currently active.";
						}
					}
					else
					{
						messageHtml = "StyleGuard is currently disabled.";
					}

					matchHtml.Append(string.Format("<div style='border:1px solid #ddd;padding:12px 0 12px 0;text-align:center;font-family:Verdana;font-size:8pt'><b>{0}</b></div>", messageHtml));
					// The summary from showSummaryString(false) is appended under the message, so
					// it appears even when there is nothing to list.
					matchHtml.Append(string.Format("<div style='border:1px solid #ddd; margin-top: 5px; padding:5px 0 5px 0;text-align:center; background-color: #F0F0F0;font-family:Verdana;font-size:8pt'>{0}</div>", showSummaryString(false)));
				}
				else if (isSinglePageView)
				{
					// An out-of-range visibleMatchIndex leaves the body empty rather than
					// throwing.
					if (0 <= visibleMatchIndex && visibleMatchIndex < arrMatches.Count)
					{
						MatchedItem matchItem = arrMatches[visibleMatchIndex].Match;
						// && binds tighter than ||, so a match counts as informational if its rule
						// is informational, or if it is a capitalization rule whose suggestion
						// equals the matched text. Informational matches get the infomatchedtext
						// class.
						bool isInformational = matchItem.styleRule.IsInformational || matchItem.styleRule.Category == RuleCategory.Capitalization && matchItem.text.Equals(matchItem.suggestion);
						string strDisabled = "";

						// When the app is not active, both arrow images are dimmed to 40% opacity.
						if (!this.appActive)
						{
							strDisabled = "style='opacity:0.4; filter:alpha(opacity=40)' ";
						}

						// Context and matched text pass through SecurityElement.Escape, and "... "
						// is added wherever the context stops short of the text's start or end. An
						// arrow shows only when a previous or next match exists. The red bar marks
						// the position: for index 2 of 8 matches, left is 2*100/8 = 25% and width
						// is 100/8 = 12% by integer division, and the caption reads "3 of 8".
						matchHtml.Append(string.Format("<div><table style='table-layout:fixed;font-size:13px;width:95%;margin:0;padding:0;overflow:hidden;'><tr><td style='width:26px'>{3}</td><td onclick='window.external.SelectMatchRow(\"{8}\");' style='cursor:pointer;' ><div style='display:block;word-wrap: break-word;height:78px;min-height:78px;overflow: hidden; border: 1px solid #ddd; padding: 10px; vertical-align: middle''>{0}<span class='{7}'>{1}</span>{2}</div><div style='display:block;background: #ddd; height: 5px; position: relative; margin-top: -1px; overflow:hidden;'><div style='position: absolute; min-width: 6px; width: {6}%; height: 5px; left: {5}%; background: red;'></div></div><div style='font-size:0.7em; text-align:center'>{9} of {10}</div></td><td style='width:20px;'>{4}</td></tr></table></div>", string.Format("{1}{0}", SecurityElement.Escape(matchItem.leftContext), matchItem.leftContextEndText ? string.Empty : "... "), SecurityElement.Escape(matchItem.text), string.Format("{0}{1}", SecurityElement.Escape(matchItem.rightContext), matchItem.rightContextEndText ? string.Empty : " ..."), (visibleMatchIndex > 0) ? string.Format("<a href='javascript:window.external.ShowPrevMatch()'><img class='imgbtnarrow' src='{0}/matchleft.png' " + strDisabled + "alt='Prev' width='16' height='80' /></a>", dataStore.GetStoredValue(STR_DATA_PATH_KEY) + "/Images") : string.Empty, (visibleMatchIndex < arrMatches.Count - 1) ? string.Format("<a href='javascript:window.external.ShowNextMatch()'><img class='imgbtnarrow' src='{0}/matchright.png' " + strDisabled + "alt='Next' width='16' height='80' /></a>", dataStore.GetStoredValue(STR_DATA_PATH_KEY) + "/Images") : string.Empty, (visibleMatchIndex * 100) / arrMatches.Count, 100 / arrMatches.Count, isInformational ? "infomatchedtext" : "matchedtext", visibleMatchIndex, (visibleMatchIndex + 1), arrMatches.Count));
					}
				}
				else
				{
					// Each row has the id div{i} and passes its index to SelectMatchRow, and only
					// the row at visibleMatchIndex gets the selectedmatchrow class.
					for (int i = 0, n = arrMatches.Count; i < n; i++)
					{
						MatchedItem matchItem = arrMatches[i].Match;
						bool isInformational = matchItem.styleRule.IsInformational || matchItem.styleRule.Category == RuleCategory.Capitalization && matchItem.text.Equals(matchItem.suggestion);
						matchHtml.Append(string.Format("<div id='div{3}' class='{4}' onclick='window.external.SelectMatchRow(\"{3}\");' style='min-height:65;height:65px;border: 1px solid #ddd; vertical-align: center;overflow:hidden;'><div style='display:block;word-wrap: break-word;height:65px;min-height:65px;overflow: hidden; padding: 10px;'>{0}<span class='{5}'>{1}</span>{2}</div></div>", string.Format("{1}{0}", SecurityElement.Escape(matchItem.leftContext), matchItem.leftContextEndText ? string.Empty : "... "), SecurityElement.Escape(matchItem.text), string.Format("{0}{1}", SecurityElement.Escape(matchItem.rightContext), matchItem.rightContextEndText ? string.Empty : " ..."), i, (visibleMatchIndex == i) ? "selectedmatchrow" : "unselectedmatchrow", isInformational ? "infomatchedtext" : "matchedtext"));
					}
				}
			}
			catch (Exception ex)
			{
				// A failure is only logged. Whatever was appended so far is still closed off and
				// returned, so the view may show a partial page.
				Console.WriteLine("[ERROR] CreateMatchViewHtml failed. " + ex.Message);
			}

			matchHtml.Append("</div></body></html>");
			return matchHtml.ToString();
		}

		/// <summary>
		/// Returns the index of the match nearest to location among matches starting at or before
		/// it, or -1 when none qualifies. Distance is measured to the match's start or end,
		/// whichever is closer. The first match starting after location ends the scan, which relies
		/// on ordering by AdjustedStart, and with preferNext that match becomes the result.
		/// Example: matches at 10 (length 5) and 30 (length 4) with location 20: match 0 scores
		/// min(10, 5) = 5 and match 1 starts later, so the result is 0, or 1 with preferNext.
		/// </summary>
		private int FindClosestMatchIndexForLocation(int location, bool preferNext)
		{
			int result = -1;
			int minDistance = Int32.MaxValue;

			// A null arrMatches is treated as empty and yields -1.
			for (int i = arrMatches != null ? arrMatches.Count : 0, n = 0; n < i; n++)
			{
				AdjustedMatchItem match = arrMatches[n];

				if (match.AdjustedStart <= location)
				{
					int distToStart = Math.Abs(match.AdjustedStart - location);
					int distToEnd = Math.Abs(match.AdjustedStart + match.Length - location);
					int minDist = Math.Min(distToStart, distToEnd);

					// Strict less-than keeps the earlier match on ties.
					if (minDist < minDistance)
					{
						minDistance = minDist;
						result = n;
					}
				}
				else
				{
					if (preferNext)
					{
						result = n;
					}

					break;
				}
			}

			return result;
		}
		#endregion
		#region Xcode

		/// <summary>
		/// The segment index arrives as an NSString, and clicking the segment already current does
		/// nothing. Segments 0 to 3 call TogglePage, ToggleStatus, ToggleInformational and
		/// HandleSummaryVisibility(true), and other values are ignored.
		/// </summary>
		[ObjectiveCMessage("HandleMainClick:")]
		public void HandleMainClick(NSString strSegment)
		{
			int whichSegment = strSegment.IntValue;
			if (currentMainSegment == whichSegment) return;
			switch (whichSegment)
			{
				case 0:
					TogglePage(true);
					break;
				case 1:
					ToggleStatus();
					break;
				case 2:
					ToggleInformational();
					break;
				case 3:
					HandleSummaryVisibility(true);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Maps action segment indices to comment, apply, apply all and ignore all, and an index
		/// without a case does nothing.
		/// </summary>
		[ObjectiveCMessage("HandleActionButton:")]
		public void HandleActionButton(NSString strSegment)
		{
			int whichSegment = strSegment.IntValue;
			switch (whichSegment)
			{
				case 0:
					Comment();
					break;
				case 1:
					ApplyStyle();
					break;
				case 2:
					ApplyStyleAll();
					break;
				case 4:
					IgnoreStyleAll();
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Switches view1 among the match list (0), the style reference (1) and the collection list
		/// (2). Each case runs only when its view is not already shown. It sizes its view to
		/// view1's bounds, detaches the other two only if view1 is their parent, and sets the four
		/// visibility flags so that exactly one is true. An exception is logged and the UI stays as
		/// far as it got.
		/// </summary>
		[ObjectiveCMessage("HandleViewChange:")]
		public void HandleViewChange(NSString strSegment)
		{
			try
			{
				int whichSegment = strSegment.IntValue;
				// isActivatingCollection is cleared on every call, even when the view doesn't
				// change.
				isActivatingCollection = false;
				switch (whichSegment)
				{
					case 0:
						{
							viewSegment.SelectedSegment = 0;
							if (!isMatchListVisible)
							{
								matchView.Frame = view1.Bounds;
								view1.AddSubview(matchView);
								if (view1 == containerRefView.Superview)
								{
									containerRefView.RemoveFromSuperview();
								}

								if (view1 == collectionListView.Superview)
								{
									collectionListView.RemoveFromSuperview();
								}

								// The title is updated only when a document is active.
								if (Util.IsWordLaunched() && ScriptHelper.IsWordDocActive(this))
								{
									string wordDocName = ScriptHelper.GetWordDocName(this, false);
									UpdateTitle(wordDocName);
								}

								lblTitle.Animator.IsHidden = false;
								lblTitle.Animator.Display();
								isMatchListVisible = true;
								isRefVisible = false;
								isSelectionListVisible = false;
								isDownloadListVisible = false;
								refSearch.StringValue = string.Empty;
								HandleSearchTextChange();
								visibleCollectionIndex = -1;
								// All four segments are re-enabled, but segment 2 only when
								// checking is enabled, and the icons follow the current enabled
								// and informational states.
								mainSegment.SetEnabledForSegment(true, 0);
								mainSegment.SetEnabledForSegment(true, 1);
								mainSegment.SetEnabledForSegment(IsSGEnabled, 2);
								mainSegment.SetEnabledForSegment(true, 3);
								mainSegment.SetImageForSegment(Util.GetImage(IsSGEnabled ? "main_stop.png" : "main_run.png"), 1);
								mainSegment.SetImageForSegment(Util.GetImage(IsSGEnabled ? (UserSettings.ShowInformational ? "main_info_on.png" : "main_info_off.png") : "main_info_disabled.png"), 2);
								mainSegment.SetImageForSegment(Util.GetImage("main_summary.png"), 3);
								HandleSummaryVisibility(false);
								refTable.DeselectAll(null);
								// With no running document the location is -1. A result of -1 is
								// clamped to 0, so the first match is selected when none is near
								// the selection.
								int location = Util.IsWordLaunched() ? ScriptHelper.GetSelectionEndPosition(this) : -1;
								int matchIdx = FindClosestMatchIndexForLocation(location, false);
								matchIdx = Math.Max(matchIdx, 0);

								// This guards a null or empty list, where index 0 doesn't exist.
								if (arrMatches != null && matchIdx < arrMatches.Count)
								{
									visibleMatchIndex = matchIdx;
									ScrollVisibleMatchIntoView();
								}

								SafeUpdateSGDisplay(true, false);
							}
						}
						break;
					case 1:
						{
							viewSegment.SelectedSegment = 1;

							if (!isRefVisible)
							{
								if (isSinglePageView) TogglePage(true);
								containerRefView.Frame = view1.Bounds;
								view1.AddSubview(containerRefView);
								if (view1 == matchView.Superview)
								{
									matchView.RemoveFromSuperview();
								}

								if (view1 == collectionListView.Superview)
								{
									collectionListView.RemoveFromSuperview();
								}

								UpdateTitle("Style Reference");
								isMatchListVisible = false;
								isRefVisible = true;
								isSelectionListVisible = false;
								isDownloadListVisible = false;
								refSearch.StringValue = string.Empty;
								HandleSearchTextChange();
								visibleCollectionIndex = -1;
								refTable.DeselectAll(null); // deselect rows
								// Segments 1 to 3 are disabled and show greyed icons while this
								// view is shown, and segment 0 keeps its state.
								mainSegment.SetEnabledForSegment(false, 1);
								mainSegment.SetEnabledForSegment(false, 2);
								mainSegment.SetEnabledForSegment(false, 3);
								mainSegment.SetImageForSegment(Util.GetImage(IsSGEnabled ? "main_stop_disabled.png" : "main_run_disabled.png"), 1);
								mainSegment.SetImageForSegment(Util.GetImage("main_info_disabled.png"), 2);
								mainSegment.SetImageForSegment(Util.GetImage("main_summary_disabled.png"), 3);
								HandleSummaryVisibility(false);
								refTable.ReloadData();
								SafeClearDetailHtml();
							}
							break;
						}
					case 2:
						{
							viewSegment.SelectedSegment = 2;

							if (!isSelectionListVisible)
							{
								if (isSinglePageView) TogglePage(true);
								UpdateTitle("Style Collections");
								collectionListView.Frame = view1.Bounds;
								view1.AddSubview(collectionListView);
								if (view1 == matchView.Superview)
								{
									matchView.RemoveFromSuperview();
								}

								if (view1 == containerRefView.Superview)
								{
									containerRefView.RemoveFromSuperview();
								}

								isMatchListVisible = false;
								isRefVisible = false;
								isSelectionListVisible = true;
								isDownloadListVisible = false;

								if (isSummaryVisible) HandleSummaryVisibility(false);

								mainSegment.SetEnabledForSegment(false, 1);
								mainSegment.SetEnabledForSegment(false, 2);
								mainSegment.SetEnabledForSegment(false, 3);
								mainSegment.SetImageForSegment(Util.GetImage(IsSGEnabled ? "main_stop_disabled.png" : "main_run_disabled.png"), 1);
								mainSegment.SetImageForSegment(Util.GetImage("main_info_disabled.png"), 2);
								mainSegment.SetImageForSegment(Util.GetImage("main_summary_disabled.png"), 3);
								refTable.DeselectAll(null);

								// The first collection is preselected: index 0 is set, the list
								// HTML is built and queued on the main thread without waiting, and
								// the collection's name and description fill the detail pane.
								visibleCollectionIndex = 0;
								NSString html = CreateCollectionListViewHtml();
								PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowCollectionListHtml:"), html, false);

								if (listCollections != null && listCollections.Count > 0)
								{
									Collection collection = listCollections[0];
									// An empty description shows a placeholder text.
									string htmlString = string.Format("<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><link href=\"{0}/styles.css\" rel=\"stylesheet\" type=\"text/css\" /></head><body><div style='padding-bottom: 10px;color:#777777'><h2>{1}</h2><br>{2}</div></body></html>", dataStore.GetStoredValue(STR_DATA_PATH_KEY), collection.name, string.IsNullOrEmpty(collection.desc) ? "No description available." : collection.desc);
									ShowDetailHtml(htmlString);
								}
								else
								{
									// With no collections the detail pane is left empty.
									ClearDetailHtml();
								}
							}
							break;
						}
					default:
						break;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("[ERROR] HandleViewChange failed. " + ex.Message);
			}
		}
		#endregion

		/// <summary>
		/// Installs style collection files handed in directly or by FileDownloadCompleted. Only
		/// .styleguard and .sgcollection files, matched case-insensitively, are copied into
		/// StyleGuardSystem.StylesPath under the same name. Other files, including those without an
		/// extension, are skipped.
		/// </summary>
		[ObjectiveCMessage("HandleOpenFiles:")]
		public void HandleOpenFiles(NSArray filenames)
		{
			foreach (NSString filename in filenames.GetEnumerator<NSString>())
			{
				string strFilename = filename.ToString();

				if (string.IsNullOrEmpty(Path.GetExtension(strFilename))) continue;

				if ((string.Compare(".styleguard", Path.GetExtension(strFilename), StringComparison.OrdinalIgnoreCase) == 0)
					|| (string.Compare(".sgcollection", Path.GetExtension(strFilename), StringComparison.OrdinalIgnoreCase) == 0))
				{

					string fileName = Path.GetFileName(strFilename);
					string destinationFile = Path.Combine(StyleGuardSystem.StylesPath, fileName);

					bool writeFile = true;
					bool overWrite = false;

					// Before an installed collection is replaced, the user must confirm in a
					// dialog that shows both versions and the installed name. Both files need a
					// "version" key, and the installed one a "name" key, or the dictionary indexer
					// throws and the remaining files are not processed.
					if (File.Exists(destinationFile))
					{
						overWrite = true;
						Dictionary<string, string> existingDictionary = Util.GetStyleCollectionProperties(destinationFile);
						Dictionary<string, string> newDictionary = Util.GetStyleCollectionProperties(strFilename);

						string existingVersion = existingDictionary["version"];
						string newVersion = newDictionary["version"];
						string collectionName = existingDictionary["name"];

						const int NSAlertSecondButtonReturn = 1001;
						NSAlert alert = new NSAlert();
						alert.MessageText = string.Format("Version {0} of {1} already exists. Do you want to overwrite it with version {2}?", existingVersion, collectionName, newVersion);
						alert.AddButtonWithTitle("Yes");
						alert.AddButtonWithTitle("No");
						alert.AlertStyle = NSAlertStyle.NSWarningAlertStyle;
						alert.Icon = Util.GetImage(DEFAULT_STYLE_COLLECTION_LOGO);
						NSInteger response = alert.RunModal();
						// 1001 is the second button, "No". Any other response writes the file and
						// overwrites the existing one.
						writeFile = overWrite = (response != NSAlertSecondButtonReturn);
						Console.WriteLine("[INFO] User responded {0} to \"{1}\"", writeFile ? "YES" : "NO", alert.MessageText);
						alert.Release();
					}

					if (writeFile)
					{
						// When overwriting, license.xml from the installed archive is written into
						// the incoming archive before the copy, so the installed collection keeps
						// its license entry. The incoming file itself is changed and saved.
						if (overWrite)
						{
							using (ZipFile savedZip = new ZipFile(destinationFile))
							{
								try
								{
									savedZip.Password = StyleGuardSystem.ZipPassword;

									foreach (ZipEntry entry in savedZip)
									{
										if (entry.FileName == "license.xml")
										{
											// The entry is extracted to a StyleGuard folder under
											// the temp path, read as text and then deleted, and
											// only the first license.xml entry is carried over.
											string tempPath = Path.Combine(Path.GetTempPath(), "StyleGuard");

											if (!Directory.Exists(tempPath))
											{
												Directory.CreateDirectory(tempPath);
											}


											entry.Extract(tempPath, ExtractExistingFileAction.OverwriteSilently);

											string savedLicenseFile = Path.Combine(tempPath, "license.xml");
											string savedLicenseContent = File.ReadAllText(savedLicenseFile);

											using (ZipFile newZip = new ZipFile(strFilename))
											{
												newZip.Password = StyleGuardSystem.ZipPassword;
												newZip.UpdateEntry("license.xml", savedLicenseContent);
												newZip.Save();
											}

											File.Delete(savedLicenseFile);
											break;
										}
									}
								}
								catch (Exception ex)
								{
									// A failure here is only logged, and the copy below still
									// proceeds.
									Console.WriteLine("[ERROR] HandleOpenFiles 1 failed. " + ex.Message);
								}
							}
						}

						try
						{
							// overWrite is true only when the destination existed and the user
							// agreed. IsLaunchedFromFileOpen is set only after a copy succeeds.
							File.Copy(filename, destinationFile, overWrite);
							IsLaunchedFromFileOpen = true;
						}
						catch (Exception ex)
						{
							Console.WriteLine("[ERROR] HandleOpenFiles 2 failed. Failed to copy file \"{0}\" to \"{1}\" with overwrite = {2}. +++{3}", filename, destinationFile, overWrite, ex.Message);
						}
					}
				}
			}

			// Settings and styles are reloaded only once initialization has finished and
			// IsLaunchedFromFileOpen is set. Then the collections view is shown and a collection
			// list refresh is queued on the main thread.
			if (IsInitFinished && IsLaunchedFromFileOpen)
			{
				UserSettings.Load(true);
				reloadStyles();

				HandleViewChange("2");
				PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("DownloadStyleCollectionList:"), (NSString)"true", false);
			}
		}

		#region Public Methods

		/// <summary>
		/// Starts an asynchronous download of fileUrl into the temp folder, named by the last
		/// segment of its path. That file name is passed as the user state so FileDownloadCompleted
		/// can rebuild the path. The download status is set to busy first and restored if starting
		/// the download throws, such as on a malformed URL.
		/// </summary>
		private void DownloadFileAsync(string fileUrl)
		{
			Console.WriteLine("[INFO] DownloadFileAsync: {0}", fileUrl);

			try
			{
				this.UpdateFileDownloadStatus(false);

				WebClient webClient = new WebClient();
				webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(FileDownloadCompleted);
				webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
				string fileName = Path.GetFileName(fileUrl);
				webClient.DownloadFileAsync(new Uri(fileUrl), Path.Combine(Path.GetTempPath(), fileName), fileName);
			}
			catch (Exception ex)
			{
				Console.WriteLine("[ERROR] Error downloading styleguard collection failed. " + ex.Message);
				this.UpdateFileDownloadStatus(true);
			}
		}
		#endregion
		#region File Download

		/// <summary>
		/// ProgressPercentage runs from 0 to 100 and is copied straight to the meter.
		/// </summary>
		private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			fileDownloadProgressMeter.DoubleValue = e.ProgressPercentage;
		}

		/// <summary>
		/// The download status is always restored first. Then a failure or cancellation is logged,
		/// or the downloaded file goes to HandleOpenFiles on the main thread without waiting. The
		/// autorelease pool covers the Cocoa objects created here and is released on both paths.
		/// </summary>
		private void FileDownloadCompleted(object sender, AsyncCompletedEventArgs e)
		{
			NSAutoreleasePool pool = new NSAutoreleasePool();
			this.UpdateFileDownloadStatus(true);
			if (e.Error != null || e.Cancelled)
			{
				Console.WriteLine("[ERROR] StyleCollection file download failed. " + (e.Error != null ? e.Error.Message : "Cancelled"));
				pool.Release();
				return;
			}
			Console.WriteLine("[INFO] StyleCollection file download completed. " + e.UserState);
			Console.WriteLine(Path.Combine(Path.GetTempPath(), (string)e.UserState));

			// This path must match the one DownloadFileAsync saved to, which is why the file name
			// travels as UserState.
			NSArray filenames = NSArray.ArrayWithObject((NSString)Path.Combine(Path.GetTempPath(), (string)e.UserState));
			PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("HandleOpenFiles:"), filenames, false);
			pool.Release();
		}
		#endregion
	}
}
