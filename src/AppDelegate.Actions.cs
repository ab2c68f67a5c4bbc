/*
 * Handles user actions on the main window. Deleting a style collection asks for confirmation,
 * removes its file and stored value, then restarts the style system, rebuilds the search
 * dictionary, saves settings, reloads styles, reprocesses paragraphs, refreshes both tables and
 * the match view, and queues a fresh collection-list download. Other handlers copy an activation
 * URL to the pasteboard, apply a pasted activation result, uninstall by deleting data and
 * temporary files before terminating, close or minimize the window, and scroll the current match
 * into view through JavaScript.
 */
using System;
using Monobjc;
using Monobjc.AppKit;
using Monobjc.Foundation;
using PrivoLix.StyleGuard.Core;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ionic.Zip;

namespace StyleGuard
{
	public partial class AppDelegate : NSObject, IFileChooser, INSNibAwaking
	{
		[ObjectiveCMessage("DeleteCollection:")]
		public void DeleteCollection(NSString collectionId)
		{
			if (!string.IsNullOrEmpty (collectionId))
			{
				// Each ID is lowercased but collectionId is not, so a match needs the argument
				// already in lowercase; if several match, only the first is used.
				List<StyleCollection> collections = UserSettings.AllUserStyleCollections.Where (cc => 0 == cc.ID.ToString ().ToLower ().CompareTo(collectionId)).ToList ();
				if (collections.Count > 0)
				{
					StyleCollection sc = collections [0];
					// Ask user to confirm 
					NSAlert alert = new NSAlert ();
					alert.MessageText = string.Format ("Are you sure you want to delete the style collection: {0} v{1}?", sc.Name, sc.Version);
					alert.AddButtonWithTitle ("Delete");
					alert.AddButtonWithTitle ("Cancel");
					alert.AlertStyle = NSAlertStyle.Critical;
					// The first button (Delete) returns 1000 and the second (Cancel) returns 1001,
					// so any result other than 1001 counts as confirmation.
					bool isDeleteConfirmed = alert.RunModal () != 1001;
					alert.Release ();
					
					if (isDeleteConfirmed)
					{
						try
						{
							IsContextValid = false;
							// Delete File
							string sgFile = Path.Combine(StyleGuardSystem.StylesPath, sc.FileName);
							// The data store entry is keyed by the bare file name, not the full
							// path, and is removed before the file itself.
							dataStore.DeleteValue(new FileInfo(sgFile).Name);
							File.Delete (sgFile);

							// We need to force StyleGuardSystem get restart (re-registers itself)
							StyleGuardSystem.Init (API_KEY, dataStore, this, true);
							
							// Re-create Search Dictionary and reset settings
							ProcessDocument.BuildSearchDictionary ();
							UserSettings.Save (false);
							
							reloadStyles ();
							
							// The flag is set only around ProcessParagraphs.
							IsProcessingText = true;
							// The finally block clears IsProcessingText even if ProcessParagraphs
							// throws; that exception then reaches the outer catch and is reported.
							try
							{
								ProcessParagraphs ();
							}
							finally
							{
								IsProcessingText = false;
							}
							refTable.ReloadData ();
							indexTable.ReloadData ();
							SafeShowMatchHtml (true);
							
							// Posted with waitUntilDone false, so the download request is queued
							// on the main thread and this method returns without waiting for it.
							this.PerformSelectorOnMainThreadWithObjectWaitUntilDone (ObjectiveCRuntime.Selector ("DownloadStyleCollectionList:"), (NSString)"true", false);
						} 
						catch (Exception ex) 
						{
							// Any failed step is logged and shown to the user, but steps that
							// already ran, such as the file deletion, are not undone.
							NSAlert errorAlert = new NSAlert ();
							errorAlert.MessageText = string.Format ("Error deleting style collection {0} v{1}: {2}", sc.Name, sc.Version, ex.Message);
							errorAlert.AlertStyle = NSAlertStyle.Warning;
							Console.WriteLine ("[ERROR] " + errorAlert.MessageText);
							errorAlert.RunModal ();
							errorAlert.Release ();
						}
					}
				}
			}
		}
		void NoProxyCopyUrl(Id sender)
		{
			Guid id = Guid.Empty;
			// If the text does not parse as a GUID, id stays Guid.Empty and nothing is copied.
			Guid.TryParse((string)noProxyCollectionId.StringValue, out id);
			if (Guid.Empty != id)
			{
				string url = StyleGuardSystem.GetActivationTokenUrl(id, true, true);
				NSPasteboard generalPasteboard = NSPasteboard.GeneralPasteboard;
				// Declaring the string type takes ownership of the general pasteboard and clears
				// it before the URL is written.
				generalPasteboard.DeclareTypesOwner (NSArray.ArrayWithObject (NSPasteboard.NSStringPboardType), null);
				generalPasteboard.SetStringForType (url, NSPasteboard.NSStringPboardType);
			}
		}
		void NoProxyActivate(Id sender)
		{
			// Text of fewer than two characters is ignored without any message.
			if (1 < tfNoProxyResult.StringValue.Length)
			{
				string result = (string)tfNoProxyResult.StringValue;
				// The window closes and the detail view is cleared only when the license check
				// succeeds; otherwise the window stays open.
				bool checkout_success = checkAndUpdateLicense (result);
				if (checkout_success)
				{
					NoProxyWindow.Close ();
					ClearDetailHtml ();
				}
			}
		}
		
