/*
 * Keeps the style checker in step with the editor's active document, and builds the HTML and
 * main-thread helpers that show the results. TimerFired runs each cycle under a lock. It shows or
 * hides the app window, and detects a document switch or an edit by comparing character and word
 * counts. It saves or restores per-document state in dictContext through StoreContext, imports
 * paragraphs with ImportParagraphs, works out the changed paragraph range and passes it to
 * ProcessParagraphs. The fields forceProcess, IsProcessingText, IsContextValid and
 * AppStatusChanged carry state between cycles. CreateCollectionListViewHtml renders the
 * collections as a page whose buttons call back through window.external, escaping values with the
 * two Encode helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Monobjc;
using Monobjc.AppKit;
using Monobjc.Foundation;
using Monobjc.WebKit;
using PrivoLix.StyleGuard.Core;
using System.Threading;
using System.Timers;
using System.Collections;
using System.Security;
namespace StyleGuard {
	public partial class AppDelegate : NSObject, IFileChooser, INSNibAwaking {
		//##############################################################Functions and Event Handlers########################################
		public void TimerFired () {
			try {
				Console.Write("[INFO] TimerFired: start ... ");

				// If GetLock(0) fails, the whole cycle is skipped. The finally that calls
				// ReleaseLock is only entered after the lock was obtained, so a failed attempt
				// never releases a lock held by another cycle.
				if (!this.GetLock(0)) {
					Console.WriteLine("Unable to get lock. Skip this timer cycle.");						
					return;
				}
            
				Console.WriteLine("Lock acquired.");
				try {
					// The window is shown without taking focus only when the editor is running and
					// frontmost, a document is active, checking is enabled and the app is
					// currently hidden. Once the editor is no longer running, the window is
					// hidden.
					bool IsSGHidden = NSApplication.SharedApplication.IsHidden;

					bool IsWordLaunched = Util.IsWordLaunched ();
					bool IsWordActive = Util.IsWordActive ();

					bool IsWordDocActive = ScriptHelper.IsWordDocActive(this);

					if (IsWordLaunched) {
						if (IsWordActive && IsSGHidden && IsSGEnabled && IsWordDocActive) {
							NSApplication.SharedApplication.UnhideWithoutActivation();
						}
					} else {
						NSApplication.SharedApplication.Hide(null);
					}

					// All document work needs checking enabled and at least one enabled
					// collection; otherwise only the visibility sync above runs.
					if (IsSGEnabled && 0 < UserSettings.EnabledCollections.Count ()) {
						bool isRefreshRequired = false;
						bool shouldProcess = false;
						// With no active document, three cases are handled. Documents are open but
						// the current state is not checkable. The editor is closed or has no
						// documents, and all per-document state is wiped. Or documents are open
						// but none is active, and the current document's context is saved or
						// dropped. The return below still runs the finally, so the lock and the
						// one-shot flags are reset.
						if (!IsWordDocActive) {
							docProperties = ScriptHelper.GetDocumentProperties(this);
							bool bWordEnabled = Util.IsWordLaunched();
							// docCount is -1 when the editor is not running, so the docCount == 0
							// test below only means an empty document list in a running editor.
							int docCount = bWordEnabled ? ScriptHelper.GetOpenDocumentList(this).Count : -1;
							if (bWordEnabled && 0 < docCount && !Util.IsDocumentCheckable(docProperties)) {
								if (this.isMatchListVisible) {
									this.SafeShowMatchHtml(true);
									this.UpdateTitle(string.Empty);
									this.SafeClearDetailHtml();
								}
							} else if (!bWordEnabled || docCount == 0) {
								UserSettings.ShowInformational = false;
								UserSettings.Save(false);
								curDocPath = null;
								curDocName = null;
								this.docCharCount = -1;
								this.docWordCount = -1;
								docParaCount = -1;
								listPara = null;
								arrMatches.Clear();
								dictMatches.Clear();
								dictContext.Clear();
									
								SafeShowMatchHtml(false);
								if (this.isMatchListVisible) {
									this.UpdateTitle (string.Empty);
									this.SafeClearDetailHtml();
								}
							} else {
								if (!string.IsNullOrEmpty(curDocPath)) {
									if (IsContextValid) {
										StoreContext();
									} else if (dictContext.ContainsKey(curDocPath)) {
										dictContext.Remove(curDocPath);
									}
									if (this.isMatchListVisible) {
										this.SafeClearMatchHtml();
										this.UpdateTitle(string.Empty);
										this.SafeClearDetailHtml();
									}
								}
							}
							return;
						}

						// A previous failed import requests processing on this cycle
						if (forceProcess != null) {
							// forceProcess holds the text of a bool; true.ToString() gives "True".
							// It is read once and cleared, so a failed import or ProcessParagraphs
							// call is retried on exactly the next cycle.
							shouldProcess = Boolean.Parse(this.forceProcess);
							this.forceProcess = null;
						}
						
						// Get Name and Counts may fail, so we check for returns
						String curDocFullPath = null;
						String curDocShortName = null;
						int docCharCount = 0;
						int docWordCount = 0;

						bool rc = ScriptHelper.GetNameAndCounts (this, out curDocFullPath, out curDocShortName, out docCharCount, out docWordCount);
						// When the combined query fails, the path and name are read separately,
						// and the counts are fetched again further down wherever rc is false.
						if (!rc) {
							curDocFullPath = ScriptHelper.GetWordDocPath (this);
							curDocShortName = ScriptHelper.GetWordDocName(this, false);
							Console.WriteLine ("[ERROR] ScriptHelper.GetNameAndCounts returned false");
						}

						//Check to see if document has changed.
						
						bool isDocChanged = ! (curDocFullPath.Equals (curDocPath) );

						// On the first cycle curDocPath is still null and string.Equals(null) is
						// false, so the first document seen counts as a change.
						if (isDocChanged) {
							Console.WriteLine ("[INFO] TimerFired: Document changed from: \"{0}\" to: \"{1}\"", curDocPath, curDocFullPath);

							UpdateTitle (curDocShortName);
							if (this.isMatchListVisible) {
								this.SafeClearMatchHtml ();
								this.SafeClearDetailHtml ();
							}

							// Store the context of the previous document, or drop it if it is not valid.
							if (! String.IsNullOrEmpty (curDocPath)) {
								// The outgoing document's state is only kept while IsContextValid
								// is true. Otherwise any older snapshot of that path is removed,
								// so a stale one is never restored later.
								if (IsContextValid) {
									StoreContext ();
								} else if (this.dictContext.ContainsKey (curDocPath)) {
									this.dictContext.Remove (curDocPath);
								}
								
							}

							//Try to find current doc in dictContext. If found read context.
							if (this.dictContext.ContainsKey (curDocFullPath)) {
								// A known document is restored from its snapshot. Its lists and
								// match dictionary are copied into new collections, so later edits
								// leave the stored snapshot as it was. If the snapshot's
								// informational setting differs from the current one, the setting,
								// the search dictionary and segment 2 of mainSegment are brought
								// in line.
								DocumentContext curContext = dictContext [curDocFullPath];
								if (curContext.Informational != UserSettings.ShowInformational) {
									UserSettings.ShowInformational = curContext.Informational;
									UserSettings.Save(false);
									ProcessDocument.ClearDictionary();
									mainSegment.SetSelectedForSegment(UserSettings.ShowInformational, 2);
									mainSegment.SetImageForSegment(Util.GetImage(IsSGEnabled ? (UserSettings.ShowInformational ? "main_info_on.png" : "main_info_off.png") : "main_info_disabled.png"), 2);
								}

								//Populate active document info here ...
								arrMatches = curContext.ArrMatches.ToList ();
								dictMatches = new Dictionary<Guid, int> (curContext.DictMatches);
								this.docCharCount = curContext.DocCharCount;
								this.docWordCount = curContext.DocWordCount;
								this.docParaCount = curContext.DocParaCount;
								this.docProperties = curContext.DocProperties;
								this.hyperlinks = curContext.Hyperlinks.ToList ();
								this.comments = curContext.Comments.ToList ();
								this.deletions = curContext.Deletions.ToList ();
								this.listPara = curContext.ListPara.ToList ();
								//NOTE: This is done here to skip shouldProcess evaluation.
								isDocChanged = false;
								curDocPath = curDocFullPath;
								curDocName = curDocShortName;
								this.visibleMatchIndex = -1;
								// Depends on curDocPath and curDocName to find the match.
								FindClosestMatchAndUpdateSGDisplay(false);
							}
							
							//Current doc not found in dictionary create new
							else {
								// An unknown document starts with informational results off and
								// all cached counts at -1. The negative counts make the
								// post-import check read counts and properties from the editor
								// again.
								UserSettings.ShowInformational = false;
								UserSettings.Save(false);
								ProcessDocument.ClearDictionary();
								mainSegment.SetSelectedForSegment(UserSettings.ShowInformational, 2);
								mainSegment.SetImageForSegment(Util.GetImage(IsSGEnabled ? (UserSettings.ShowInformational ? "main_info_on.png" : "main_info_off.png") : "main_info_disabled.png"), 2);
								//Reset document information
								this.docCharCount = -1;
								this.docWordCount = -1;
								this.docParaCount = -1;
								this.docProperties = -1;
								this.hyperlinks = null;
								this.comments = null;
								this.deletions = null;
								this.listPara = null;
							}
						}
						
						// Check to see if document has changed content
						if (!isDocChanged && !shouldProcess) {
							// A change in either positive count against the cached value triggers
							// a refresh; for example, 1200 cached characters against 1205 now. A
							// count of 0 or a failed read of -1 never triggers one.
							if ( ! rc) {
								docCharCount = ScriptHelper.GetDocumentCharCount (this);
								docWordCount = ScriptHelper.GetDocumentWordCount (this);
								rc = docCharCount >= 0 && docWordCount >= 0;
							}

							isRefreshRequired = false;
							if((docCharCount > 0 && docCharCount != this.docCharCount) || (docWordCount > 0 && docWordCount != this.docWordCount)) {
								isRefreshRequired = true;
							}
						}

						//Process as need
						if (isDocChanged || shouldProcess || isRefreshRequired) {
							int docProps = ScriptHelper.GetDocumentProperties(this);
							if (docProps != this.docProperties) {
								this.docProperties = docProps;
							}

							// Make sure bookmarks are visible
							if (!ScriptHelper.checkBookmarksVisible(this)) {
								ScriptHelper.SetBookmarksVisbility(this, true);
							}

							// We need to make sure we remove SG bookmarks when moving to new DOC.
							if (isDocChanged) {
								shouldProcess = true;
								//This fixes document switch bookmark issue:
								ScriptHelper.removeBookmarkFromWordDocument(this, curDocName, SG_BOOKMARK);
							}

							if (AppStatusChanged || isDocChanged || isRefreshRequired || shouldProcess) {
								// Processing is skipped while IsProcessingText is set, as it is
								// during HandleStyleCollectionChange.
								if (!IsProcessingText) {
									// Make sure we cache the counts
									if (! rc) {
										docCharCount = ScriptHelper.GetDocumentCharCount (this);
										docWordCount = ScriptHelper.GetDocumentWordCount (this);
										rc = docCharCount >= 0 && docWordCount >= 0;
									}

									// Caching the counts here sets the baseline for the next
									// cycle's refresh comparison.
									this.docCharCount = docCharCount;
									this.docWordCount = docWordCount;

									//This should be when a new document has been loaded
									//or when AppStatusChanged is true
									if (AppStatusChanged || isDocChanged) {
										if (this.isMatchListVisible) {
											UpdateTitle (curDocShortName);
										}
										
										// Reset document state so that no stale highlights remain
										curDocPath = curDocFullPath;
										curDocName = curDocShortName;
										arrMatches.Clear();
										dictMatches.Clear();
										hyperlinks = null;
										deletions = null;
										comments = null;
										listPara = null;
										this.docProperties = ScriptHelper.GetDocumentProperties(this);

										if (this.isMatchListVisible) {
											this.SafeUpdateSGDisplay(false, false);
										}
									}

									if (Util.IsDocumentCheckable(this.docProperties)) {
										// IsContextValid is set back to true in this method only
										// when the import finds nothing left to process. While it
										// is false, switching documents drops this document's
										// snapshot rather than saving it.
										IsProcessingText = true;
										IsContextValid = false;
										this.UpdateProgressView(false);
										UpdateStatusImage("read_doc.png");
										// Import started
										IList<ScriptHelper.WordParagraph> listNew = null;
										try {
											// The previous list is passed so the importer can try
											// a partial read. Any exception leaves listNew null,
											// which schedules a forced retry below.
											listNew = ImportParagraphs (listPara);
										} catch (Exception e) {
											Console.WriteLine ("[ERROR] Data import failed. " + e.Message + "\n\nInnerException:\n" + e.InnerException);
										}
										UpdateStatusImage (null);
										
										// Import ended
										if (listNew != null) {
											bool bChanged = true;
											int listChgStart = -1;
											int listChgEnd = -1;
											
											// Diffing only happens for an in-place edit of the
											// same document. For a switch or a forced run,
											// bChanged stays true and both range bounds stay -1,
											// which is what ProcessParagraphs then receives.
											if (!isDocChanged && !shouldProcess && isRefreshRequired) {
												if (listPara != null) {
													listChgStart = 0;
													listChgEnd = listNew.Count - 1;
													int listCount = listNew.Count;
													int paraCount = listPara.Count;
													// Paragraphs are compared by text from the top, and
													// the first difference becomes listChgStart.
													// bChanged is cleared after each equal pair. It is
													// therefore still true after the loop only if a
													// difference was found or either list is empty.
													for(int i = 0; i < listCount && i < paraCount; i++) { 
														string sNew = listNew[i].t;
														string sOld = listPara[i].t;
														if (sNew.CompareTo(sOld) != 0 ) {
															listChgStart = i;
															bChanged = true;
															break;
														}
														
														bChanged = false;
														
														// If paragraph text did not change, but the start location reported by Word was different
														// then we need to update the paraMatches startOfParagraph (which is Word char based.)
														if (listNew[i].s != listPara[i].s) {
															// Matches are selected by the old paragraph number n
															// and given the new start offset. This keeps
															// highlights aligned when text above an unchanged
															// paragraph grew or shrank.
															List<AdjustedMatchItem> paraMatches = arrMatches.Where( mm => mm.ParagraphIndex == listPara[i].n).ToList();

															if (paraMatches != null) {
																int newStart = listNew[i].s;
																int diffStart = newStart - listPara[i].s;
																if (diffStart != 0) {
																	foreach (AdjustedMatchItem m in paraMatches) {
																		m.StartOfParagraph = newStart;
																	}
																}
															}
														}
													}

													//Find last paragraph changed
													if (bChanged) {
														// Both lists are walked from their ends while above
														// listChgStart, lowering listChgEnd past each equal
														// pair. Example: old 10 paragraphs, new 11, first
														// difference at 4, old 5-9 equal to new 6-10. New
														// 10..6 are compared with old 9..5, listChgEnd ends
														// at 5, and new paragraphs 4 and 5 form the changed
														// range.
														for ( int k0 = listCount - 1,k1 = paraCount - 1; k0 > listChgStart && k1 > listChgStart; k0--,k1--) {
															string sNew = listNew[k0].t;
															string sOld = listPara[k1].t;
															if (sNew.CompareTo(sOld) != 0 ) {
																break;
															}
															
															listChgEnd = k0 - 1;
														}
													}
													else if (listCount != paraCount)
													{
														// The paragraphs both lists hold are all equal: new ones
														// were appended (processing starts at the first new
														// index) or the last ones removed (their matches go).
														listChgStart = Math.Min(listCount, paraCount);
														bChanged = true;
													}
												}
												
												// When every paragraph matches and both lists have
												// the same length, isRefreshRequired becomes false.
												// ProcessParagraphs is then skipped and
												// IsContextValid is set to true.
												isRefreshRequired = bChanged;
											}
											
											if (bChanged) {
												if (listPara != null) {
													// Existing matches are carried over for the changed
													// range while listPara still holds the old list;
													// only afterwards is it replaced by the new one.
													UpdateMatchesInPara(ref listPara, ref listNew, listChgStart, listChgEnd);
												}
												
												listPara = listNew;
											}
											
											// A negative cached count, from a reset for a new
											// document or a failed read, is read again from the
											// editor once paragraphs are in.
											if (this.docCharCount < 0) {
												this.docCharCount = ScriptHelper.GetDocumentCharCount (this);
												this.docWordCount = ScriptHelper.GetDocumentWordCount (this);
												this.docProperties = ScriptHelper.GetDocumentProperties (this);
											}
											//Just set to null here to give it a chance to recover
											listNew = null;
											
											//Paragraph data imported
											if (shouldProcess || isRefreshRequired) {
												try {
													// The range is -1/-1 for a switch or a forced run. A
													// failure sets forceProcess, so the next cycle runs
													// a forced pass that skips the diff.
													ProcessParagraphs(listChgStart, listChgEnd);
												} catch (Exception e) {
													Console.WriteLine ("[ERROR] ProcessParagraphs failed. " + e.Message);
													this.forceProcess = true.ToString();
												}
											}
											else {
												IsContextValid = true;
											}
										}
										//Data import came back null, so we want to force processing on the next try
										else {
											//Failed import should be attempted again
											this.forceProcess = true.ToString();
										}

										// These run whether the import returned a list or null, so
										// IsProcessingText is cleared and the display updated on
										// both paths.
										this.UpdateProgressView(true);
										IsProcessingText = false;
										FindClosestMatchAndUpdateSGDisplay(true);
									}
									else {
										// A document that is not checkable only has its display
										// refreshed, without any import.
										SafeUpdateSGDisplay(false, false);
									}
								}
							}
						}
					
						// Check whether a SG bookmark is selected, or its text is selected
						if (IsWordLaunched && IsWordDocActive && this.isMatchListVisible && Util.IsWordActive() && !NSApplication.SharedApplication.IsHidden && this.visibleMatchIndex >= 0) {
							// Show this match in Match Detail, and select its text
							SafeUpdateSGDisplay(true, shouldSelectNextBookmark);
						}
					}
				} catch (Exception e) {
					// Clearing IsProcessingText here keeps an exception thrown mid-import from
					// blocking every later cycle at the IsProcessingText check.
					Console.WriteLine("[ERROR] TimerFired main loop 1 failed. " + e.Message);
					IsProcessingText = false;
				} finally {
					// The finally resets the one-shot flags on every exit, including the early
					// return when no document is active. A bookmark-selection request or an app
					// status change therefore lasts one cycle only.
					this.shouldSelectNextBookmark = false;
					AppStatusChanged = false;

					Console.WriteLine("[INFO] Exit timer lock");
					this.ReleaseLock();
				}
				return;
			} catch (Exception e) {
				// This handler logs exceptions raised outside the locked section, such as from
				// GetLock or console output.
				Console.WriteLine("[ERROR] TimerFired main loop 2 failed. " + e.Message);
			}
		}

		/// <summary>
		/// Saves the current document's state under curDocPath, replacing any earlier entry.
		/// Nothing is stored while listPara is null, for example right after a reset. The match
		/// list, match dictionary and paragraph list go into new collections; hyperlinks, comments
		/// and deletions are stored as the same references.
		/// </summary>
		private void StoreContext() {
			if (listPara != null) {
				DocumentContext curContext = new DocumentContext ();
				curContext.Informational = UserSettings.ShowInformational;

				curContext.ArrMatches = arrMatches.ToList ();
				curContext.DictMatches = new Dictionary<Guid, int> (dictMatches);
				curContext.DocCharCount = this.docCharCount;
				curContext.DocWordCount = this.docWordCount;
				curContext.DocParaCount = this.docParaCount;
				curContext.DocProperties = this.docProperties;
				curContext.Hyperlinks = this.hyperlinks;
				curContext.Comments = this.comments;
				curContext.Deletions = this.deletions;
				curContext.ListPara = listPara.ToList ();

				dictContext [curDocPath] = curContext;
			}
		}

		[ObjectiveCMessage("ActivationCheckTimerFired")]
		public void ActivationCheckTimerFired() 
		{
			// The call is wrapped in an autorelease pool, and ValidateLicense: is queued on the
			// main thread without waiting for it to run.
			NSAutoreleasePool pool = new NSAutoreleasePool();

			this.PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ValidateLicense:"), null, false);
			pool.Release();
			
			return;
		}
		
		//Called when Timer fired to check that my license is still valid
		[ObjectiveCMessage("ValidateLicense:")]
		public void ValidateLicense(NSString dummy) 
		{
			NSAutoreleasePool pool = new NSAutoreleasePool();
			
			// Reads the bundle's CFBundleShortVersionString Info.plist value and passes it to
			// StyleGuardSystem.CheckVersion; the NSString argument is not used.
			String clientVersion = 
				NSBundle.MainBundle.ObjectForInfoDictionaryKey("CFBundleShortVersionString").CastTo<NSString>();
			StyleGuardSystem.CheckVersion(clientVersion);
			
			pool.Release();
			return;
		}

		[ObjectiveCMessage ("HandleStyleCollectionChange")]
		public void HandleStyleCollectionChange() 
		{
			try
			{
				// The system is re-initialized and the search dictionary rebuilt before
				// ProcessParagraphs runs again over the paragraphs. Marking the context invalid
				// first means the current snapshot is dropped, not saved, on the next switch
				// unless a later cycle validates it again.
				IsContextValid = false;
				StyleGuardSystem.Init(API_KEY,dataStore,this,true);
				ProcessDocument.BuildSearchDictionary(); 
			
				refCollection.StringValue = String.Empty;
				this.reloadStyles();
				// IsProcessingText stays set for the whole run and is cleared in the finally even
				// if processing throws. TimerFired cycles skip processing meanwhile and resume
				// afterwards.
				IsProcessingText = true;
				try
				{
					ProcessParagraphs();
				}
				finally
				{
					IsProcessingText = false;
				}

				refTable.ReloadData();
				indexTable.ReloadData();
				SafeShowMatchHtml(true);
			
				NSString html = this.CreateCollectionListViewHtml();
				// The collection page is built here and handed to ShowCollectionListHtml: on the
				// main thread without waiting.
				this.PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowCollectionListHtml:"), html, false);
			}
			catch(Exception e)
			{
				Console.WriteLine ("[ERROR] HandleStyleCollectionChange failed. " + e.Message);
			}
		}
		
		/// <summary>
		/// Returns every paragraph only when a document is active and it is the tracked document,
		/// or no document is tracked yet; otherwise it returns null.
		/// </summary>
		private IList<ScriptHelper.WordParagraph> ImportParagraphs() {
			IList<ScriptHelper.WordParagraph> listPara = null;

			if (ScriptHelper.IsWordDocActive(this)) { 
				if (string.IsNullOrEmpty(curDocPath) || ScriptHelper.GetWordDocPath(this).Equals(curDocPath)) {
					listPara = ScriptHelper.GetParaTextFromWord(this);
				}
			}

			return listPara;
		}

		/// <summary>
		/// Imports with a partial-read shortcut. For a document above 300 paragraphs whose count
		/// equals docParaCount, it binary-searches for the last paragraph still matching listOld,
		/// re-reads only the one after it, and shifts later offsets if needed. Any other case, or a
		/// search that finds no matching paragraph, falls back to a full read. docParaCount becomes
		/// the new count, or -1 when nothing was read, which turns the shortcut off next time.
		/// </summary>
		private IList<ScriptHelper.WordParagraph> ImportParagraphs(IList<ScriptHelper.WordParagraph> listOld) {
			IList<ScriptHelper.WordParagraph> listPara = null;
			
			if (ScriptHelper.IsWordDocActive(this)) { 
				if (string.IsNullOrEmpty (curDocPath) || ScriptHelper.GetWordDocPath (this).Equals (curDocPath)) {
					int paraCount = -1;

					//Retrieve current paragraph count
					paraCount = ScriptHelper.GetDocumentParaCount (this);
					//If paragraph count is unchanged and paragraph count is large try partial translation
					if (listOld != null && paraCount > 0 && paraCount == this.docParaCount && paraCount > 300) {
						// Working on a copied list lets single entries be replaced without
						// replacing them in listOld.
						listPara = listOld.ToList ();
						ScriptHelper.WordParagraph curPara = null;
						ScriptHelper.WordParagraph pFound = null;
						int pFoundIdx = -1;
						int pStart = 0;
						int pEnd = listOld.Count - 1;
						int pMid = (pEnd + pStart) / 2;

						//Perform binary search to find first difference in content
						while (pMid != pFoundIdx) {
							curPara = ScriptHelper.GetParaTextFromWord (this, listOld [pMid].n);

							if (listOld [pMid].s == curPara.s && listOld [pMid].e == curPara.e && listOld [pMid].t == curPara.t) {
								//paragraph in current range, so go higher with pMid
								pFound = curPara;
								pFoundIdx = pMid;
								pStart = pMid + 1;
							} else if (pStart < pEnd) {
								//paragraph not found in current range
								if (pMid <= pStart) {
									pStart++;
								} else {
									pEnd = pMid - 1;
								}
							} else {
								//Starting search past end of range ... giving up
								break;
							}

							pMid = (pEnd + pStart) / 2;
						}

						//Change point has been found, apply change and update successful matches
						if (pFound != null) {
							Console.WriteLine ("[INFO] ImportParagraphs(listOld): Found change beyond pFound {0} (pStart = {1}; pEnd = {2}); n = {3}, s = {4}, e = {5}; listOld.Count = {6}", pFoundIdx, pStart, pEnd, pFound.n, pFound.s, pFound.e, listOld.Count);

							//Check for edge case of the change being in the last paragraph of the document
							if((pFoundIdx + 1) >= listOld.Count) {
								//Should only get here, if the change was in the last paragraph
							} else {
								// Only the paragraph right after the last matching one is re-read
								// and swapped into the copy.
								curPara = ScriptHelper.GetParaTextFromWord (this, listOld [pFoundIdx+1].n);
								listPara [pFoundIdx+1] = curPara;
				
								//If change is only marked by paragraph length, we need to adjust all paragraphs to keep highlights lined up
								if ((pFoundIdx + 2) < listOld.Count) {
									curPara = ScriptHelper.GetParaTextFromWord (this, listOld [pFoundIdx+2].n);
									if (curPara.t == listPara [pFoundIdx+2].t) {
										Console.WriteLine ("[INFO] ImportParagraphs(listOld): ONLY one paragraph changed");
										// If the paragraph two past the match still has its old
										// text, the edit is taken to be confined to the paragraph
										// before it, and its start shift pLen moves every later
										// paragraph. Example: an edited paragraph grew by 7
										// characters and the next one now starts 7 later, so s and
										// e of every following paragraph grow by 7.
										int pLen = curPara.s - listOld [pFoundIdx+2].s;
										if (pLen != 0) {
											//Update start for all paragraphs after change
											Console.WriteLine ("[INFO] ImportParagraphs(listOld): paragraph with index {0} or after moved by {1} characters", pMid + 1, pLen);
											for (int pi = listPara.Count - 1;pi > pFoundIdx+1; pi--) {
												listPara [pi].s += pLen;
												listPara [pi].e += pLen;
											}
										}
									}
								}
							}
						} else {
							// With no matching paragraph found, the partial result is discarded
							// and the full read below takes over.
							Console.WriteLine ("[ERROR] ImportParagraphs(listOld): NOT Found change at pMid {2}; (pStart = {0}; pEnd = {1}); n = {3}, s = {4}, e = {5}", pStart, pEnd, pMid, curPara.n, curPara.s, curPara.e);
							listPara = null;
						}
					}

					//Fall back to reading the complete list
					if (listPara == null) {
						listPara = ScriptHelper.GetParaTextFromWord (this);
					}
					
					if (listPara != null) {
						this.docParaCount = paraCount;
						Console.WriteLine ("[INFO] ImportParagraphs end: list.count = {0}; docParaCount = {1}", listPara.Count, this.docParaCount);
					} else {
						Console.WriteLine ("[INFO] ImportParagraphs end: listNew is null; paraCount = {0}", paraCount);
						this.docParaCount = -1;
					}
				}
			}

			return listPara;
		}

		[ObjectiveCMessage("ShowProgressIndicator:")]
		public void ShowProgressIndicator(NSProgressIndicator indicator) {
			// Both indicator handlers are exposed under selector names so they can be dispatched
			// by selector. Showing unhides the indicator and starts its animation; hiding reverses
			// both.
			indicator.IsHidden = false;
			indicator.StartAnimation(this);
		}
		
		[ObjectiveCMessage("HideProgressIndicator:")]
		public void HideProgressIndicator(NSProgressIndicator indicator) {
			indicator.IsHidden = true;
			indicator.StopAnimation(this);
		}

		[ObjectiveCMessage("PerformJavaScript:")]
		public void PerformJavaScript(NSArray args) {
			// args holds the script at index 0 and a target code at index 1 as an NSString.
			// IntValue selects matchView for 0 and collectionListView for 2; any other code does
			// nothing.
			NSString script = args[0].CastTo<NSString>();
			NSString type = args[1].CastTo<NSString>();
			switch(type.IntValue) {
				case 0:
					matchView.StringByEvaluatingJavaScriptFromString(script);
					break;
				case 2:
					collectionListView.StringByEvaluatingJavaScriptFromString(script);
					break;
			}
		}
		
		private string CreateCollectionListViewHtml()
		{
			// The page head links styles.css from the data path stored in dataStore.
			StringBuilder sb = new StringBuilder();
			sb.Append(String.Format(
				"<html xmlns='http://www.w3.org/1999/xhtml'><head><link href='{0}/styles.css' rel='stylesheet' type='text/css' /></head><body>",
				dataStore.GetStoredValue(STR_DATA_PATH_KEY)
				));

			Console.WriteLine("[INFO] list of collections = {0}", listCollections != null ? listCollections.Count.ToString() : "null");
			if (listCollections != null && listCollections.Count > 0) {
				// One card is built per collection. Its div id carries the index n, and the card
				// at visibleCollectionIndex gets a grey background. The status decides what shows:
				// Delete and the Status row only for ENABLED or DISABLED. The Enable/Disable
				// button and the Expires row show for every status except DOWNLOAD,
				// Download/Update for DOWNLOAD, UPDATE and INACTIVE_UPDATE, and Activate for
				// INACTIVE and INACTIVE_UPDATE.
				for (int n = 0; n < listCollections.Count; n++) {
					Collection collection = listCollections[n];
					// An expiry equal to DateTime.MinValue reads Never. The status label falls
					// back to Inactive for any status not listed, including INACTIVE and
					// INACTIVE_UPDATE, and EXPIRED adds the local expiry date. The download
					// argument is updateurl for the two update statuses and filename otherwise.
					// Display text goes through EncodeHtmlText and onclick arguments through
					// EncodeJsArgument.
					String strData = String.Format(
						"<div id='div{14}' onclick=\"window.external.SelectCollectionRow('{13}')\" style='border:1px solid #ddd;padding: 10px;cursor:pointer;background-color:{15};' >" +
						"<div style='display:table-cell;vertical-align:middle;width:25px;padding:0 5px 0 0;'> <img src='{17}' alt='' /></div>" +
						"<div style='display:table-cell;' >" +
						" <div style='padding:0 0 5px 0px;font-weight:bold;font-family:Verdana;font-size:13px'>{0}</div>" +
						" <div style='display:table-row'><div style='float:left;width:50px;min-width:50px;'>Version</div><div style='float:left;width:10px;min-width:10px;'>:</div><div style='float:left;width:50px;min-width:50px;'>{1}</div></div>" +
						" <div style='display:{11}'><div style='display:table-row'><div style='float:left;width:50px;min-width:50px;'>Expires</div><div style='float:left;width:10px;min-width:10px;'>:</div><div style='float:left;width:50px;min-width:50px;'>{2}</div></div></div>" +
						" <div style='display:table-row'><div style='float:left;width:50px;min-width:50px;'>License</div><div style='float:left;width:10px;min-width:10px;'>:</div><div style='float:left;width:50px;min-width:50px;'>{3}</div></div>" +
						" <div style='display:table-row'><div style='float:left;width:50px;min-width:50px;'>Price</div><div style='float:left;width:10px;min-width:10px;'>:</div><div style='float:left;width:50px;min-width:50px;'>{4}</div></div>" +
						" <div style='display:{10}'><div style='display:table-row'><div style='float:left;width:50px;min-width:50px;'>Status</div><div style='float:left;width:10px;min-width:10px;'>:</div><div style='float:left;width:100px;min-width:100px;'>{5}</div></div></div>" +
						" <div style='padding: 5px 0 0 0' onclick='window.event.stopPropagation();'>" +
						"  <input type='button' value='Delete' onclick=\"window.external.DeleteCollection('{6}');\" style='width:80px;min-width:80px;padding:5px 0 0 0;display:{10}' />" +
						"  <input type='button' value='{8}' onclick=\"window.external.ToggleCollection('{6}');\" style='width:80px;min-width:80px;padding:5px 0 0 0;display:{11}' />" +
						"  <input type='button' value='{9}' onclick=\"window.external.DownloadCollection('{7}');\" style='width:80px;min-width:80px;padding:5px 0 0 0;display:{12}' />" +
						"  <input type='button' value='Activate' onclick=\"window.external.GetActivationForm('{6}');\" style='width:80px;min-width:80px;padding:5px 0 0 0;display:{16}' />" +
						" </div>" +
						" </div></div>",
						EncodeHtmlText(collection.name),
						EncodeHtmlText(collection.version),
						DateTime.MinValue.Equals(collection.expires) ? "Never" : collection.expires.ToShortDateString(),
						EncodeHtmlText(collection.license),
						EncodeHtmlText(collection.price),
						collection.status == CollectionStatus.EXPIRED ? "Expired " + collection.expires.ToLocalTime().ToShortDateString() :
						collection.status == CollectionStatus.DISABLED ? "Disabled" :
						collection.status == CollectionStatus.ENABLED ? "Enabled" :
						collection.status == CollectionStatus.UPDATE ? "Update" :
						collection.status == CollectionStatus.DOWNLOAD ? "Download" : "Inactive",
						EncodeJsArgument(collection.collectionId),
						EncodeJsArgument(collection.status == CollectionStatus.UPDATE || collection.status == CollectionStatus.INACTIVE_UPDATE ? collection.updateurl : collection.filename),
						collection.status == CollectionStatus.ENABLED ? "Disable" : "Enable",
						collection.status == CollectionStatus.DOWNLOAD ? "Download" : "Update",
						collection.status != CollectionStatus.DOWNLOAD ? "" : "none",
						collection.status == CollectionStatus.ENABLED || collection.status == CollectionStatus.DISABLED ? "" : "none",
						collection.status == CollectionStatus.DOWNLOAD || collection.status == CollectionStatus.UPDATE || collection.status == CollectionStatus.INACTIVE_UPDATE ? "" : "none",
						EncodeJsArgument(collection.name),
						n,
						(visibleCollectionIndex == n ? "#ddd" : "none"),
						collection.status == CollectionStatus.INACTIVE_UPDATE || collection.status == CollectionStatus.INACTIVE ? "" : "none",
						(dataStore.GetStoredValue(STR_DATA_PATH_KEY) + "/Images/" + DEFAULT_STYLE_COLLECTION_LOGO)    
						);
					sb.Append(strData);
				}
			}
			else
			{
				// An empty or null collection list produces a single notice instead of cards.
				sb.Append("<div style='border:1px solid #ddd;margin: 10px'>No collections available. </div>");
			}

			sb.Append("</body></html>");
			return sb.ToString();
		}

		private static string EncodeHtmlText(object value)
		{
			// Escapes XML-special characters with SecurityElement.Escape, so collection fields
			// appear as text, not markup.
			string s = Convert.ToString(value);
			return s == null ? null : SecurityElement.Escape(s);
		}

		private static string EncodeJsArgument(object value)
		{
			// Produces text for a single-quoted JavaScript string inside a double-quoted HTML
			// attribute, so two layers of escaping apply: JavaScript first, then XML. Example:
			// O'Brien becomes O\'Brien, then the quote becomes &apos;, which the HTML parser turns
			// back into a quote before the script runs.
			string s = Convert.ToString(value);
			if (s == null) {
				return null;
			}
			StringBuilder js = new StringBuilder(s.Length);
			foreach (char c in s) {
				switch (c) {
					case '\\': js.Append("\\\\"); break;
					case '\'': js.Append("\\'"); break;
					case '"': js.Append("\\\""); break;
					case '\n': js.Append("\\n"); break;
					case '\r': js.Append("\\r"); break;
					case '<': js.Append("\\u003c"); break;
					case '>': js.Append("\\u003e"); break;
					case '&': js.Append("\\u0026"); break;
					default:
						if (c < 0x20 || c == '\u2028' || c == '\u2029') {
							js.AppendFormat("\\u{0:x4}", (int)c);
						} else {
							js.Append(c);
						}
						break;
				}
			}
			return SecurityElement.Escape(js.ToString());
		}
    }
}
