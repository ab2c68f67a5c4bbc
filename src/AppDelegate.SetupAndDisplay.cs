using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Xml;

using Ionic.Zip;
using Newtonsoft.Json;
using Monobjc;
using Monobjc.Foundation;
using Monobjc.AppKit;
using Monobjc.WebKit;

namespace StyleGuard
{
	/// <summary>
	/// The application delegate.
	/// </summary>
	public partial class AppDelegate : NSObject, PrivoLix.StyleGuard.Core.IFileChooser, INSNibAwaking, IManagedWrapper
	{
		#region Initialization

		/// <summary>
		/// Create an alert box if there is any error or warning during the installation.
		/// </summary>
		/// <returns><c>true</c>, if the initial setup finished successfully, <c>false</c> otherwise</returns>
		private bool initialSetup ()
		{
			// copyDataFiles means the storage is rebuilt with defaults and the whole archive is
			// extracted. It starts true and is cleared only when the data folder already exists
			// and a readable, non-empty storage file is found.
			bool cleanInstall;
			bool copyDataFiles = true;
			bool updateVersion = false; // flag to update Data folder.

			// Check if the user data directory exists. If the user deleted the app and
			// started it again, the old storage file might remain on the system.
			cleanInstall = !Directory.Exists(STR_USER_APP_DATA_PATH);
			if (cleanInstall) {
				bool creatingAppDataFolder = false;
				string path = Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
				
				Console.WriteLine ("[INFO] Clean install: Create directory {0}", STR_USER_APP_DATA_PATH);
				try {
					if (!Directory.Exists (path)) {
						creatingAppDataFolder = true;
						Directory.CreateDirectory (path);
					}
					if (Directory.Exists (path)) {
						creatingAppDataFolder = false;
						if (!Directory.Exists (STR_USER_APP_DATA_PATH)) {
							Directory.CreateDirectory (STR_USER_APP_DATA_PATH);
						}
					}
				} catch (Exception ex) {
					string msg;
					
					// creatingAppDataFolder is true only while the ApplicationData folder itself is being
					// created. That lets the message name which of the two directories failed.
					if (creatingAppDataFolder) {
						msg = String.Format("Failed to create the directory:\n   {0}\n\nPlease contact customer support at support@vendor.example with the version of your Mac operating system and the detail error message for further assistance.\n\nDetail Error Message: {1}",
						                    path, ex.Message);
					} else {
						msg = String.Format("Failed to create the directory:\n   {0}\n\nPlease ensure that you have read/write access to the directory\n   {1}\nbefore starting StyleGuard again.\n\nDetail Error Message: {2}",
						                    STR_USER_APP_DATA_PATH, path, ex.Message);
					}
					Util.ShowMessageBox (msg, NSAlertStyle.NSCriticalAlertStyle);
					return false;
				}
			} else {
				// An existing data folder means a repair or update run. The storage file decides
				// below whether to reset it.
				copyDataFiles = false;
			}
			
			// compare the app version number.
			string current = NSBundle.MainBundle.ObjectForInfoDictionaryKey ("CFBundleVersion").CastTo<NSString> ();
			if (!copyDataFiles) {
				string path = GetStorageFilePath ();
				if (File.Exists (path)) {
					XmlDocument xml = new XmlDocument ();
					bool isLoaded = false;
					
					// With no resolver, loading the storage file never fetches external DTDs or
					// entities.
					xml.XmlResolver = null;
					try {
						xml.Load (path);
						isLoaded = true;
					} catch (Exception ex) {
						Console.WriteLine ("[ERROR] InitialSetup: Failed to load storage file \"{0}\"\n{1}", path, ex.Message);
						copyDataFiles = true;
					}
					
					if (isLoaded) {
						XmlNodeList nodes = xml.SelectNodes ("root/node");
						
						Console.WriteLine ("[INFO] {0} nodes in storage.xml", nodes.Count);
						// A file that parses but has no root/node entries is treated like a
						// missing one, and the defaults are rebuilt.
						if (nodes.Count <= 0) {
							// file corruption.
							string err = String.Format("Found corrupted StyleGuard storage file {0}.\n\nStyleGuard will attempt a repair.", path);
							
							Util.ShowMessageBox (err, NSAlertStyle.NSWarningAlertStyle);
							Console.WriteLine ("[ERROR] " + err);
							copyDataFiles = true;
						} else {
							// restore variables
							foreach (XmlNode node in nodes) {
								// Stored values are loaded into dataStore before anything else
								// reads "appver" from it.
								dataStore.StoreValue (
									node.Attributes ["key"].Value,
									node.Attributes ["value"].Value);
							}
							
							Version previous = null;
							Version currentver = null;
							Console.WriteLine ("[INFO] old app version = {0}; new app version = {1}",
							                   dataStore.GetStoredValue ("appver"), current);
							// An update is detected only when both version strings parse as
							// versions and the bundle's value is larger. For example, "2.1" against
							// a stored "2.0" is an update. If either value fails to parse,
							// updateVersion stays false.
							if (Version.TryParse (dataStore.GetStoredValue ("appver"), out previous) &&
								Version.TryParse (current, out currentver)) {
								updateVersion = currentver > previous;
							}
						}
					}
				} else {
					copyDataFiles = true;
				}
			}

			// Create a new storage with the default values.
			if (copyDataFiles) {
				// Defaults for a fresh or repaired storage. These are written to disk immediately,
				// so a later failure still leaves a valid storage file.
				dataStore.StoreValue (STR_DATA_PATH_KEY, Path.Combine (STR_USER_APP_DATA_PATH, "Data"));
				dataStore.StoreValue ("appver", current);
				dataStore.StoreValue ("IsAdmin", "true");
				Console.WriteLine ("[INFO] Storage file does not exist: Create storage.xml file: {0}", GetStorageFilePath ());

				// Create the new file.
				serializeAppData ();
			}

			// copy the Data folder
			NSBundle bundle = NSBundle.MainBundle;
			NSString zipPath = bundle.PathForResourceOfType ("StyleGuard", "zip");
			string errorMsg = String.Empty;
			
			try {
				// A clean install or a rebuilt storage takes the full-extract path. Otherwise,
				// only the Data folder and AP file are refreshed below.
				if (cleanInstall || copyDataFiles) {
					if (cleanInstall) {
						Console.WriteLine ("[INFO] Clean install: copy all resources from the app bundle.");
					} else {
						Console.WriteLine ("[INFO] storage.xml might have corrupted.");
					}

					// Preferences.xml is deleted before extracting, so no old preferences survive
					// when the archive does not contain one.
					File.Delete (Path.Combine (STR_USER_APP_DATA_PATH, "Preferences.xml"));
					// The archive's entries sit under a top-level "StyleGuard" folder, as
					// zipApFile below shows. Extracting into the parent of the user data path
					// therefore places them inside the user data path.
					using (ZipFile z = ZipFile.Read (zipPath))
						z.ExtractAll (Path.Combine (STR_USER_APP_DATA_PATH, ".."), ExtractExistingFileAction.OverwriteSilently);
				} else if (updateVersion ||
				           !Directory.Exists (Path.Combine (STR_USER_APP_DATA_PATH, "Data")) ||
				           !File.Exists (Path.Combine (STR_USER_APP_DATA_PATH, "AP.styleguard"))) {
					// It's possible that the app is being relaunched after the user has deleted all user data
					if (updateVersion) {
						Console.WriteLine ("[INFO] Software version update: Copy Data folder and also update the AP.styleguard file.");
					} else {
						#region Validate_Errors
						Console.Write ("ERROR] Not an update but ");
						if (!Directory.Exists (STR_USER_APP_DATA_PATH)) {
							Console.Write ("directory -->{0}<--", STR_USER_APP_DATA_PATH);
							// This only logs diagnostics. It walks up the parent chain and reports
							// each missing ancestor, stopping at ".config" or when no parent is
							// left.
							for (string queryParent = Path.GetDirectoryName (STR_USER_APP_DATA_PATH);
							     !string.IsNullOrEmpty (queryParent);
							     queryParent = Path.GetDirectoryName (queryParent)) {
								if (!Directory.Exists (queryParent)) {
									Console.Write (" and -->{0}<--", queryParent);
								}
								if (queryParent == ".config") {
									break;
								}
							}
						} else if (!Directory.Exists (Path.Combine (STR_USER_APP_DATA_PATH, "Data"))) {
							Console.Write ("Data directory -->{0}<--", Path.Combine (STR_USER_APP_DATA_PATH, "Data"));
						} else {
							Console.Write ("ap.styleguard -->{0}<--", Path.Combine(STR_USER_APP_DATA_PATH, "AP.styleguard"));
						}
						Console.WriteLine (" not found. Try recopying.");
						#endregion
					}

					ZipFile zip = ZipFile.Read (zipPath);
					Console.WriteLine ("[INFO] Data read from zip resource.");

					bool overwrite = true;
					string tempApFile = null;
					string apFileName = "AP.styleguard";
					string zipApFile = Path.Combine ("StyleGuard", apFileName);
					string zipDataDir = Path.Combine ("StyleGuard", "Data");
					// The staging folder is the system temp path plus "StyleGuard". The archive is
					// unpacked here first, so the AP file can be patched before it replaces the
					// user's copy.
					string tempDir = Path.GetTempPath () + "StyleGuard";
					string dataDir = Path.Combine (STR_USER_APP_DATA_PATH, "Data");

					if (!Directory.Exists (tempDir)) {
						Directory.CreateDirectory (tempDir);
					} else {
						Console.WriteLine ("[INFO] Use temp dir -->{0}<--", tempDir);
					}
					if (!Directory.Exists (tempDir)) {
						Console.WriteLine ("[ERROR] Failed to create temp dir -->{0}<--", tempDir);
					}

					// errorMsg is reassigned before each risky step, so the catch below reports
					// the stage that failed.
					errorMsg = "Failed to extract files from zip to temp dir.";
					using (zip)
						zip.ExtractAll (tempDir, ExtractExistingFileAction.OverwriteSilently);
					tempApFile = Path.Combine (tempDir, zipApFile);

					errorMsg = "Initialization failed to overwrite existing data folder.";
					if (Directory.Exists (dataDir)) {
						// The old Data folder is removed first, so files dropped from the new
						// archive do not linger after the copy.
						Directory.Delete (dataDir, true);
						if (Directory.Exists (dataDir)) {
							Console.WriteLine ("[ERROR] Failed to remove Data directory -->{0}<--", dataDir);
						} else {
							Console.WriteLine ("[INFO] Removed Data directory -->{0}<--", dataDir);
						}
					}

					Console.WriteLine ("[INFO] Copy recursive: from: {0}, to: {1}", Path.Combine (tempDir, zipDataDir), dataDir);
					Util.CopyFolder (Path.Combine (tempDir, zipDataDir), dataDir);

					// keep the license of the existing AP style collection
					string apFile = Path.Combine (STR_USER_APP_DATA_PATH, apFileName);
					bool apExists = File.Exists (apFile);
					Console.WriteLine ("[INFO] AP.styleguard {0} already exists", apExists ? "" : "DO NOT ");
					if (apExists) {
						using (ZipFile apZip = new ZipFile (apFile)) {
							errorMsg = "Initialization failed to activate existing AP style collection.";
							// The AP files are password-protected zips. Both the old and the new
							// archive are opened with the same password.
							apZip.Password = PrivoLix.StyleGuard.Core.StyleGuardSystem.ZipPassword;
							foreach (ZipEntry entry in apZip) {
								if (entry.FileName == "license.xml") {
									if (!Directory.Exists (tempDir)) {
										Directory.CreateDirectory (tempDir);
									}
									entry.Extract (tempDir, ExtractExistingFileAction.OverwriteSilently);

									string licenseFile = Path.Combine (tempDir, "license.xml");
									string licenseText = File.ReadAllText (licenseFile);
									// UpdateEntry replaces or adds license.xml at the archive
									// root, and Save rewrites the temp AP file in place.
									using (ZipFile newApZip = new ZipFile (tempApFile)) {
										newApZip.Password = PrivoLix.StyleGuard.Core.StyleGuardSystem.ZipPassword;
										newApZip.UpdateEntry ("license.xml", licenseText);
										newApZip.Save ();
										Console.WriteLine ("[INFO] Updated license file: {0}", tempApFile);
									}
									File.Delete (licenseFile);
									break;
								}
							}
						}
					}

					errorMsg = "Initilization failed to copy new AP style collection.";
					// The file is copied even when no old AP file existed, so a missing AP file is
					// restored from the archive.
					File.Copy (tempApFile, apFile, overwrite);
					// A failure to clean up temp files is only logged. Setup still counts as
					// successful.
					try {
						Directory.Delete (tempDir, true);
					} catch (Exception ex) {
						Console.WriteLine ("[ERROR] Initializaiton failed to remove all temporary files. " + ex.Message);
					}
					// The new version is recorded only after every refresh step has succeeded, so
					// a failed update is retried on the next launch. It reaches disk when the app
					// data is serialized at exit.
					dataStore.StoreValue ("appver", current);
				}
			} catch (Exception ex) {
				string errMsg = String.Format("Initialzation failed.\n\nPlease contact customer support at support@vendor.example with the version of your Mac operating system and the detail error message for further assistance.\n\nDetail Error Message: {0}\n{1}", errorMsg, ex.Message);
				
				Util.ShowMessageBox (errMsg, NSAlertStyle.NSCriticalAlertStyle);
				return false;
			}
			
			Console.WriteLine ("[INFO] finished initial setup");
			return true;
		}