		void UninstallStyleGuard(Id sender)
		{			
			// Ask user to confirm 
			NSAlert alert = new NSAlert ();
			alert.MessageText = "Are you sure you want to delete all style collections, uninstall StyleGuard and close the application?";
			alert.AddButtonWithTitle ("Uninstall");
			alert.AddButtonWithTitle ("Cancel");
			alert.AlertStyle = NSAlertStyle.Critical;
			bool isDeleteConfirmed = alert.RunModal () != 1001;
			alert.Release ();
			
			if (isDeleteConfirmed)
			{
				// Turn off StyleGuard highlighting
				TurnOffSG ();
				
				// Delete all application data files
				// Application Data Root
				try 
				{
					if (Directory.Exists (STR_APP_DATA_ROOT_PATH))
					{
						Directory.Delete (STR_APP_DATA_ROOT_PATH, true);
					}
					
					// Temporary files
					string tempPath = Path.Combine (Path.GetTempPath (), "StyleGuardStudio");
					
					if (Directory.Exists (tempPath))
					{
			 			Directory.Delete (tempPath, true);
					}
					
					tempPath = Path.Combine (Path.GetTempPath (), "StyleGuard");
								
					if (Directory.Exists (tempPath))
					{
			 			Directory.Delete (tempPath, true);
					}
					
					// StyleGuard temporary files
					tempPath = Path.GetTempPath ();
					
					if (Directory.Exists(tempPath))
					{
						// The Where filter rechecks the suffix in lowercase, so only top-level
						// temp files whose names end in .styleguard are deleted.
						string[] styleGuardFiles = Directory.GetFiles(tempPath, "*.styleguard", SearchOption.TopDirectoryOnly).Where (item => item.ToLower().EndsWith(".styleguard")).ToArray();
						foreach (string file in styleGuardFiles)
						{
							File.Delete(file);
						}				
					}
				} 
				catch (Exception ex)
				{
					// An exception stops the remaining deletions, but the uninstall still goes on
					// to terminate the application below.
					Console.WriteLine ("[ERROR] Error deleting application data. {0}", ex);
					
					NSAlert errorAlert = new NSAlert ();
					errorAlert.MessageText = "Error when trying to delete application data! Please close the application, navigate to the StyelGuard data folder and manually delete the files.";
					errorAlert.AddButtonWithTitle ("OK");
					errorAlert.AlertStyle = NSAlertStyle.Warning;
					errorAlert.RunModal ();
					errorAlert.Release ();
				}
				
				// Set before TerminateApplication so the termination path sees that an uninstall
				// is in progress.
				IsUninstalling = true;
				
				TerminateApplication(null);				
			}
		}
		
		void WindowAction(Id sender)
		{
			// The sender is compared by reference with each button, so other senders do nothing.
			if (btnClose == sender)
			{
				TerminateApplication(null);
			}
			else if (btnMinimize == sender)
			{
				window.Miniaturize(sender);
			}
		}
		
		public void ScrollVisibleMatchIntoView()
		{
			// Match elements are looked up as "div" plus the index, so visibleMatchIndex 3 scrolls
			// to the element with id div3.
			string scrollTo = string.Format ("document.getElementById('div{0}').scrollIntoView();", visibleMatchIndex);
		    NSString scriptString = new NSString (scrollTo);
	      	NSMutableArray arguments = new NSMutableArray(2);
	      	arguments.AddObject (scriptString);
	      	arguments.AddObject (new NSString("0"));
					
			// Called on the main thread, the script runs directly; from any other thread it is
			// sent to the main thread and the caller waits until it finishes.
			if (NSThread.CurrentThread.IsMainThread)
				PerformJavaScript (arguments);
			else 
				PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("PerformJavaScript:"), arguments, true);
		}
	}
}
