using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Monobjc;
using Monobjc.Foundation;
using Monobjc.AppKit;
using Monobjc.WebKit;

using PrivoLix.StyleGuard.Core;

namespace StyleGuard
{
	public partial class AppDelegate : NSObject, IFileChooser
	{
		#region GUI Updating Methods

		private void UpdateFileDownloadStatus(Boolean isHidden)
		{
			this.labelFileDownload.IsHidden = isHidden;
			this.labelFileDownload.Display();
			
			//
			//	We have two compatible cases for updating the file download meter
			//	case 1:
			//		Fired from the DownloadFile_Done event handler, which is triggered
			//		whenever the downloadFileAsync method completes, or even if it fails
			//	case 2:
			//		Fired from within the Requery loop (example, after Running the analysis
			//		pass on the document), which will wait until the fileclient service is
			//		no longer busy, and then run any relevant analyses to determine whether
			//				there are new files waiting.
			//
			this.fileDownloadProgressMeter.IsHidden = isHidden;
			if (isHidden)
				this.fileDownloadProgressMeter.StopAnimation(this);
			else
				this.fileDownloadProgressMeter.StartAnimation(this);
			
			// AppKit drawing must happen on the main thread. The call waits so the meter is drawn
			// before this method returns.
			if (NSThread.CurrentThread.IsMainThread)
				this.fileDownloadProgressMeter.Display();
			else
				this.PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("FileDownloadProgressMeterDisplay"), null, true);
		}
		
		[ObjectiveCMessage("FileDownloadProgressMeterDisplay")]
		public void FileDownloadProgressMeterDisplay()
		{
			this.fileDownloadProgressMeter.Display();
		}

		/// <summary>
		/// Sets the show selected row in table view.
		/// </summary>
		/// <param name='dictArgs'>
		/// 
		/// It will likely be best to construct a WebScript object, that can be binded to a UI Button Event Handler, 
		/// which will provide the generic method that can handle all tableView scroll events
		/// 
		/// The NSDictionary object would include any arguments necessary to handle the 
		/// particular function in JS code, with a generic method being able to adapt,
		/// using the SubscriptKeys and associated Values.  
		/// 
		/// Provided these parameters, we were able to out-source the handling of the 
		/// tableView; so that all the bindings did not need to be created.
		/// 
		/// </param>
		[ObjectiveCMessage("SelectTableRow:")]
		public void SelectTableRow(NSDictionary dictArgs)
		{
			// Expects exactly the keys "tv", "row" and "extend". Row and extend arrive as strings
			// and are parsed, and a row out of range is ignored.
			if (dictArgs.Count == 3)
			{
				NSTableView tv = (NSTableView)dictArgs.ObjectForKey((NSString)"tv");
				int row = int.Parse(((NSString)dictArgs[(NSString)"row"]).ToString());
				Boolean extendSelection = Boolean.Parse(((NSString)dictArgs[(NSString)"extend"]).ToString());
				
				if (row >= 0 && row < tv.NumberOfRows)
				{
					
					NSIndexSet set = NSIndexSet.IndexSetWithIndex(row);
					tv.SelectRowIndexesByExtendingSelection(set, extendSelection);
					// Scrolls to the selected row reported by the table after the change, which
					// need not be the row just added when extending.
					tv.ScrollRowToVisible(tv.SelectedRow);
				}
			}
		}
		
		private void SelectTableRow(NSTableView tv, int row, Boolean extendSelection)
		{
			if (row >= 0 && row < tv.NumberOfRows)
			{
				NSIndexSet set = NSIndexSet.IndexSetWithIndex(row);
				tv.SelectRowIndexesByExtendingSelection(set, extendSelection);
				tv.ScrollRowToVisible(tv.SelectedRow);
			}
		}

		/// <summary>
		/// Shows the collection list html in the main segment view
		/// viewSegment 0
		/// mainSegment 0
		/// (Sent from User_Enabled)
		/// </summary>
		/// <param name="html">
		/// Collection List html
		/// </param>
		[ObjectiveCMessage("ShowCollectionListHtml:")]
		public void ShowCollectionListHtml(NSString html)
		{
			this.collectionListView.StopLoading(null);
			
			if (null != this.collectionListView.MainFrame)
			{
				if (null != this.collectionListView.MainFrameDocument && null != this.collectionListView.MainFrameDocument.Body)
					this.collectionListView.MainFrameDocument.Body.InnerHTML = html;
				else
					this.collectionListView.MainFrame.LoadHTMLStringBaseURL(html, NSURL.FileURLWithPath(this.dataStore.GetStoredValue(STR_DATA_PATH_KEY)));
				
				WebScriptObject scriptObject = this.collectionListView.WindowScriptObject;
				// Rebinding "external" lets the list's scripts call ToggleCollection: and
				// DownloadCollection: on this object.
				scriptObject.SetValueForKey(this, "external");
			}
		}
		