		/// <summary>
		/// Things to do after the app startup completed.
		/// </summary>
		/// <param name="aNotification">Notification.</param>
		[ObjectiveCMessage ("applicationDidFinishLaunching:")]
		public virtual void ApplicationDidFinishLaunching (NSNotification aNotification)
		{
		}
		#endregion

		#region Event_Handling

		/// <summary>
		/// Callback function for tasks when the UI is about to close.
		/// </summary>
		/// <param name="sender"></param>
		[ObjectiveCMessage ("applicationShouldTerminate:")]
		public virtual NSApplicationTerminateReply ApplicationShouldTerminate (NSApplication sender)
		{
			// The timers are stopped first, so no refresh runs while state is saved and bookmarks
			// are removed. Any failure here is ignored, and termination is never blocked.
			try {
				timer.Stop ();
				timerUI.Stop ();

				// While uninstalling, nothing is saved, so the storage file is not recreated.
				if (!IsUninstalling) {
					serializeAppData ();
				}
				if (Util.IsWordLaunched () && ScriptHelper.IsWordDocActive (this)) {
					RemoveBookmarkForMatch ();
				}
			} catch (Exception) {
			}
			
			if (consoleOut != null) {
				consoleOut.Close ();
			}
			return NSApplicationTerminateReply.NSTerminateNow;
		}
		
