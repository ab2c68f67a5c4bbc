namespace StyleGuard
{
	using PrivoLix.StyleGuard.Core;
	using Monobjc;
	using Monobjc.AppKit;
	using Monobjc.ApplicationServices;
	using Monobjc.Foundation;
	using Monobjc.WebKit;
	
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Threading;

	public partial class AppDelegate : NSObject, PrivoLix.StyleGuard.Core.IFileChooser, INSNibAwaking {
		
		/// <summary>
		/// Shifts every cached position after a match that has just been replaced in the document,
		/// by delta characters. When lastChangeInBatch is true it also refreshes the word count,
		/// and it always removes the first match starting at or after the replaced one from
		/// arrMatches.
		/// </summary>
		private void AdjustCachedData(AdjustedMatchItem mi, int delta, bool lastChangeInBatch)
		{
			int cmiStart = mi.AdjustedStart;
			int cmiEnd = cmiStart + mi.Length;
			
			if (delta != 0) {
				// Adjust the hyperlinks locations
				for (int i = 0; i < hyperlinks.Count; i++) {
					// Only entries starting at or after the end of the replaced match move.
					// Anything before it keeps its position, and anything overlapping it is left
					// alone.
					if (hyperlinks[i].s >= cmiEnd) {
						hyperlinks[i].s += delta;
						hyperlinks[i].e += delta;
					}
				}
				
				// Adjust the comments locations
				for (int i = 0; i < comments.Count; i++) {
					if (comments[i].s >= cmiEnd) {
						comments[i].s += delta;
					}
				}
				
				// Adjust the deletions locations
				for (int i = 0; i < deletions.Count; i++) {
					if (deletions[i].s >= cmiEnd) {
						deletions[i].s += delta;
						deletions[i].e += delta;
					}
				}
			}
			
			// This holds the end of the first paragraph that contains the change, taken before
			// that end is shifted. Matches starting at or beyond it belong to later paragraphs.
			// While it stays -1, every later match counts as being in a later paragraph.
			int paraEndToUse = -1;
			
			for (int i = 0; i < listPara.Count; i++) {
				// Both bounds are inclusive. A match ending exactly on a paragraph boundary
				// therefore counts as inside the earlier paragraph, and that paragraph's end is
				// shifted.
				if (listPara[i].s <= cmiEnd && listPara[i].e >= cmiEnd) {
					// This is the paragraph where the updates are
					string newText = String.Empty;
					// The returned offset is a position within the paragraph's cached text, which
					// can hold hyperlink and comment markers. A negative result leaves newText
					// holding only the suggestion before the tail is appended.
					int startPos = AdjustParagraphTextPositionRemoveHyperlinksAndComments(listPara[i].t, listPara[i], mi.Match.text, mi.Match.start);
					if (startPos >= 0) {
						newText = listPara[i].t.Substring(0, startPos);
					}
					newText += mi.Match.suggestion;
					
					// With track changes on, a delta equal to the suggestion length means the
					// document grew by the whole suggestion. The old text therefore stays in the
					// document as a tracked deletion.
					if (Util.IsDocumentTrackChangesOn(this.docProperties) && delta == mi.Match.suggestion.Length) {
						/*
						 * This is a new deletion as well
						 * The deleted text (mi.Match.text) is not in the
						 * text - so we need to add the content directly
						 */
						StringBuilder delete = new StringBuilder();
						// One '\b' is added per deleted character so the cached paragraph keeps
						// the same length as the document text. For example, replacing "colour"
						// with "color" appends 5 chars plus 6 '\b' chars.
						delete.Append(FILLER_CHARACTER, mi.Match.text.Length);
						newText += delete.ToString();
						DeletionObject delObject = new DeletionObject(startPos + mi.Match.suggestion.Length, startPos + mi.Match.suggestion.Length + mi.Match.text.Length);
						deletions.Add(delObject);
					}
						
					// The tail resumes after the original match length in the cached text, not
					// after the suggestion.
					newText += listPara[i].t.Substring(startPos + mi.Match.length);
					listPara[i].t = newText;
					if (paraEndToUse < 0) {
						paraEndToUse = listPara[i].e;
					}
					listPara[i].e += delta;
				} else if (listPara[i].s >= cmiEnd) {
					// Just adjust the paragraph  markers for the other paragraphs
					listPara[i].s += delta;
					listPara[i].e += delta;
				}
			}
			
			this.docCharCount += delta;
			
			if(lastChangeInBatch)
			{
				// A word count check is fairly expensive, so leave
				// until the last datapoint change
				this.docWordCount = ScriptHelper.GetDocumentWordCount(this);
			}

			int matchIndexToRemove = -1;
			for (int i = 0; i < arrMatches.Count; i++) {
				// arrMatches is ordered by position, so the first match at or after cmiStart is
				// taken to be the match just applied. It is removed afterwards rather than
				// shifted.
				if (arrMatches[i].AdjustedStart >= cmiStart) {
					// Adjust the match locations
					if (matchIndexToRemove < 0) {
						matchIndexToRemove = i;
						continue;
					}
					
					// Matches in later paragraphs store their offset through StartOfParagraph.
					// Matches in the same paragraph store it through UnadjustedStart. Only one of
					// the two must be shifted, or the position would move twice.
					if (arrMatches[i].AdjustedStart >= paraEndToUse) {
						// The text has changed paragraphs but is still after the main change
						arrMatches[i].StartOfParagraph += delta;
					} else {
						// Not moved paragraphs and after the main change
						arrMatches[i].UnadjustedStart += delta;
					}
				}
			}

			if (matchIndexToRemove >= 0) {
				// Remove the record just handled!
				arrMatches.RemoveAt(matchIndexToRemove);
				// If the list becomes empty, the index drops to -1.
				if (visibleMatchIndex >= arrMatches.Count) {
					visibleMatchIndex = arrMatches.Count - 1;
				}
			}
		}
		
		/// <summary>
		/// All callbacks that edit the document or the match caches serialize on the shared
		/// timerLock.
		/// </summary>
		private bool GetLock()
		{
			return this.GetLock(2000); // Sets default lock timeout to 2 seconds
		}
		
		/// <summary>
		/// Returns false on timeout instead of blocking. Callers must call ReleaseLock only after a
		/// true result.
		/// </summary>
		private bool GetLock(int millisecondsTimeOut)
		{
			/* Wait for acquire lock */
			if(!Monitor.TryEnter(timerLock, millisecondsTimeOut)){
				return false;
			}
			
			return true;
		}
		
		private void ReleaseLock()
		{
			Monitor.Exit(timerLock);
		}
		
		/// <summary>
		/// Replaces the match at matchIndex in the document with its suggestion and updates the
		/// caches. Returns false for an out-of-range index or when the document text no longer
		/// equals the cached match text, and in that case the document is left untouched.
		/// </summary>
		bool ApplyStyleForMatch(int matchIndex)
		{
			/*
			 * Apply the style for the current match on the mainWindow
			 */
			bool processed = false;
			
			if (matchIndex >= 0 && matchIndex < arrMatches.Count) {
				AdjustedMatchItem mi = arrMatches[matchIndex];

				int startPos = mi.AdjustedStart;
				int endPos = mi.AdjustedStart + mi.Length;
				string suggestion = mi.Match.suggestion;
				Guid guid = mi.Match.styleRule.ID;
				
				string text = ScriptHelper.GetTextInWord(this, startPos, endPos);
				// The text is re-read and compared first, so a stale offset never overwrites text
				// that was edited since the last scan.
				if(text.Equals(mi.Match.text)){
					ScriptHelper.UpdateTextInWord(this, startPos, endPos, suggestion);
					int newEndPos = startPos + suggestion.Length;
					ScriptHelper.Highlight(this, startPos, newEndPos, suggestion);
			
					int docCharCount = ScriptHelper.GetDocumentCharCount(this);

					// A zero character count is treated as the document having been deleted, and
					// the caches are left unchanged.
					if (docCharCount > 0) { // Special case when deleting the document 
						// Update the flow caches and the match index
						int delta = newEndPos - endPos;
						bool updateCache = false;
						
						if (!Util.IsDocumentTrackChangesOn(this.docProperties)) {
							// Without track changes on immediately neater the change
							// and so immediately update all datapoints
							updateCache = true;
						} else {
							// An unchanged character count means the tracked change is not yet
							// reflected. The match is dropped now, and the caches are not shifted
							// by an unknown amount.
							if (docCharCount != this.docCharCount) {
								// With track changes on, we don't know the length of the change
								// until we get the new document length.  As multiple styles may
								// be fixed before this information is known, be sure to only update
								// the caches when we definately have our length 
								delta = docCharCount - this.docCharCount;
								updateCache = true;
							}						
						}
						
						if (updateCache) {
							AdjustCachedData(mi, delta, true);
						} else {
							// Currently waiting for delta to be available
							arrMatches.Remove(mi);
						}
						
						// Make sure the index for matches is still valid
						if (this.visibleMatchIndex >= arrMatches.Count) {
							this.visibleMatchIndex = arrMatches.Count - 1;
						}
					}
					
					// Clear the search string
					refSearch.StringValue = String.Empty;

					// dictMatches counts the outstanding matches for each rule. An entry is
					// removed when its count would reach zero, so it never holds zero.
					if (dictMatches.ContainsKey(guid)) {
						if (dictMatches[guid] > 1) {
							dictMatches[guid]--;
						} else {
							dictMatches.Remove(guid);
						}
					}
					
					processed = true;
				}else{
					Console.WriteLine("[ERROR] ApplyStyleForMatch: match text \"{0}\" differ from text in document \"{1}\"", text, mi.Match.text);
					processed = false;
				}
			}
			return processed;
		}
		/*
		 * Event Handlers
		 */
		/// <summary>
		///   The 'ApplyStyle' callback.
		/// </summary>
		[ObjectiveCMessage("ApplyStyle")]
		public void ApplyStyle ()
		{
			// This waits a shorter time than the default 2 s so the UI callback gives up sooner.
			if(!GetLock(1500)){
				Console.WriteLine("[WARNING] ApplyStyle: Failed to get lock");
				return;
			}
			
			// IsProcessingText is cleared before the display refresh and again after the catch.
			// This means it is reset even when an exception skips the refresh.
			IsProcessingText = true;
			try {
				bool done = false;
				
				if (Util.IsWordLaunched() && ScriptHelper.IsWordDocActive(this)) {
					done = ApplyStyleForMatch(this.visibleMatchIndex);
					if (!done) {
						// We've not been able to update the text
						// so force the processing to find the 
						// current problem again and get everything
						// back in step
						forceProcess = true.ToString();
					}
					
					IsProcessingText = false;
					SafeUpdateSGDisplay(true, true);
				}
			} catch (Exception exc) {
				Console.WriteLine("[ERROR] ApplyStyle failed. {0}", exc.Message);
			}
			IsProcessingText = false;
			ReleaseLock();
		}
		
		/// <summary>
		///   The 'ApplyStyleAll' callback.
		/// </summary>
		[ObjectiveCMessage("ApplyStyleAll")]
		public void ApplyStyleAll ()
		{
			if(!GetLock(1500)){
				Console.WriteLine("[WARNING] ApplyStyleAll: Failed to get lock");
				return;
			}
			IsProcessingText = true;
			
			try {
				int curIndex = this.visibleMatchIndex;
				if (curIndex >= 0 && curIndex < arrMatches.Count) {
					if (Util.IsWordLaunched() && ScriptHelper.IsWordDocActive(this)) {
						// Don't do any processing while the paragraphs are being updated
						UpdateProgressView(false);
						
						Guid g = arrMatches[curIndex].Match.styleRule.ID;
						int cnt = 0;
						
						/*
						 * Work out how many ruleset matches there are and record
						 * the style GUIDs so that the list of these in the
						 * flow can be updated too
						 */
						for (int i = arrMatches.Count - 1; i >= 0; i--) {
							if (arrMatches[i].Match.styleRule.ID == g) {
								cnt++;
							}
						}
						
						int[] iMatchStart = new int[cnt];
						int[] iMatchEnd = new int[cnt];
						int[] iArrMatchesIdx = new int[cnt];
						string[] iMatchText = new string[cnt];
						string[] iMatchSuggestion = new string[cnt];
						int selectedIndex = -1;
						int newMatchIndex = this.visibleMatchIndex;
						
						int j = 0; // Index for duplicate match arrays
						for (int i = arrMatches.Count - 1; i >= 0; i--) {
							if (arrMatches[i].Match.styleRule.ID == g) {
								AdjustedMatchItem cmi = arrMatches[i];
								iMatchStart[j] = cmi.AdjustedStart;
								iMatchEnd[j] = cmi.AdjustedStart + cmi.Length;
								iArrMatchesIdx[j] = i;
								iMatchText[j] = cmi.Match.text;
								iMatchSuggestion[j] = cmi.Match.suggestion;
								
								if (i == this.visibleMatchIndex) {
									selectedIndex = j;
								}
								
								// Every applied match before the visible one shifts it down one
								// place. For example, with visible index 5 and two same-rule
								// matches at 1 and 3, the new index is 3.
								if (i < this.visibleMatchIndex) {
									// Track how many items earlier in the list
									// we've changed to get the new visibleMatchIndex
									newMatchIndex--;
								}
								
								j++;
							}
						}

						// One delta per match is returned, in array order. A zero delta marks a
						// match that was not changed.
						List<int> totalDelta = ScriptHelper.UpdateMultiTextInWord(this, cnt, iMatchStart, iMatchEnd, iMatchText, iMatchSuggestion, selectedIndex);
						if (totalDelta.Count > 0) {
							List<AdjustedMatchItem> unprocessedItems = new List<AdjustedMatchItem>(cnt);

							for (int i = 0; i < cnt; i++) {
								// Zero-delta matches are collected and removed afterwards.
								// AdjustCachedData also removes items, so removing them inside
								// this loop would shift the stored iArrMatchesIdx positions.
								if (totalDelta[i] != 0) {
									AdjustedMatchItem cmi = arrMatches[iArrMatchesIdx[i]];
									// The word count is recomputed only on the final array item.
									// It is not recomputed on the final changed item.
									this.AdjustCachedData(cmi, totalDelta[i], i == cnt - 1);
								} else {
									// Just remove the processed matches
									unprocessedItems.Add(arrMatches[iArrMatchesIdx[i]]);
								}
							}
							foreach (AdjustedMatchItem cmi in unprocessedItems) {
								arrMatches.Remove(cmi);
							}
							
							// 24-May-2012a If all styles have been applied (not ignored) remove the guid.
							if (dictMatches[g] == totalDelta.Count) {
								dictMatches.Remove(g);
							} else {
								dictMatches[g] = dictMatches[g]-totalDelta.Count;
							}
						}
						refSearch.StringValue = String.Empty; // clear search string
						
						UpdateProgressView(true);
						
						// Make sure that the index still points to a valid match item
						// This is possible as the command works on all unique matches
						if (newMatchIndex >= arrMatches.Count) {
							newMatchIndex = arrMatches.Count - 1;
						} 
						this.visibleMatchIndex = newMatchIndex;
						IsProcessingText = false;
						SafeUpdateSGDisplay(true, true);
					}
				}
			} catch (Exception exc) {
				Console.WriteLine("[ERROR] ApplyStyleAll failed. {0}", exc.Message);
			}
			IsProcessingText = false;
			ReleaseLock();
		}
		
		/// <summary>
		///   The 'IgnoreStyleAll' callback.
		/// </summary>
		[ObjectiveCMessage("IgnoreStyleAll")]
		public void IgnoreStyleAll ()
		{
			if(!GetLock(1500)){
				Console.WriteLine("[WARNING] IgnoreStyleAll: Failed to get lock");
				return;
			}
			
			IsProcessingText = true;
			
			try {
				if (0 <= this.visibleMatchIndex && this.visibleMatchIndex < arrMatches.Count) {
					AdjustedMatchItem cmi = arrMatches[this.visibleMatchIndex];
					StyleRule curRule = cmi.Match.styleRule;
					Guid g = curRule.ID;

					// The rule is flagged and removed from ProcessDocument so later scans stop
					// reporting it, not just the current list.
					curRule.Ignored = true;
					ProcessDocument.RemoveStyleEntry(curRule);
					
					// Remove the styles from the dictionary for acceleration
					dictMatches.Remove(g);

					// Again, work backwards so can remove directly
					for (int i = arrMatches.Count - 1; i >= 0; i--) {
						if (arrMatches[i].Match.styleRule.ID == g) {
							arrMatches.RemoveAt(i);
							// Removing an entry before the visible one moves the visible entry
							// down one place.
							if (i < visibleMatchIndex) {
								visibleMatchIndex--;
							}
						}
					}
					if (visibleMatchIndex >= arrMatches.Count) {
						visibleMatchIndex = arrMatches.Count - 1;
					}
					IsProcessingText = false;
					SafeUpdateSGDisplay(true, true);
				}
			} catch (Exception exc) {
				Console.WriteLine("[ERROR] IgnoreStyleAll failed. {0}", exc.Message);
			}
			IsProcessingText = false;
			ReleaseLock();
		}
		
		/// <summary>
		///   The 'Comment' callback.
		/// </summary>
		[ObjectiveCMessage("Comment")]
		public void Comment ()
		{
			if(!GetLock(1500)){
				Console.WriteLine("[WARNING] Comment: Failed to get lock");
				return;
			}
			
			try {
				if (0 <= this.visibleMatchIndex && this.visibleMatchIndex < arrMatches.Count) {
					if (Util.IsWordLaunched() && ScriptHelper.IsWordDocActive(this)) {
						if (!ScriptHelper.checkCommentsVisible(this)) {
							ScriptHelper.SetCommentsVisibility(this, true);
						}
						
						AdjustedMatchItem cmi = arrMatches[this.visibleMatchIndex];
						
						string commentText = StyleGuardSystem.CreateWordComment(cmi.Match.styleRule.ParentStyle, cmi.Match.styleRule.MatchExpression, cmi.Match.suggestion);

						// A comment inserts one anchor character into the document, so every
						// cached position after the match shifts by exactly 1.
						ScriptHelper.addCommentToWord(this, commentText, cmi.AdjustedStart, cmi.Length);
						
						// Move the hyperlinks that exist after the new comment
						int cmiEnd = cmi.AdjustedStart + cmi.Length;
						for (int i = 0; i < hyperlinks.Count; i++) {
							if (hyperlinks[i].s >= cmiEnd) {
								hyperlinks[i].s++;
								hyperlinks[i].e++;
							}
						}
						// Move the comments that exist after the new comment
						for (int i = 0; i < comments.Count; i++) {
							if (comments[i].s >= cmiEnd) {
								comments[i].s++;
							}
						}
						// Adjust the deletions locations
						for (int i = 0; i < deletions.Count; i++) {
							if (deletions[i].s >= cmiEnd) {
								deletions[i].s++;
								deletions[i].e++;
							}
						}
						
						int commentParaIndex = -1;
						
						for (int i = 0; i < listPara.Count; i++) {
							if (listPara[i].s <= cmiEnd && listPara[i].e >= cmiEnd) {
								// This is the paragraph where the updates are
								Console.WriteLine("Comment: mi.UnadjustedStart = {0}; mi.Match.text = \"{1}\"; mi.Match.Length = {2}; listPara.Length = {3}", cmi.UnadjustedStart, cmi.Match.text, cmi.Match.length, listPara[i].t.Length);
								Console.WriteLine("ListPara = \"{0}\"", listPara[i].t.Replace(COMMENT_CHARACTER, '~'));
								string newText = String.Empty;
								
								// The '\x05' marker is placed right after the matched text so the
								// cached paragraph mirrors the comment anchor. Later offset
								// adjustments skip these markers.
								int commentPosition = AdjustParagraphTextPositionRemoveHyperlinksAndComments(listPara[i].t, listPara[i], cmi.Match.text, cmi.Match.start);
								if (commentPosition >= 0) {
									newText = listPara[i].t.Substring(0, commentPosition + cmi.Match.length);
								}
								
								newText += COMMENT_CHARACTER;
								newText += listPara[i].t.Substring(commentPosition + cmi.Match.length);
								listPara[i].t = newText;
								listPara[i].e++;
								// The paragraph number is recorded so that only matches in that
								// paragraph shift their in-paragraph offset. Matches in other
								// paragraphs shift their paragraph start instead.
								commentParaIndex = listPara[i].n;
							} else if (listPara[i].s >= cmiEnd) {
								// Just adjust the paragraph  markers for the other paragraphs
								listPara[i].s++;
								listPara[i].e++;
							}
						}
						
						if (commentParaIndex >= 0) {
							for (int i = 0; i < arrMatches.Count; i++) {
								if (arrMatches[i].ParagraphIndex == commentParaIndex) {
									if (arrMatches[i].AdjustedStart >= cmiEnd) {
										// Adjust the match locations
										arrMatches[i].UnadjustedStart++;
									}
								} else if (arrMatches[i].AdjustedStart >= cmiEnd) {
									// Adjust the match locations
									arrMatches[i].StartOfParagraph++;
								}
							}
						} else {
							Console.WriteLine("[ERROR] Comment: changed para unknown");
						}
						
						ShowNextMatch();
					}
				}
			} catch (Exception exc) {
				Console.WriteLine("[ERROR] Comment failed. {0}", exc.Message);
			}
			ReleaseLock();
		}
		
		void ToggleInformational ()
		{
			UserSettings.ShowInformational = !UserSettings.ShowInformational;
			UserSettings.Save(false);
			// Toggling informational rules invalidates every cached result, so the caches are
			// cleared and the paragraphs rescanned before the nearest match is reselected.
			ProcessDocument.ClearDictionary();
			SafeClearMatchHtml();
			SafeClearDetailHtml();
			HandleSummaryVisibility(false);
			mainSegment.SetImageForSegment(Util.GetImage(IsSGEnabled
			                                             ? (UserSettings.ShowInformational ? "main_info_on.png" : "main_info_off.png")
			                                             : "main_info_disabled.png"), 2);
			visibleMatchIndex = -1;
			IsProcessingText = true;
			try {
				ProcessParagraphs();
			} finally {
				IsProcessingText = false;
			}
			FindClosestMatchAndUpdateSGDisplay(false);
		}
		
		private void FindClosestMatchAndUpdateSGDisplay (bool preferNext)
		{
			try {
				int currentPos = ScriptHelper.GetSelectionEndPosition(this);
				int closestMatchIndex = FindClosestMatchIndexForLocation(currentPos, preferNext);

				// A negative result from the search becomes 0, which selects the first match.
				closestMatchIndex = Math.Max(closestMatchIndex, 0); // Ensure a positive number
				if (this.arrMatches != null && closestMatchIndex < this.arrMatches.Count) {
					visibleMatchIndex = closestMatchIndex;
				}
				
				SafeUpdateSGDisplay(true, shouldSelectNextBookmark);
			} catch (Exception exc) {
				Console.WriteLine("[ERROR] FindClosestMatchAndUpdateSGDisplay failed. {0}", exc.Message);
			}
		}
		
		void ToggleStatus ()
		{
			AppStatusChanged = true;
			IsSGEnabled = !IsSGEnabled;
			mainSegment.SetImageForSegment(Util.GetImage(IsSGEnabled ? "main_stop.png" : "main_run.png"), 1);
			mainSegment.SetImageForSegment(Util.GetImage(IsSGEnabled
			                                             ? (UserSettings.ShowInformational ? "main_info_on.png" : "main_info_off.png")
			                                             : "main_info_disabled.png"), 2);
			
			if (IsSGEnabled) {
				TurnOnSG();
			} else {
				TurnOffSG();
			}
		}
		
		[ObjectiveCMessage("numberOfRowsInTableView:")]
		public int NumberOfRowsInTableView (NSTableView aTableView)
		{
			int count = 0;
			
			if (aTableView == refTable) {
				count = (filteredStyles != null) ? filteredStyles.Count : 0;
			} else if (aTableView == indexTable) {
				count = (secNames != null) ? secNames.Count : 0;			
			}
			
			return count;
		}

		/// <summary>
		///   The 'tableView:heightOfRow:' callback.
		/// </summary>
		[ObjectiveCMessage("tableView:heightOfRow:")]
		public virtual CGFloat TableViewHeightOfRow (NSTableView tableView, NSInteger row)
		{
			CGFloat result = tableView.RowHeight;
			if (tableView == indexTable) {
				// Other tables keep their own row height.
				result = isSinglePageView ? 8.0f : 16.0f;
			}			
			return result;
		}

		/// <summary>
		///   The 'tableView:objectValueForTableColumn:row:' callback.
		/// </summary>
		[ObjectiveCMessage("tableView:objectValueForTableColumn:row:")]
		public Id TableViewObjectValueForTableColumnRow (NSTableView aTableView, NSTableColumn aTableColumn, int rowIndex)
		{
			Id result = null;

			if (aTableView == refTable) {
				if (0 <= rowIndex && rowIndex < filteredStyles.Count) {
					Style style = filteredStyles[rowIndex];
					if (aTableColumn.Identifier.ToString().Equals("c2")) { // use specific names when Apple fixes the glitch in the designer
						result = new NSString(style.Name);
					}
				}
			} else if (aTableView == indexTable) {			
				if (0 <= rowIndex && rowIndex < secNames.Count) {
					aTableColumn.DataCell.Font = NSFont.SystemFontOfSize(this.isSinglePageView ? 9.0f : 11.0f);
					result = new NSString(secNames[rowIndex]);
				}
			}
			return result;
		}

		/// <summary>
		///   The 'tableViewSelectionDidChange:' callback.
		/// </summary>
		[ObjectiveCMessage("tableViewSelectionDidChange:")]
		void TableViewSelectionDidChange (NSNotification aNotification)
		{
			NSTableView tv = (NSTableView) aNotification.Object;
			HandleTableViewSelectionDidChange(tv);
		}
		
		void HandleTableViewSelectionDidChange (NSTableView tv)
		{
			HandleTableViewSelectionDidChange(tv, false);
		}
		
		void HandleTableViewSelectionDidChange (NSTableView tv, bool selectText)
		{
			if (tv == refTable) {
				// "Style Reference" table is selected
				if ((0 <= tv.SelectedRow) && (filteredStyles.Count > tv.SelectedRow)) {
					indexTable.DeselectAll(null);
					Style style = filteredStyles[tv.SelectedRow];
					string html = StyleGuardSystem.StyleToHtml(style, null, null, RuleCategory.Undetermined, null, false);
					ShowDetailHtml(html);
				}
			} else if (tv == indexTable) {
				// "Style Reference" section table is selected
				int row = tv.SelectedRow;
				if (!this.isSearching && 0 <= tv.SelectedRow && secNames.Count > tv.SelectedRow) {
					// Outside a search, a section row maps to the row of that section's first
					// style in refTable.
					row = secIndexPos[secNames[tv.SelectedRow]];
				}
				if (0 <= row && this.filteredStyles.Count > row) {
					NSIndexSet indexSet = NSIndexSet.IndexSetWithIndex(row);
					refTable.SelectRowIndexesByExtendingSelection(indexSet, false);
					// Scroll to the visible area - consider row height!
					int visibleRows = refTable.SelectedRow + tv.NumberOfRows - 6;
					if (visibleRows >= refTable.NumberOfRows) {
						visibleRows = refTable.NumberOfRows - 1;
					}
					refTable.ScrollRowToVisible(visibleRows);
					refTable.ScrollRowToVisible((0 < refTable.SelectedRow - 3) ? refTable.SelectedRow - 3 : 0);
				}
			}
		}
		
		/// <summary>
		///   The 'tableView:shouldSelectRow:' callback.
		/// </summary>
		[ObjectiveCMessage("tableView:shouldSelectRow:")]
		public bool TableViewShouldSelectRow (NSTableView aTableView, NSInteger rowIndex)
		{
			bool result = true;
			if (aTableView == indexTable) {
				// Sections whose first style is at row 0 cannot be selected.
				result = !(0 == secIndexPos[secNames[rowIndex]]);
			}			
			return result;
		}

		public string ChooseFile ()
		{
			string fileSelected = null;
			try {
				fileSelected = ScriptHelper.ChooseFile(this);
			} catch (Exception exc) {
				Console.WriteLine("[ERROR] ChooseFile failed. {0}", exc.Message);
			}
			return fileSelected;
		}
		
		public string ChooseFolder ()
		{
			string folderSelected = null;
			try {
				folderSelected = ScriptHelper.ChooseFolder(this);
			} catch (Exception exc) {
				Console.WriteLine("[ERROR] ChooseFolder failed. {0}", exc.Message);
			}
			return folderSelected;
		}

		/// <summary>
		///   The 'controlTextDidChange:' callback.
		/// </summary>
		[ObjectiveCMessage("controlTextDidChange:")]
		public void ControlTextDidChange (NSNotification aNotification)
		{
			if (aNotification.Object == refSearch) {
				HandleSearchTextChange();
			} else if (aNotification.Object == tfNoProxyResult) {
				btnNoProxyActivate.IsEnabled = 0 < (int) ((NSString) tfNoProxyResult.StringValue).Length;
			}
		}

		void HandleSearchTextChange()
		{
			SafeClearDetailHtml();
			refTable.DeselectAll(null);

			string filterText = refSearch.StringValue;
			isSearching = !String.IsNullOrWhiteSpace(filterText);
			indexTable.IsEnabled = !isSearching;
			
			if (isRefVisible) {
				// Only filter records if the page is visible
				this.filteredStyles = String.IsNullOrWhiteSpace(filterText) ? 
					this.styles.OrderBy(ss => ss.Name).ToList() :
					(from st in this.styles
					where st.Name.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) != -1 || -1 != st.Description.IndexOf(filterText, StringComparison.OrdinalIgnoreCase)
					orderby st.Name
					select st).ToList();
				refTable.ReloadData();
			}
		}
		
		#region "Collections"
		/// <summary>
		///   The 'webView:didFailLoadWithError:forFrame:' callback.
		/// </summary>
		[ObjectiveCMessage("webView:didFailLoadWithError:forFrame:")]
		public virtual void WebViewDidFailLoadWithErrorForFrame (WebView sender, NSError error, WebFrame frame)
		{
		}

		/// <summary>
		///   The 'webView:didFailProvisionalLoadWithError:forFrame:' callback.
		/// </summary>
		[ObjectiveCMessage("webView:didFailProvisionalLoadWithError:forFrame:")]
		public virtual void WebViewDidFailProvisionalLoadWithErrorForFrame (WebView sender, NSError error, WebFrame frame)
		{
			if (isActivatingCollection) {
				// In the case of an error in activation (like a PC boot)
				// return to the noProxyWindow
				NoProxyWindow.MakeKeyAndOrderFront(null);
				isActivatingCollection = false;
			}
		}

		/// <summary>
		///   The 'webView:didStartProvisionalLoadForFrame:' callback.
		/// </summary>
		[ObjectiveCMessage("webView:didStartProvisionalLoadForFrame:")]
		public virtual void WebViewDidStartProvisionalLoadForFrame (WebView sender, WebFrame frame)
		{
		}

		/// <summary>
		///   The 'webView:willCloseFrame:' callback.
		/// </summary>
		[ObjectiveCMessage("webView:willCloseFrame:")]
		public virtual void WebViewWillCloseFrame (WebView sender, WebFrame frame)
		{
		}
		
		/// <summary>
		///   The 'webView:didFinishLoadForFrame:' callback.
		/// </summary>
		[ObjectiveCMessage("webView:didFinishLoadForFrame:")]
		public virtual void WebViewDidFinishLoadForFrame (WebView sender, WebFrame frame)
		{
			WebScriptObject scriptObject = sender.WindowScriptObject;
			// Exposes this object to page scripts as "external" on every finished load.
			scriptObject.SetValueForKey(this, "external");
	        WebView wv = refDetail;

	        if (sender == wv && null != wv.MainFrameDocument) {
				try {
					string tokenString = String.Empty;
					string pageTitle = (string) wv.MainFrameDocument.Title;
					Console.WriteLine("[INFO] Activation result page title =  \"{0}\"", pageTitle);
					// The page title identifies the activation result. Only the results page
					// supplies a token for the license check, and other pages return early.
					if (pageTitle.ToLower().Contains("styleguard activation results")) {
						// Called back after the result of a collection update check: reset the flag
						isActivatingCollection = false;
						tokenString = (string) wv.MainFrameDocument.GetElementById("ResultActivationToken").GetAttribute("Value");
					} else if (pageTitle.ToLower().Contains("styleguard activation") && isDownloadListVisible) {
						// Called back after the result of a collection update check: reset the flag
						isActivatingCollection = false;
						NoProxyWindow.MakeKeyAndOrderFront(null);
						return;
					} else {
						return;
					}
					
					checkAndUpdateLicense(tokenString);
				} catch (Exception exc) {
					NSAlert alert = new NSAlert();
					alert.MessageText = ("Error activating collection: " + exc.Message);
					alert.AlertStyle = NSAlertStyle.Informational;
					alert.Icon = Util.GetImage(DEFAULT_STYLE_COLLECTION_LOGO);
					Console.WriteLine("[ERROR] WebViewDidFinishLoadForFrame failed. " + alert.MessageText);
					alert.RunModal();
					alert.Release();
				}

				string collectionListHtml = CreateCollectionListViewHtml();
				// Asynchronous, so the collection list refreshes on the main thread without
				// blocking this callback.
				PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowCollectionListHtml:"), (NSString)collectionListHtml, false);
	        }
		}
		

		/// <summary>
		///   The 'webView:decidePolicyForNewWindowAction:request:newFrameName:decisionListener:' callback.
		/// </summary>
		[ObjectiveCMessage("webView:decidePolicyForNewWindowAction:request:newFrameName:decisionListener:")]
		public virtual void WebViewDecidePolicyForNewWindowActionRequestNewFrameNameDecisionListener (WebView webView, NSDictionary actionInformation, NSURLRequest request, NSString frameName, IWebPolicyDecisionListener listener)
		{
			NSURL addressURL = actionInformation.ObjectForKey<NSURL>(WebPolicyDelegate.WebActionOriginalURLKey);
			NSString addressString = addressURL.AbsoluteString;
			
			NSRange httpRange = addressString.RangeOfString(new NSString("http://"));
			NSRange httpsRange = addressString.RangeOfString(new NSString("https://"));
			// Only addresses that begin with http or https are sent to the default browser. Any
			// other scheme opens inside the web view.
			if (0 == httpRange.location || 0 == httpsRange.location) {
				listener.Ignore();
				NSWorkspace.SharedWorkspace.OpenURL(request.URL);
			} else {
				listener.Use();
			}
		}
 
		/// <summary>
		///   The 'webView:runJavaScriptAlertPanelWithMessage:initiatedByFrame:' callback.
		/// </summary>
		[ObjectiveCMessage("webView:runJavaScriptAlertPanelWithMessage:initiatedByFrame:")]
		public virtual void WebViewRunJavaScriptAlertPanelWithMessageInitiatedByFrame (WebView sender, NSString message, WebFrame frame)
		{
		}
		
		/// <summary>
		///   The 'webView:contextMenuItemsForElement:defaultMenuItems:' callback.
		/// </summary>
		[ObjectiveCMessage("webView:contextMenuItemsForElement:defaultMenuItems:")]
		public virtual NSArray WebViewContextMenuItemsForElementDefaultMenuItems (WebView sender, NSDictionary element, NSArray defaultMenuItems)
		{
			// A null return suppresses the context menu in the embedded pages.
			return null;
		}
		#endregion "Collections"
	}
}