		/// <summary>
		/// Updates the SG frame in a thread safe manner.
		/// viewSegment 0
		/// </summary>
		/// <param name="wordDocActive">
		/// Populate Match View
		/// </param>
		/// Called from:
		/// -MatchSelector Display
		/// -MatchDescription Display
		private void SafeShowMatchHtml(Boolean wordDocActive = true)
		{
			NSString html = this.CreateMatchViewHtml(wordDocActive);
			
			// Web views must be updated on the main thread. Other threads block until the update
			// finishes.
			if (NSThread.CurrentThread.IsMainThread)
				this.ShowMatchHtml(html);
			else
				this.PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowMatchHtml:"), html, true);
		}
		
		/// <summary>
		/// Shows the match html in the MatchView. 
		/// viewSegment 0
		/// </summary>
		/// <param name="html">
		/// Set from Create Match View HTML
		/// </param>
		/// 
		/// Called due to:
		/// -SafeShowMatchHtml(); 
		/// -Check Word Document With Styles
		/// -Analyzer Start
		/// -Analyzer Progress
		[ObjectiveCMessage("ShowMatchHtml:")]
		public void ShowMatchHtml(NSString html)
		{
			this.matchView.StopLoading(null);
			if (null != this.matchView.MainFrame)
			{
				if (null != this.matchView.MainFrameDocument && null != this.matchView.MainFrameDocument.Body)
					this.matchView.MainFrameDocument.Body.InnerHTML = html;
				else
					this.matchView.MainFrame.LoadHTMLStringBaseURL(html, NSURL.FileURLWithPath(this.dataStore.GetStoredValue(STR_DATA_PATH_KEY)));
				
				WebScriptObject scriptObject = this.matchView.WindowScriptObject;
				scriptObject.SetValueForKey(this, "external");
			}
		}
		
		/// <summary>
		/// Safes the show detail html.
		/// viewSegment 0 
		/// </summary>
		/// <param name="strHtml">
		/// STR html.
		/// </param>
		private void SafeShowDetailHtml(string strHtml)
		{
			NSString html = strHtml;
			
			if (NSThread.CurrentThread.IsMainThread)
				this.ShowDetailHtml(html);
			else
				this.PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowDetailHtml:"), html, true);
		}
		/// <summary>
		/// Shows the detail html.
		///  viewSegment 0
		/// </summary>
		/// <param name='html'>
		/// STR html.
		/// </param>
		[ObjectiveCMessage("ShowDetailHtml:")]
		public void ShowDetailHtml(NSString html)
		{
			this.refDetail.StopLoading(null);
			// The whole page is reloaded unless it is already at ExpectedBaseUrl; otherwise only
			// the body is replaced.
			if (null != this.refDetail.MainFrame && (null == this.refDetail.MainFrameURL || this.refDetail.MainFrameURL.Compare(ExpectedBaseUrl) != NSComparisonResult.NSOrderedSame))
				this.refDetail.MainFrame.LoadHTMLStringBaseURL(html, NSURL.FileURLWithPath(this.dataStore.GetStoredValue(STR_DATA_PATH_KEY)));
			else if (null != this.refDetail.MainFrameDocument)
				this.refDetail.MainFrameDocument.Body.InnerHTML = html;
			
			// "external" is set again after every load so page scripts can call the exported
			// selectors on this object.
			WebScriptObject scriptObject = this.refDetail.WindowScriptObject;
			scriptObject.SetValueForKey(this, "external");
		}