		[ObjectiveCMessage ("applicationShouldTerminateAfterLastWindowClosed:")]
		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication theApplication)
		{
			return true;
		}
		
		/// <summary>
		/// Event handler for file open.
		/// </summary>
		/// <returns></returns>
		[ObjectiveCMessage ("application:openFile:")]
		public virtual bool ApplicationOpenFile (NSApplication theApplication, NSString filename)
		{
			return false;
		}

		/// <summary>
		/// Event handler for files open.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="filenames">paths of the files to open</param>
		[ObjectiveCMessage ("application:openFiles:")]
		public virtual void ApplicationOpenFiles (NSApplication sender, NSArray filenames)
		{
			HandleOpenFiles (filenames);
		}
		
		/// <summary>
		/// Check if the active state of this app changed. If so, display the window.
		/// </summary>
		/// <returns><c>true</c>, if the window was redisplayed, false otherwise.</returns>
		bool SafeUpdateSGFrame (bool forceRedisplay)
		{
			bool isActive = NSApplication.SharedApplication.IsActive;
			// The view is redrawn only when the app's active state changed, or when forced. The
			// last seen state is kept in appActive.
			if (forceRedisplay || isActive != appActive) {
				appActive = isActive;
				if (NSThread.CurrentThread.IsMainThread) {
					windowView.Display ();
				} else {
					// Drawing must happen on the main thread. Off that thread, the call is
					// marshalled there and waits for it to finish.
					PerformSelectorOnMainThreadWithObjectWaitUntilDone (ObjectiveCRuntime.Selector("ThisWindowViewDisplay:"), null, true);
				}
				return true;
			}
			
			return false;
		}
		
