/*
 * Acts as the Cocoa application delegate, exposed to the Objective-C runtime, that starts
 * StyleGuard when its nib is loaded. AwakeFromNib sends console output to a log file when no
 * debugger is attached, logs the app, OS and Mono versions, and terminates on an unsupported OS or
 * Mono. It then lays out the window controls and runs initialSetup; a false result ends startup
 * early. Otherwise it initialises StyleGuardSystem with the shared DataStore, loads styles, wires
 * table delegates, picks the first view, and starts a 3-second and a 200 ms timer. Static flags
 * such as IsInitFinished carry startup state to the rest of the class.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Timers;
using System.Runtime.InteropServices;

using Monobjc;
using Monobjc.Foundation;
using Monobjc.AppKit;
using Monobjc.WebKit;
using Monobjc.ApplicationServices;

using PrivoLix.StyleGuard.Core;

using SystemTimer = System.Timers.Timer;

namespace StyleGuard
{
	[ObjectiveCClass]
	public partial class AppDelegate : NSObject, IFileChooser
	{
		#region Initialization
		/// <summary>
		/// The site base comes from the STYLEGUARD_WEBSITE environment variable when it is set, and
		/// otherwise falls back to the built-in default.
		/// </summary>
		public static readonly string URL_STYLE_GUARD_WEBSITE = Environment.GetEnvironmentVariable("STYLEGUARD_WEBSITE") ?? "https://www.vendor-site.example";
		/// <summary>
		/// Path.Combine joins with '/' on OS X, so this yields
		/// "&lt;website&gt;/download/StyleCollections".
		/// </summary>
		public static readonly string URL_STYLE_GUARD_DOWNLOAD_COLLECTIONS = Path.Combine(Path.Combine(URL_STYLE_GUARD_WEBSITE, "download"), "StyleCollections");
		
		private const string API_KEY = "<API_KEY>";
		
		private const string SG_BOOKMARK = "sgMatchd7f8101da824483c99bdd4b242fff0df";
		private const string DEFAULT_STYLE_COLLECTION_LOGO = "Book45.png";
		private const string STR_DATA_PATH_KEY = "DataPath";
		private const string STORAGE_FILE = "storage.xml";
		/// <summary>
		/// Char 8 is the same character as "\b", so TWO_FILLER_CHARACTERS is exactly two of this
		/// filler.
		/// </summary>
		private const char FILLER_CHARACTER = (char)8;
		private const string TWO_FILLER_CHARACTERS = "\b\b";
		private const char FILLER_CHARACTER_DISPLAY = '~';
		private const char COMMENT_CHARACTER = (char)5;
		private const char COMMENT_CHARACTER_DISPLAY = '`';
		private const int DEFAULT_REFRESH_TIMER_UI_INTERVAL = 200; // 200 ms
        private const int DEFAULT_REFRESH_TIMER_INTERVAL = 3000; // 3 seconds
        private SystemTimer timer;
        private SystemTimer timerUI;
		volatile static object timerLock = new object();
		volatile static object appleScriptLock = new object();
		private static bool IsLaunchedFromFileOpen = false;
		private static bool IsProcessingText = false;
		private static bool IsInitFinished = false;
		private static bool IsSGEnabled = true;
		private static bool AppStatusChanged = false;
		private static bool IsUninstalling = false;
		private static bool IsContextValid = false;
		private static bool scriptBoolResult;
		private static string scriptStringResult;
		private static bool scriptSuppressException;
		
		static Boolean isActivatingCollection = false;
		/// <summary>
		/// Milliseconds; it is divided by 1000.0 at the call site because PerformSelector delays
		/// are given in seconds.
		/// </summary>
		static int delayIntervalActivationCheck = 200;
		
		static readonly String STR_APP_DATA_ROOT_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PrivoLix");
		/// <summary>
		/// All per-user data lives under ApplicationData/PrivoLix/StyleGuard; DoNotVerify builds
		/// the path without checking that the folder exists.
		/// </summary>
		static readonly String STR_USER_APP_DATA_PATH = Path.Combine(STR_APP_DATA_ROOT_PATH, "StyleGuard");

		List<Collection> InstalledSC = null;
		List<Collection> AvailableSC = null;
		List<Collection> listCollections = null;
		List<Style> styles;
		
		DataStore dataStore = new DataStore();
		
		bool isMatchListVisible = false;
		bool appActive = false;
		bool isSearching = false;
		int currentMainSegment = -1;
		int visibleMatchIndex = -1;
		int visibleCollectionIndex = -1;		
		public Boolean isSinglePageView = false;

		static String ExpectedBaseUrl = null;
		String forceProcess = null;

		List<Style> filteredStyles;
		List<String> secNames;
		Dictionary<string, int> secIndexPos;
		bool shouldSelectNextBookmark = true;
		Dictionary<string, DocumentContext> dictContext = new Dictionary<string, DocumentContext>();
		bool isRefVisible = false;
		bool isSummaryVisible = false;
		bool isSelectionListVisible = false;
		bool isDownloadListVisible = false;
		static String curDocPath;
		static String curDocName;
		static int rulesLast = -1;
		int docCharCount = -1;
        int docWordCount = -1;
        int docProperties = -1;
        int docParaCount = -1;
        List<AdjustedMatchItem> arrMatches;
        IList<HyperlinkObject> hyperlinks;
        IList<CommentObject> comments;
        IList<DeletionObject> deletions;
        Dictionary<Guid, int> dictMatches;
        IList<ScriptHelper.WordParagraph> listPara;
        TextWriter consoleOut = null;

		public AppDelegate() {
		}
		
		/// <summary>
		/// Wraps an existing native instance pointer, which the Objective-C bridge needs when the
		/// object is created from the native side.
		/// </summary>
		public AppDelegate(IntPtr nativePointer) : base(nativePointer) {
		}
		/// <summary>
		/// Objective-C class object registered for this managed type.
		/// </summary>
		public static readonly Class AppDelegateClass = Class.Get(typeof(AppDelegate));
		#endregion
		#region Finalization
		[ObjectiveCMessage("awakeFromNib")]
		public void AwakeFromNib() {
			//Create StyleGuard console.out log for debugging if the app is not launched in debug mode
			if (!Debugger.IsAttached)
            {
                //Write to StyleGuardLog.txt in user's ~/Documents directory
                string textPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "StyleGuardLog.txt");
                Boolean append = false;
                
                try
                {
                    //If StyleGuardLog.txt already exists, check its size. If it has grown over 2MB, make a new version of the file
                    FileInfo fi = new FileInfo(textPath);
                    // 2097152 bytes is 2 MB. A smaller existing log is appended to; a missing or
                    // larger one leaves append false, so the StreamWriter truncates and starts the
                    // file fresh.
                    if (fi.Exists && fi.Length < 2097152) //Less than 2MB
                    {
                        append = true;
                    }
                }
                catch { }
                StreamWriter log = new StreamWriter(textPath, append);
                log.AutoFlush = true;
                // Synchronized wraps the writer so that the timer threads and the main thread can
                // write without interleaving, and AutoFlush keeps the log current if the app exits
                // abruptly.
                consoleOut = TextWriter.Synchronized(log);
				Console.SetOut(consoleOut);
				Console.SetError(consoleOut);
			}
			
			Console.WriteLine ("=============== StyleGuard Application Version {0} ({1}) Started ===============",
				NSBundle.MainBundle.ObjectForInfoDictionaryKey("CFBundleShortVersionString").CastTo<NSString>(),
				NSBundle.MainBundle.ObjectForInfoDictionaryKey("CFBundleVersion").CastTo<NSString>());
			
			OperatingSystem osInfo = Environment.OSVersion;
			// Version.Major is the Darwin kernel major, and subtracting 4 gives the OS X minor: a
			// version of 13.4 is printed as 10.9.4.
			Console.WriteLine ("==================== {0} running OSX 10.{1}.{2} ====================",
				DateTime.Now, osInfo.Version.Major - 4, osInfo.Version.Minor);

			string monoVersion = null;
			// Mono.Runtime is found only when running on Mono; its non-public static
			// GetDisplayName returns a version string, so monoVersion stays null on other
			// runtimes.
			Type t = Type.GetType("Mono.Runtime");
			if (t != null) {
				MethodInfo prop = t.GetMethod ("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static);
				if (prop != null) {
					monoVersion = prop.Invoke (null, null).ToString ();
				}
			}
			Console.WriteLine ("======================= Mono Framework {0} =======================", monoVersion);
			
			//Require OSX 10.9 or earlier
			if (osInfo.Version.Major > 13)
			{
				String additionalMessage = "This version of StyleGuard works on OS X 10.6 (Snow Leopard), 10.7 (Lion), 10.8 (Mountain Lion) and 10.9 (Mavericks).\n\nPlease install a OSX 10.10 (Yosemite) specific version from our website (https://vendor-site.example/download.aspx).\n\nIf you have further questions, please email customer support at support@vendor-site.example.";
				Util.ShowMessageBox(additionalMessage, NSAlertStyle.NSCriticalAlertStyle);				
				TerminateApplication(null);
			}
			
			//Validate Mono Version
			if (!string.IsNullOrEmpty(monoVersion))
			{
				String errMessage = null;
				// Only the first character is checked: "2.10.9" passes, while "3.2.1" builds the
				// error message.
				if (monoVersion[0] != '2') //Only Mono 2.x is supported
				{
					errMessage = string.Format("The version of Mono Framework installed is {0}. It cannot be used by the current version of StyleGuard.\n\nPlease email support@vendor-site.example with a screen shot of this message for further help.", monoVersion);
				}
				if (!string.IsNullOrEmpty(errMessage))
				{
					Util.ShowMessageBox(errMessage, NSAlertStyle.NSCriticalAlertStyle);
					TerminateApplication(null);
				}
			}
			
            window.Level = NSWindow.kCGFloatingWindowLevel;

            NoProxyWindow.IsReleasedWhenClosed = false;
            
            refCollection.ToolTip = "Select Collection To View Style List";
            // The progress view is resized before the row below is laid out, because its frame
            // width feeds the x position of the next control.
            progressView.SetFrameSize(NSSize.NSMakeSize(20, 20));
			webProgressView.IsHidden = true;

			arrMatches = new List<AdjustedMatchItem>();
			dictMatches = new Dictionary<Guid, int>();
			
			window.ShowsResizeIndicator = false;
			refTable.Layer.CornerRadius = 12.0f;
			imgBeta.Image = Util.GetImage("Beta.png");
			
			//mainSegment
			mainSegment.SetImageForSegment(Util.GetImage("main_double.png"), 0);
			mainSegment.SetImageForSegment(Util.GetImage("main_stop.png"), 1);
			mainSegment.SetImageForSegment(Util.GetImage("main_info_off.png"), 2);
			mainSegment.SetImageForSegment(Util.GetImage("main_summary.png"), 3);
			//viewSegment
			viewSegment.SetImageForSegment(Util.GetImage("nav_matches.png"), 0);
			viewSegment.SetImageForSegment(Util.GetImage("nav_search.png"), 1);
			viewSegment.SetImageForSegment(Util.GetImage("nav_collections.png"), 2);
			isRefVisible = false;
			
			CGFloat bsize = 20.0f;
			CGFloat topSpacing = 32.0f;
			CGFloat start = 15.0f;
			CGFloat buttonSpacing = 0.0f;
			// The title-bar controls form one row 32 points below the top, each placed right after
			// the previous. Close sits at x=15 and minimize at 35; the progress view lands at
			// 35+20+40=95, and the status image at 95+20+20=135.
			btnClose.Frame = NSRect.NSMakeRect((float)start, windowView.Bounds.size.height - (float)topSpacing, (float)bsize, (float)bsize);
			btnMinimize.Frame = NSRect.NSMakeRect(btnClose.Frame.origin.x + btnClose.Frame.size.width + (float)buttonSpacing, windowView.Bounds.size.height - (float)topSpacing, (float)bsize, (float)bsize);
			progressView.Frame = NSRect.NSMakeRect((btnMinimize.Frame.origin.x + btnMinimize.Frame.size.width) + 40, windowView.Bounds.size.height - (float)topSpacing, progressView.Frame.size.width, progressView.Frame.size.height);
            imgStatus.Frame = NSRect.NSMakeRect(progressView.Frame.origin.x + progressView.Frame.size.width + 20, windowView.Bounds.size.height - (float)topSpacing, imgStatus.Frame.size.width, imgStatus.Frame.size.height);
			progressMeter.Frame = NSRect.NSMakeRect(imgStatus.Frame.origin.x + imgStatus.Frame.size.width + 20, windowView.Bounds.size.height - (float)topSpacing, progressMeter.Frame.size.width, progressMeter.Frame.size.height);
			labelFileDownload.Frame = NSRect.NSMakeRect(411, 610, 102, 17);
            fileDownloadProgressMeter.Frame = NSRect.NSMakeRect(516, 610, 206, 20);
			imgStatus.ToolTip = "Reading Microsoft Word Document";
			progressMeter.ToolTip	= "% Document Processed";
			btnClose.Image = Util.GetImage("close_exited.png");
			btnMinimize.Image = Util.GetImage("minimize_exited.png");
			btnClose.ImageMouseEntered = "close_entered.png";
			btnClose.ImageMouseExited = "close_exited.png";
			btnMinimize.ImageMouseEntered = "minimize_entered.png";
			btnMinimize.ImageMouseExited = "minimize_exited.png";
			
			isSummaryVisible = false;
			// There are 27 index section titles, "#" followed by A to Z.
			secNames = new List<String>() {
				"#",
				"A",
				"B",
				"C",
				"D",
				"E",
				"F",
				"G",
				"H",
				"I",
				"J",
				"K",
				"L",
				"M",
				"N",
				"O",
				"P",
				"Q",
				"R",
				"S",
				"T",
				"U",
				"V",
				"W",
				"X",
				"Y",
				"Z"
			};
			// When setup fails, the rest of startup is skipped, so no timers are started and
			// IsInitFinished stays false.
			if (!initialSetup()) {
				return;
			}
			
			ExpectedBaseUrl = String.Format("file://{0}{1}", dataStore.GetStoredValue(STR_DATA_PATH_KEY), Path.VolumeSeparatorChar);
			Console.WriteLine("[INFO] Initializing StyleGuard: STR_DATA_PATH = {0}; storedValue(STR_DATA_PATH) = -->{1}<--", STR_DATA_PATH_KEY, dataStore.GetStoredValue(STR_DATA_PATH_KEY));
			// The shared dataStore and this delegate are handed to StyleGuardSystem here, which
			// happens before the settings, search dictionary and styles below are used.
			StyleGuardSystem.Init(API_KEY, dataStore, this, true, false);

			//Turn off informational, hide in match view
			UserSettings.ShowInformational = false;
			// The informational setting is forced off and saved at every launch, whatever the user
			// stored earlier.
			UserSettings.Save(false);
			ProcessDocument.BuildSearchDictionary();
			reloadStyles();
			// Both tables report selection changes to the same handler.
			refTable.SetDelegate(delegate(NSTableView.NSTableViewDelegateEventDispatcher td) {
				td.TableViewSelectionDidChange += new NSTableView.TableViewSelectionDidChangeEventHandler(this.TableViewSelectionDidChange);
			});
			indexTable.SetDelegate(delegate(NSTableView.NSTableViewDelegateEventDispatcher td) {
				td.TableViewSelectionDidChange += new NSTableView.TableViewSelectionDidChangeEventHandler(this.TableViewSelectionDidChange);
			});
			int enabledCount = UserSettings.EnabledCollections.Count();
			// Segment 2 is the collections view and segment 0 the matches view. Opening via a
			// file, or having no enabled collections, starts on collections, and one or more
			// enabled collections start on matches.
			viewSegment.SelectedSegment = (IsLaunchedFromFileOpen || enabledCount <= 0) ? 2 : 0;
			Console.WriteLine ("[INFO] Number of enabled collections: {0}", enabledCount);
			//Note: LoadHTMLStringBaseURL does not work for .app bundles. Instead load from this other path, so webview can use other files within the .app bundle
            refDetail.MainFrame.LoadHTMLStringBaseURL (string.Empty, NSURL.FileURLWithPath(dataStore.GetStoredValue(STR_DATA_PATH_KEY)));
			matchView.MainFrame.LoadHTMLStringBaseURL (string.Empty, NSURL.FileURLWithPath(dataStore.GetStoredValue(STR_DATA_PATH_KEY)));
			collectionListView.MainFrame.LoadHTMLStringBaseURL (string.Empty, NSURL.FileURLWithPath(dataStore.GetStoredValue(STR_DATA_PATH_KEY)));

			// With waitUntilDone false, this queues DownloadStyleCollectionList: with the argument
			// "true" on the main thread and returns without waiting for the download.
			PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("DownloadStyleCollectionList:"), (NSString)"true", false);
			
			// Only segments 0 and 2 can be chosen above, so one of these two branches always runs.
			if (viewSegment.SelectedSegment == 0) {
				HandleViewChange("0");
			}
            else if (viewSegment.SelectedSegment == 2) {
				HandleViewChange("2");
			}

            //Setup our refresh timer
            timer = new SystemTimer();
            timer.Interval = DEFAULT_REFRESH_TIMER_INTERVAL;
            // System.Timers.Timer raises Elapsed on thread-pool threads, which have no autorelease
            // pool. Each tick creates its own pool and drains it in finally so that autoreleased
            // Objective-C objects are freed even if TimerFired throws.
            timer.Elapsed += (sender, e) => { 
				NSAutoreleasePool pool = new NSAutoreleasePool(); 
				try {
					TimerFired(); 
				} finally {
					if (pool != null) {
						pool.Dispose();
					}
				}
			};
            timer.Start();

            //200ms timer for the UI loop
            timerUI = new SystemTimer();
            timerUI.Interval = DEFAULT_REFRESH_TIMER_UI_INTERVAL;
            // The 200 ms UI timer wraps each tick in its own autorelease pool in the same way as
            // the 3-second timer.
            timerUI.Elapsed += (sender, e) => { 
				NSAutoreleasePool pool = new NSAutoreleasePool(); 
				try {
					UITimerFired();  
				} finally {
					if (pool != null) {
						pool.Dispose();
					}
				}
			};
            timerUI.Start();

			// The flag is set only after both timers have started, so a tick that lands before
			// this line still sees startup as unfinished.
			IsInitFinished = true;
			if (UserSettings.EnabledCollections.Count() > 0)
			{
				// With at least one enabled collection, TogglePage(false) runs once startup is
				// complete.
				TogglePage(false);
			}
			
			//Start off the NSPerformSelector so we can sleep at the end of the day when word is not active
			//Also use this to start checks for the window being in active focus
			PerformSelectorWithObjectAfterDelay(ObjectiveCRuntime.Selector("ActivationCheckTimerFired"), (NSObject)null, delayIntervalActivationCheck / 1000.0);
		}
		#endregion
	}
}