		/// <summary>
		/// Add a bookmark click.
		///  viewSegment 0
		/// </summary>
		/// <param name="matchIndex">
		/// What is the index of the matched text
		/// </param>
		/// <param name="selectBookmarkText">
		/// Highlight the matched text
		/// </param>
		private void AddBookmarkForMatch(int matchIndex, Boolean selectBookmarkText)
		{
			int tryCount = 0;
			bool bookmarkAdded = false;
			// tryCount is incremented in the condition, so inside the loop it is 1, 2, then 3.
			// These tries use offsets 0, +1 and -1. The -1 try is made only when UnadjustedStart
			// is above 1.
			while (!bookmarkAdded && tryCount++ < 3)
			{
				try
				{
					string bookmarkId = SG_BOOKMARK;
					AdjustedMatchItem ami = this.arrMatches[matchIndex];
					int start = ami.AdjustedStart;
					int length = ami.Length;
					int offset = 0;
					if (tryCount == 2)
						offset = 1;
					else if (tryCount == 3)
					{
						if (ami.UnadjustedStart > 1)
							offset = -1;
						else
							break;
					}

					string selTextToScan = ScriptHelper.GetTextInWord(this, start + offset, start + offset + length);

					if (selTextToScan != null)
					{
						if (selTextToScan.Equals(ami.Match.text))
						{
							ScriptHelper.addBookmarkToWord(this, bookmarkId, start + offset, length);
							if (selectBookmarkText)
								ScriptHelper.selectBookmark(this, bookmarkId);
							
							// A successful shifted try stores the shift, so the next lookup starts
							// at the corrected position.
							if(offset != 0)	
								this.arrMatches[matchIndex].UnadjustedStart += offset;
							
							bookmarkAdded = true;
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("[ERROR] AddBookMarkForMatch failed. " + ex.Message);
				}
			}
			
			//If the ScriptHelper Add Bookmark call (numerous attempts) failed
			//we want to set a flag to force a recheck next time, because something likely
			//changed--so we do not have a valid mapping to where use is in doc -> mapped that spot to a match
			if (!bookmarkAdded && !Util.IsDocumentTrackChangesOn(this.docProperties))
				this.forceProcess = true.ToString();
		}
		/// <summary>
		/// Remove the textual bookmark to the word document
		/// </summary>
		private void RemoveBookmarkForMatch()
		{
			try
			{
				string bookmarkId = SG_BOOKMARK;
				ScriptHelper.removeBookmarkFromWord(this, bookmarkId);
			}
			catch (Exception ex)
			{
				Console.WriteLine("[ERROR] RemoveBookmarkForMatch failed. " + ex.Message);
			}
		}

		/// <summary>
		/// Gets the match description html, used in instantiating the 
		/// MatchDetail View. 
		/// </summary>
		/// <returns>
		/// The match description html.
		/// </returns>
		/// <param name='ami'>
		/// Ami.
		/// </param>
		private string GetMatchDescriptionHtml(AdjustedMatchItem ami)
		{
			MatchedItem m = ami.Match;
			Style parentStyle = m.styleRule.ParentStyle;
			string ruleSuggestion = m.suggestion;
			string styleDescription = parentStyle.FormattedDescription;
			string styleImage = parentStyle.ParentCollection.LogoFileRuntime;
			styleImage = string.IsNullOrEmpty(styleImage) ? DEFAULT_STYLE_COLLECTION_LOGO : styleImage;
			string styleName = parentStyle.Name;
			// Later assignments win: a disabled category overrides the priority message, which
			// overrides the style name.
			styleName = parentStyle.Importance < UserSettings.Importance ? "This style is inactive because the priority is below your setting." : styleName;
			styleName = !parentStyle.ParentCollection.CategoryList[parentStyle.Category] ? "This style is inactive because its category is disabled." : styleName;
			Boolean selectedTextMatchesError = ScriptHelper.GetTextInWord(this, ami.AdjustedStart, ami.AdjustedStart + m.length) == m.text;
			Boolean hasSuggestion = !String.IsNullOrEmpty(m.suggestion) && !m.suggestion.Equals(m.text);
			Boolean noReplace = selectedTextMatchesError && hasSuggestion;
			// Ignore buttons appear only when the selected text still matches and this rule has
			// more than one match in the document.
			Boolean showIgnoreButtons = selectedTextMatchesError && hasSuggestion && ((this.dictMatches.ContainsKey(m.styleRule.ID)) && this.dictMatches[m.styleRule.ID] > 1);
			Boolean noEntries = m.styleRule.IsInformational || (m.styleRule.Category == RuleCategory.SpellCheck && m.text.Equals(m.suggestion));
			
			Console.WriteLine("ruleSuggestion = \"{0}\", AdditionalDescription = \"{1}\"", ruleSuggestion, m.styleRule.AdditionalDescription);
			
			if (hasSuggestion) {
				//Fix for trailing blank
				if (ruleSuggestion[0] == ' ') {
					ruleSuggestion = "&nbsp;" + ((ruleSuggestion.Length > 1) ? ruleSuggestion.Substring(1) : string.Empty);
				}
			} else {
				ruleSuggestion = "Follow usage guideline";
			}
			
			string html = String.Format(StyleGuardSystem.SuggestionTemplate,
				StyleGuardSystem.DataPath,
				styleName, //ST_0
				ruleSuggestion, //ST_1
				m.styleRule.AdditionalDescription, //ST_2
				styleDescription,
				styleImage,
				(noEntries ? "none" : String.Empty), //ST_3
				(String.IsNullOrEmpty(ruleSuggestion) && String.IsNullOrEmpty(m.styleRule.AdditionalDescription)) ? "none" : String.Empty,
				this.dataStore.GetStoredValue(STR_DATA_PATH_KEY) + "/Images",
				(selectedTextMatchesError ? String.Empty : "none"),//module[0]
				(noReplace ? String.Empty : "none"),//module[1]
				(showIgnoreButtons ? String.Empty : "none"),//module[2]
				String.Empty,//module[3] hyperlink
				(noEntries ? String.Empty : "none"), //module[4] revisions
				((noEntries || String.IsNullOrEmpty(ruleSuggestion)) ? "none" : String.Empty),//module[5] entries
				(appActive ? String.Empty : "opacity:0.4; filter:alpha(opacity=40);")
			);
			
			return html;
		}
		
		// MARK: - Data Processing Methods
		/// <summary>
		/// Processes the paragraphs.
		/// Main -
		/// </summary>
		private void ProcessParagraphs ()
		{
			// Clearing first makes this a full rerun over every paragraph; the -1 arguments select
			// the whole list.
			arrMatches.Clear();
			dictMatches.Clear();
			// We will reuse what AnalyzeText does in ProcessDocument.cs,
			// but with one important distinction -> our text must be adjusted
			// to ensure that the paragraph indices that we receive from the
			// wordscriptaddin are accurately reflected in the text that we process
			//
			// Mainstream channel: AnalyzeText (returns MatchedItem), 
			// followed by a process in which it is added to the
			// array of matched items		
			this.ProcessParagraphs(-1, -1);
		}

		/// <summary>
		/// Processes the paragraphs.
		/// Main -
		/// </summary>
		/// <param name="startPara">
		/// Start para.
		/// </param>
		/// <param name="endPara">
		/// End para.
		/// </param>
		private void ProcessParagraphs (int startPara, int endPara)
		{
			// Stays false if processing throws, and only becomes true after every requested
			// paragraph is done.
			IsContextValid = false;
			
			if (this.listPara != null)
			{
				startPara = (startPara < 0) ? 0 : startPara;
				endPara = (endPara < 0) ? this.listPara.Count - 1 : endPara;
				
				this.UpdateProgressMeter(false);
				try
				{
					this.hyperlinks = ScriptHelper.GetHyperlinks(this);
					this.comments = ScriptHelper.GetComments(this);
					StringBuilder parasWithTrackChanges = new StringBuilder();
					// Collects the paragraph numbers missing from listPara as a comma list. For n
					// values 1, 2, 5 the result is "3,4".
					int ndx = 1;
					for (int p = 0; p < this.listPara.Count; ++p)
					{
						while (ndx < this.listPara[p].n)
						{
							parasWithTrackChanges.Append(ndx);
							parasWithTrackChanges.Append(",");
							++ndx;
						}
						++ndx;
					}
					if (parasWithTrackChanges.Length > 0)
						parasWithTrackChanges.Remove(parasWithTrackChanges.Length - 1, 1);
					this.deletions = ScriptHelper.GetDeletions(this, parasWithTrackChanges.ToString());
					// An argument of -1 means the first or last paragraph. The progress value uses
					// integer division and reads 0 on the first paragraph.
					int totalParas = endPara - startPara + 1;
					int para = startPara;
					int progress = 0;
					while (para <= endPara)
					{							
						ScriptHelper.WordParagraph wp = this.listPara[para];
						this.ProcessParagraphText(wp);
						this.progressMeter.DoubleValue = (progress * 100) / totalParas;
						
						if (NSThread.CurrentThread.IsMainThread)
							this.progressMeter.DisplayIfNeeded();
						else
							this.PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ProgressMeterDisplay"), null, true);							
						++para;
						++progress;
					}	
					
					IsContextValid = true;
				}
				catch (Exception ex)
				{
					Console.WriteLine("[ERROR] ProcessParagraphs failed. " + ex.Message);
				}
				finally
				{
					// Runs even on failure, so the meter is always hidden and the frame refreshed.
					this.UpdateProgressMeter(true);
					this.SafeUpdateSGFrame(true);
				}
			}
		}
		
		private string AdjustParagraphTextForHyperlinksAndComments(string strToProcess, ScriptHelper.WordParagraph para)
		{
			// Pads the paragraph text with '\x8' filler characters wherever Word counts characters
			// that the plain paragraph text lacks (hyperlink field codes, comment anchors). This
			// keeps every index in the returned string equal to its offset from para.s. Padding
			// only happens when the text is shorter than the paragraph range; on any mismatch the
			// loop stops and the text padded so far is kept.
			if (this.hyperlinks.Count > 0 || this.comments.Count > 0)
			{
				if (strToProcess.Length < para.e - para.s)
				{
					StringBuilder paraText = new StringBuilder(strToProcess);
					int linkNdx = 0;
					int commentNdx = 0;
					int iterations = 0;
					int len = hyperlinks.Count;
					int clen = comments.Count;
					int sumlen = len + clen;
					int linkStart = -1;
					int linkEnd = -1;
					HyperlinkObject wl = null;
					CommentObject wc = null;
					try
					{
						// Walks hyperlinks and comments together in order of start position. Each
						// pass consumes one object, so sumlen bounds the loop.
						while (iterations < sumlen)
						{
							if (this.hyperlinks != null && linkNdx < len)
								wl = this.hyperlinks[linkNdx];
							else
								wl = null;
							if (this.comments != null && commentNdx < clen)
								wc = this.comments[commentNdx];
							else
								wc = null;
							if (wl == null && wc == null)
								break;
							// The hyperlink is taken when it starts first; on a tie the comment is
							// taken.
							if (wl != null && (wc == null || wl.s < wc.s))
							{
								linkStart = wl.s;
								linkEnd = wl.e;
							}
							else
							{
								linkStart = wc.s;
								// A comment anchor occupies a single position in the document.
								linkEnd = wc.s + 1;
							}
							// Objects are ordered by start, so once one starts past this paragraph
							// no later one can fall inside it.
							if (linkStart >= para.e)
								break;
							// Objects that end before this paragraph are consumed without changing
							// the text.
							if (linkEnd <= para.s)
							{
								++iterations;
								if (wl != null && wl.s == linkStart)
									++linkNdx;
								else
									++commentNdx;
								continue;
							}
							++iterations;
							if (wl != null && wl.s == linkStart)
							{
								++linkNdx;
								// Word counts a hyperlink's hidden field code in its range, so
								// fillers are added to reach the same length. For s=10, e=40 and
								// txt "abc": 40 - 10 - 3 - 2 = 25 fillers go before the text and
								// two after, 25 + 3 + 2 = 30 = e - s.
								int replaceTextCount = wl.e - wl.s - wl.txt.Length - 2;
								int posInsert = wl.s - para.s;
								if (posInsert < 0)
								{
									Console.WriteLine(String.Format("[ERROR] AdjustParagraphTextForHyperlinksAndComments: hyperlink (s={0}, e={1}, txt=-->{2}<--); para (n={3}; s={4}; e={5}; t=-->{6}<--", wl.s, wl.e, wl.txt, para.n, para.s, para.e, para.t));
									break;
								}
								if (posInsert >= paraText.Length)
								{
									Console.WriteLine(String.Format("[ERROR] AdjustParagraphTextForHyperlinksAndComments: posInsert = {7}; hyperlink (s={0}, e={1}, txt=-->{2}<--); para (n={3}; s={4}; e={5}; t=-->{6}<--", wl.s, wl.e, wl.txt, para.n, para.s, para.e, para.t, posInsert));
									break;
								}
								if (string.IsNullOrEmpty(wl.txt) && posInsert != paraText.Length)
								{
									Console.WriteLine(String.Format("[ERROR] AdjustParagraphTextForHyperlinksAndComments: posInsert = {7}; sb.Length = {8}; hyperlink (s={0}, e={1}, txt=-->{2}<--); para (n={3}; s={4}; e={5}; t=-->{6}<--", wl.s, wl.e, wl.txt, para.n, para.s, para.e, para.t, posInsert, paraText.Length));
									break;
								}
								// The reported start may sit up to three characters after where
								// the link text really is in the plain text, so the insert point
								// is moved back to the text.
								if (!String.IsNullOrEmpty(wl.txt) && paraText[posInsert] != wl.txt[0])
								{
									if (posInsert > 0 && paraText.ToString().Substring(posInsert-1, wl.txt.Length) == wl.txt)
										--posInsert;
									else if (posInsert > 1 && paraText.ToString().Substring(posInsert-2, wl.txt.Length) == wl.txt)
										posInsert -= 2;
									else if (posInsert > 2 && paraText.ToString().Substring(posInsert - 3, wl.txt.Length) == wl.txt)
										posInsert -= 3;
								}
								if (paraText.ToString().Substring(posInsert, wl.txt.Length) != wl.txt)
								{
									Console.WriteLine(String.Format("[ERROR] In AdjustParagraphTextForHyperlinksAndComments: found text -->{0}<--- but hyperlink text is actually -->{1}<--", paraText.ToString().Substring(posInsert, wl.txt.Length), wl.txt));
									break;
								}
								if (paraText.Length > posInsert)
									paraText.Insert(posInsert, new string(FILLER_CHARACTER, replaceTextCount));
								else if (paraText.Length < posInsert)
								{
									Console.WriteLine(String.Format("[ERROR] Insert Left - sb.Length({1}) < posInsert({2}); sb = -->{0}<--", paraText.ToString(), paraText.Length, posInsert));
									break;
								}
								else
									paraText.Append(FILLER_CHARACTER, replaceTextCount);
									
								posInsert += replaceTextCount + wl.txt.Length;
								// The two trailing fillers follow the link text.
								if (paraText.Length > posInsert)
									paraText.Insert(posInsert, TWO_FILLER_CHARACTERS);
								else if (paraText.Length < posInsert)
								{
									Console.WriteLine(String.Format("[ERROR] Insert right - sb.Length({1}) < posInsert({2}); sb = -->{0}<--", paraText.ToString(), paraText.Length, posInsert));
									break;
								}
								else
									paraText.Append(TWO_FILLER_CHARACTERS);
							}
							else
							{
								++commentNdx;
								if (wc != null)
								{
									// Comment anchors before the paragraph start are skipped.
									int posInsert = wc.s - para.s;
									if (posInsert >= 0)
									{
										if (paraText.Length > posInsert)
											paraText.Insert(posInsert, FILLER_CHARACTER);
										else if (paraText.Length < posInsert)
										{
											Console.WriteLine(String.Format("[ERROR] Insert comment - sb.Length < posInsert; sb = -->{0}<-- with length = {1}, posInsert = {2}", paraText.ToString(), paraText.Length, posInsert));
											paraText.Append(FILLER_CHARACTER);
										}
										else
											paraText.Append(FILLER_CHARACTER);
									}
								}
							}
						}
						strToProcess = paraText.ToString();
					} //try
					catch (Exception ex)
					{
						Console.WriteLine("[ERROR] AdjustParagraphText failed. " + ex.Message);
					} //catch
				} //if (strToProcess.Length < para.e - para.s)			
			} //if (this.hyperlinks.Count > 0 || this.comments.Count > 0)
			
			return strToProcess;
		}
		
		/// <summary>
		/// Maps a position in the paragraph text adjusted for hyperlinks and comments
		/// back to the position of the same occurrence of a string in the unadjusted text.
		/// </summary>
		private int AdjustParagraphTextPositionRemoveHyperlinksAndComments(string strPara, ScriptHelper.WordParagraph para, string strAt, int posAt)
		{
			// Finds which occurrence of strAt sits at posAt in the padded text, then returns the
			// start of that same occurrence in the unpadded text. If posAt is not an occurrence,
			// the last occurrence is used. If strAt never occurs, 0 is returned.
			string adjustedText = AdjustParagraphTextForHyperlinksAndComments(strPara, para);
			int searchFrom = 0;
			int foundAt = 0;
			int occurrence = 0;
			while ((foundAt = adjustedText.IndexOf(strAt, searchFrom)) >= 0)
			{
				++occurrence;
				searchFrom = foundAt + strAt.Length;
				if (foundAt == posAt)
					break;
			}
			
			int position = 0;
			searchFrom = 0;
			for (int i = 0; i < occurrence; ++i)
			{
				position = strPara.IndexOf(strAt, searchFrom);
				searchFrom = position + 1;
			}
			return position;
		}
		
		/// <summary>
		/// Removes matches that start at the same position, keeping the longer one
		/// (or, for equal lengths, the one with the longer suggestion).
		/// </summary>
		private void SanitizeMatchList(ref List<AdjustedMatchItem> matches)
		{
			// Needs the list sorted by AdjustedStart; each item is compared with the one kept so
			// far at its start. Indices are sorted and removed from the end, so earlier removals
			// do not shift the later ones.
			int[] removeIndices = new int[matches.Count];
			int removeCount = 0;
			AdjustedMatchItem previous = null;
			int previousIndex = -1;
			for (int i = 0; i < matches.Count; ++i)
			{
				AdjustedMatchItem current = matches[i];
				if (previous != null && current.AdjustedStart == previous.AdjustedStart)
				{
					if (current.Length > previous.Length)
						removeIndices[removeCount] = previousIndex;
					else if (current.Length == previous.Length)
					{
						if (current.Match.suggestion.Length > previous.Match.suggestion.Length)
							removeIndices[removeCount] = previousIndex;
						else
							removeIndices[removeCount] = i;
					}
					else
						removeIndices[removeCount] = i;
					++removeCount;
				}
				if (removeCount == 0 || removeIndices[removeCount - 1] != i)
				{
					previous = current;
					previousIndex = i;
				}
			}
			
			Array.Sort(removeIndices, 0, removeCount);
			for (int i = removeCount - 1; i >= 0; --i)
				matches.RemoveAt(removeIndices[i]);
		}
		
		/// <summary>
		/// Process the paragraph text by finding all matches (since what's in the editor view does not
		/// -yet- include the changes), mapping the matches against the editor view, then 
		/// </summary>
		/// <param name="para">
		/// WordParagraph object
		/// </param>
		private void ProcessParagraphText(ScriptHelper.WordParagraph para)
		{
			//	remove any matches in the document for this particular paragraph, since they will
			//	be re-analyzed below
			int paraIndex = para.n;
			// Drops this paragraph's earlier matches and their per-rule counts first, so
			// re-running a paragraph never counts its matches twice.
			List<AdjustedMatchItem> arrMatchesForPara = arrMatches.Where(mm => mm.ParagraphIndex == paraIndex).ToList();
			foreach (AdjustedMatchItem ami in arrMatchesForPara)
			{
				this.dictMatches[ami.Match.styleRule.ID]--;
				arrMatches.Remove(ami);
			}
			
			string strToProcess = para.t;
			List<AdjustedMatchItem> listTempMatches = new List<AdjustedMatchItem>();
			
			if (!string.IsNullOrWhiteSpace(strToProcess))
			{
				strToProcess = AdjustParagraphTextForHyperlinksAndComments(strToProcess, para);
				// The paragraph text lacks both the leading and trailing marks Word counts in
				// para.e - para.s; a leading "\r" restores one of them so offsets from AnalyzeText
				// line up with document positions.
				if (strToProcess.Length == para.e - para.s - 2)
					strToProcess = strToProcess.Insert(0, "\r");
				// Matching runs only when the padded text accounts for the whole paragraph minus
				// its end mark. With track changes on, the lengths are allowed to differ.
				if (strToProcess.Length == para.e - para.s - 1 || Util.IsDocumentTrackChangesOn(docProperties))
				{
					if (deletions != null && deletions.Count > 0)
					{
						// Deleted revision text is overwritten with fillers rather than removed,
						// so it cannot produce matches and later offsets do not shift.
						StringBuilder sb = new StringBuilder(strToProcess);
						foreach (DeletionObject del in deletions)
						{
							if (del.e <= para.s)
								continue;
							if (del.s >= para.e)
								break;
							// Deletions are clipped to this paragraph. Deletions are assumed
							// ordered by start, so the first one past the paragraph ends the scan.
							int delStart = Math.Max(del.s - para.s, 0);
							int delEnd = Math.Min(del.e - para.s, strToProcess.Length);
							for (int i = delStart; i < delEnd; ++i)
								sb[i] = FILLER_CHARACTER;
						}
						strToProcess = sb.ToString();
					}
					List<MatchedItem> matchedItems = ProcessDocument.AnalyzeText(strToProcess, 0);
					if (matchedItems.Count > 0)
					{
						foreach (MatchedItem mi in matchedItems)
						{
							AdjustedMatchItem ami = new AdjustedMatchItem(mi, para.s, para.n);
							listTempMatches.Add(ami);
							int mdCount = 1;
							if (dictMatches.ContainsKey(mi.styleRule.ID))
								mdCount = dictMatches[mi.styleRule.ID] + 1;
							dictMatches[mi.styleRule.ID] = mdCount;
						}
						arrMatches.AddRange(listTempMatches);
						//Order by adjustedStart to keep everything tight
						arrMatches = arrMatches.OrderBy(mm => mm.AdjustedStart).ToList();
	
						//Eliminate duplicates
						this.SanitizeMatchList(ref arrMatches);
					}
	
					//	2015-03-17 - on the assumption that we set the SearchField to
					//	an empty string during the Analysis, the next time we launch
					//	a search, it will recognize that the content has changed and
					//	re-run the search query
					this.refSearch.StringValue = string.Empty;
				}
				else
				{
					Console.WriteLine(String.Format("[ERROR] ProcessParagraphText has unknown text. Length with known hidden elements like hyperlink and comments accounted for = {0}, actual length = {1} for para #{2}", strToProcess.Length, para.e - para.s, para.n));
					Console.WriteLine(String.Format("[ERROR] +++ text = -->{0}<--", strToProcess));
					Console.WriteLine(String.Format("[ERROR] +++ strToProcess.Length = {0}; para.s = {1}; para.e = {2}; ((para.e - para.s) - 1) = {3}", strToProcess.Length, para.s, para.e, para.e - para.s - 1));
				}
			}	
		}
		
		/// <summary>
		/// Segments the changed.
		/// viewSegment 2
		/// mainSegment 1
		/// </summary>
		/// <param name='sender'>
		/// "Id" of the segment that was clicked
		/// </param>
		private void SegmentChanged(Id sender)
		{
			if (sender == this.viewSegment)
				this.HandleViewChange(this.viewSegment.SelectedSegment.ToString()); //viewSegment
			else if (sender == this.mainSegment)
					this.HandleMainClick(this.mainSegment.SelectedSegment.ToString()); //mainSegment
		}

		// MARK: - Remote Control Methods
		/// <summary>
		/// Downloads the collection.
		/// Called from JavaScript
		/// </summary>
		/// <param name='downloadUrl'>
		/// Download URL.
		/// </param>
		[ObjectiveCMessage("DownloadCollection:")]
		public void DownloadCollection(NSString downloadUrl)
		{
			Console.WriteLine("[INFO] DownloadCollection Called: {0}", downloadUrl);
			
			if (!String.IsNullOrEmpty(downloadUrl)) {
				string fullUri = Path.Combine(URL_STYLE_GUARD_WEBSITE, downloadUrl);
				this.DownloadFileAsync(fullUri);
			}
		}

		/// <summary>
		/// Toggles the collection enabled status, and updates
		/// everything to-date
		/// </summary>
		/// <param name='collectionId'>
		/// Collection identifier.
		/// </param>
		[ObjectiveCMessage("ToggleCollection:")]
		public void ToggleCollection(NSString collectionId)
		{
			try
			{
				if (!String.IsNullOrEmpty(collectionId))
				{
					// IDs are compared lowercased against the string as given, so callers must
					// pass a lowercase ID.
					List<StyleCollection> matches = UserSettings.AllUserStyleCollections.Where(cc => 0 == cc.ID.ToString().ToLower().CompareTo((String)collectionId)).ToList();
					
					if (matches.Count > 0)
					{
						IsContextValid = false;
						
						StyleCollection sc = matches[0];
						sc.Enabled = !sc.Enabled;
						UserSettings.Save(false);
						List<Collection> colMatches = listCollections.Where(cc => 0 == sc.ID.ToString().ToLower().CompareTo(cc.collectionId)).ToList();
						if (colMatches.Count > 0)
							colMatches[0].status = (colMatches[0].status == CollectionStatus.DISABLED) ? CollectionStatus.ENABLED : CollectionStatus.DISABLED;
						// The search dictionary is rebuilt before reprocessing so the toggled
						// collection is honoured.
						ProcessDocument.BuildSearchDictionary();
						
						//	2015-03-18 - the recorded search string needs to
						//	be cleared, so that when the user refreshes the match detail after a collection has
						//	been toggled, they see any updates that may be available as a result of the style
						//	collection enable/disable
						this.refCollection.StringValue = string.Empty;
						
						this.reloadStyles();
						
						IsProcessingText = true;
						try
						{
							this.ProcessParagraphs();
						}
						finally
						{
							IsProcessingText = false;
						}
	
						this.refTable.ReloadData();
						this.indexTable.ReloadData();
						
						
						NSString html = CreateCollectionListViewHtml();
						
						// Posted without waiting, so this method returns before the list view is
						// redrawn.
						this.PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowCollectionListHtml:"), html, false);
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("[ERROR] ToggleCollection failed. " + ex.Message);
			}
		}
		#endregion Remote Control Methods
	}	// End of "interface" AppDelegate
}	// End of StyleGuard