		[ObjectiveCMessage ("ThisWindowViewDisplay:")]
		public void ThisWindowViewDisplay ()
		{
			windowView.Display ();
		}

		/// <summary>
		/// Updates the display after checking for lock
		/// </summary>
		/// <param name="forceRedisplay">If set to <c>true</c> force redisplay.</param>
		private void SafeUpdateSGFrameAndDisplay (bool forceRedisplay)
		{
			try {
				// Verify current active app in the UI thread.
				if (SafeUpdateSGFrame (forceRedisplay)) {
					// Get UI updated only when get the lock.
					if (!GetLock (1500)) {
						Console.WriteLine ("[WARNING] SafeUpdateSGFrameAndDisplay: Couldn't get the lock.");
						return;
					}
					
					// To avoid deadlock, don't call any other methods until you complete this function.
					SafeUpdateSGDisplay (false, false);
				}
			} catch (Exception ex) {
				Console.WriteLine ("[ERROR] SafeUpdateSGFrameAndDisplay Failed: " + ex.Message);
			}

			if (System.Threading.Monitor.IsEntered (timerLock)) ReleaseLock ();
		}
		
		/// <summary>
		/// Update the display after Processing text
		/// </summary>
		public void SafeUpdateSGDisplay (bool setBookmark, bool selectNextBookmark)
		{
			// refreshes the display (force redisplay)
			if (NSThread.CurrentThread.IsMainThread) {
				UpdateSGDisplay ();
			} else {
				// The call waits until the main-thread refresh finishes, so the bookmark update
				// below sees the refreshed state.
				PerformSelectorOnMainThreadWithObjectWaitUntilDone (ObjectiveCRuntime.Selector ("UpdateSGDisplay"), null, true);
			}
			
			if (setBookmark) {
				UpdateBookmark (selectNextBookmark);
			}
		}
		
		/// <summary>
		/// Adds bookmark or removes the placement.
		/// </summary>
		/// <param name="selectNextBookmark">If set to <c>true</c> select next bookmark.</param>
		public void UpdateBookmark (bool selectNextBookmark)
		{
			// A bookmark is placed only for a valid selected match. Otherwise, any existing
			// bookmark is removed.
			if (0 <= visibleMatchIndex && arrMatches != null && visibleMatchIndex < arrMatches.Count) {
				AddBookmarkForMatch (visibleMatchIndex, selectNextBookmark);
			} else {
				RemoveBookmarkForMatch ();
			}
		}
		
		/// <summary>
		/// Updates the matches in para.
		/// </summary>
		/// <param name="oldPara">Old para.</param>
		/// <param name="newPara">New para.</param>
		/// <param name="startDeltaPara">Start delta para.</param>
		/// <param name="endDeltaPara">End delta para.</param>
		void UpdateMatchesInPara (ref IList<ScriptHelper.WordParagraph> oldPara,
		                          ref IList<ScriptHelper.WordParagraph> newPara,
		                          int startDeltaPara, int endDeltaPara)
		{
			int adjustmentCount;
			
			if (null == arrMatches || arrMatches.Count == 0) {
				return;
			}
			// A negative delta means the changed range is unknown, so all matches and the per-rule
			// counts are dropped.
			if (startDeltaPara < 0 || endDeltaPara < 0) {
				arrMatches.Clear ();
				dictMatches.Clear ();
				return;
			}
			
			int oldParaCount = oldPara.Count;
			int newParaCount = newPara.Count;
			// adjustment is the number of paragraphs removed, and it is negative when paragraphs
			// were added.
			int adjustment = oldParaCount - newParaCount;
			int endPara;

			if (endDeltaPara == (newParaCount - 1)) {
				endPara = endDeltaPara;
			} else {
				endPara = endDeltaPara - 1;
			}
			// remove items in the deleted and re-read paragraphs
			if (adjustment > 0) {
				// The loop walks the old paragraphs of the changed block: removed or read again, so
				// none keeps its matches. For example, with 10 old paragraphs, 8 new ones, a start
				// of 3 and an end of 5, indexes 7 down to 3 are visited.
				for (int i = endDeltaPara + adjustment; i >= startDeltaPara; i--) {
					int index = oldPara [i].n;
					List<AdjustedMatchItem> arrToRemove;
					
					arrToRemove = arrMatches.Where(mm => mm.ParagraphIndex == index).ToList();
					
					foreach (AdjustedMatchItem item in arrToRemove) {
						// dictMatches holds a match count per rule ID, and it is kept in step with
						// every removal from arrMatches.
						dictMatches [item.Match.styleRule.ID]--;
						arrMatches.Remove (item);
					}
				}
			}

			if (endPara < newParaCount - 1) {
				// adjustmentCount is the shift in paragraph numbers, taken from the last paragraph
				// of each list.
				adjustmentCount = oldPara [oldParaCount - 1].n - newPara [newParaCount - 1].n;
				int startOfPara;
				if (adjustment >= 0) {
					startOfPara = oldPara [endDeltaPara].n;
				} else {	// in case of adjustment < 0, we don't know about the endDeltaPara
					startOfPara = oldPara [startDeltaPara].n;
				}
				// adjust paragraph locations
				for (int i = arrMatches.Count - 1; i >= 0; i--) {
					if (arrMatches[i].ParagraphIndex < startOfPara) {
						break;
					}
					
					ScriptHelper.WordParagraph para = newPara.Where(mm => mm.n == arrMatches[i].ParagraphIndex - adjustmentCount).FirstOrDefault();
					
					if (null != para) {
						arrMatches[i].ParagraphIndex = para.n;
						arrMatches[i].StartOfParagraph = para.s;
					}
				}
			}
		}
		
		/// <summary>
		/// Update UI.
		/// </summary>
		[ObjectiveCMessage ("UpdateSGDisplay")]
		public void UpdateSGDisplay ()
		{
			try {
				// The list is not rebuilt while text is being processed or while the match list is
				// hidden.
				if (IsProcessingText || !isMatchListVisible) {
					Console.WriteLine ("[INFO] UpdateSGDisplay: GetLock Failed. ProcessingText is {0} and MatchListVisible is {1}.",
						IsProcessingText, isMatchListVisible);
					return;
				}

				try {
					string resultListHtml = CreateMatchViewHtml (true);

					ShowMatchHtml (resultListHtml);

					// Details are shown only for a checkable document with a valid selected match.
					// Otherwise, a stored update message is shown if one exists, and the detail
					// view is cleared if not.
					if (Util.IsDocumentCheckable (docProperties) && null != arrMatches && visibleMatchIndex >= 0 && visibleMatchIndex < arrMatches.Count) {
						AdjustedMatchItem matchedItem = arrMatches [visibleMatchIndex];
						string resultHtml = GetMatchDescriptionHtml (matchedItem);
						ShowDetailHtml (resultHtml);
					} else {
						string updateMsg = dataStore.GetStoredValue ("UpdateMessage");

						if (null != updateMsg && !string.IsNullOrEmpty (updateMsg)) {
							ShowDetailHtml ("<div style='font-family:Verdana;font-size:8pt'>" + updateMsg + "</div>");
						} else {
							ClearDetailHtml ();
						}
					}
				} catch (Exception ex) {
					Console.WriteLine ("[ERROR] UpdateSGDisplay failed. " + ex.Message);
				}
			} catch (Exception ex) {
				Console.WriteLine ("[ERROE] UpdateSGDisplay failed. " + ex.Message);
			}
		}

		/// <summary>
		/// Callbacks and timers
		/// </summary>
		public void UITimerFired ()
		{
			try  {
				SafeUpdateSGFrameAndDisplay (false);
			} catch (Exception ex) {
				Console.WriteLine ("[ERROR] UITimerFired failed. " + ex.Message);
			}
		}
		
		#endregion
	}
}
