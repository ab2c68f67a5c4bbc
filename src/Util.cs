/*
 * Static helpers for the app. They count words, locate the app directory, test the launched and
 * frontmost applications against one bundle identifier, decode document-property bit flags, copy
 * folders, load bundle images, measure text height and handle style collections.
 * DownloadStyleCollectionList fetches styles.xml, wraps it in a StyleCollectionList root,
 * deserializes it through Collection.ParseXML and marks each entry DOWNLOAD.
 * GetStyleCollectionProperties reads name and version from dictionary.xml inside a
 * password-protected zip. AdjustedMatchItem turns paragraph-relative match offsets into document
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

using Ionic.Zip;

using Monobjc;
using Monobjc.ApplicationServices;
using Monobjc.AppKit;
using Monobjc.Foundation;
using Monobjc.WebKit;

using Newtonsoft.Json;
using PrivoLix.StyleGuard.Core;

namespace StyleGuard
{
    public static class Util
    {
        static readonly string KEY_BUNDLE_IDENTIFIER = "NSApplicationBundleIdentifier";
        static readonly string BUNDLE_ID_MSWORD = "com.microsoft.Word";
        static readonly string DEFAULT_IMAGE_FOLDER = "Images";

        #region docProperty
        //integers with bit values represent different document properties
        public enum docProperty
        {
            None = 0,
            docPropertyProtected = 1,
            docPropertyTrackRevisions = 2,
            docPropertyViewOriginal = 4,
            docPropertyNoShowRevisionsAndComments = 8,
            docPropertyRevisionsProperties = 12 // == 4 + 8 (docPropertyViewOriginal + docPropertyNoShowRevisionsAndComments)
        }
        #endregion

        #region Utility Methods
        /// <summary>
        /// Counts runs of non-whitespace characters. For example, "a  b\nc" gives 3, an empty or
        /// all-whitespace string gives 0, and punctuation attached to a word counts with it. Null
        /// input makes Regex.Matches throw.
        /// </summary>
        public static int CountWords(string s)
        {
            MatchCollection words = Regex.Matches(s, @"[\S]+");
            return words.Count;
        }

        public static string GetAppRootDirectory()
        {
            // The CodeBase is a file URI; its local path gives the directory.
            string codeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
            return Path.GetDirectoryName(new Uri(codeBase).LocalPath);
        }

        /// <summary>
        /// Returns false when no entry matches, including when no applications are listed at all.
        /// </summary>
        public static bool IsWordLaunched()
		{
			bool isWordLaunched = false;
			// Both Count and the list are read again from SharedWorkspace on each iteration.
			for (int i = 0; i < NSWorkspace.SharedWorkspace.LaunchedApplications.Count; ++i)
			{
				NSDictionary application = NSWorkspace.SharedWorkspace.LaunchedApplications[i].CastTo<NSDictionary>();
				NSString bundleId = application.ObjectForKey(KEY_BUNDLE_IDENTIFIER).SafeCastTo<NSString>();
				// Word's bundle identifier compares greater than null, so an entry without an
				// identifier never matches.
				if (BUNDLE_ID_MSWORD.CompareTo(bundleId) == 0)
				{
					isWordLaunched = true;
					break;
				}
			}
			return isWordLaunched;
		}

		/// <summary>
		/// Checks only the frontmost application's dictionary, not every running application.
		/// </summary>
		public static bool IsWordActive()
		{
            NSDictionary application = NSWorkspace.SharedWorkspace.ActiveApplication;
			NSString bundleId = application.ObjectForKey(KEY_BUNDLE_IDENTIFIER).SafeCastTo<NSString>();
			return (BUNDLE_ID_MSWORD.CompareTo(bundleId) == 0);
		}

        /// <summary>
        /// Tests the track-revisions bit (2). For example, 3 (protected plus tracking) gives true,
        /// 4 gives false, and any negative value gives false whatever its bits.
        /// </summary>
        public static bool IsDocumentTrackChangesOn(int documentProperties)
        {
            if (documentProperties >= 0)
            {
                if ((documentProperties & (int)docProperty.docPropertyTrackRevisions) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The mask is 12 | 1 = 13, so the track-revisions bit alone does not block a check. For
        /// example, 2 &amp; 13 = 0 gives true.
        /// </summary>
        public static bool IsDocumentCheckable(int documentProperties)
        {
            if (documentProperties >= 0)
            {
                // The document cannot be checked if the protected bit (1), the view-original bit
                // (4) or the hidden-revisions bit (8) is set. For example, 6 & 13 = 4 gives false.
                // Negative values count as checkable.
                if ((documentProperties & ((int)docProperty.docPropertyRevisionsProperties | (int)docProperty.docPropertyProtected)) > 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads ActivationTemplate.html from StyleGuardSystem.DataPath on every access with no
        /// caching. A missing file makes File.ReadAllText throw to the caller.
        /// </summary>
        public static String ActivationTemplate
        {
            get
            {
                return File.ReadAllText(Path.Combine(StyleGuardSystem.DataPath, "ActivationTemplate.html"));
            }
        }

        /// <summary>
        /// Copies recursively. It creates destFolder if needed, copies each top-level file over any
        /// existing one, then recurses into each subfolder. Files already in the destination but
        /// absent from the source are left in place. A missing sourceFolder makes
        /// Directory.GetFiles throw.
        /// </summary>
        public static void CopyFolder(String sourceFolder, String destFolder)
        {
            if (!Directory.Exists(destFolder))
            {
                Console.WriteLine("[INFO] CopyFolder: Create directory \"{0}\"", destFolder);
                Directory.CreateDirectory(destFolder);
            }
            String[] files = Directory.GetFiles(sourceFolder);
            foreach (String file in files)
            {
                String name = Path.GetFileName(file);
                String dest = Path.Combine(destFolder, name);
                Console.WriteLine("[INFO] CopyFolder: Copying file \"{0}\" to \"{1}\"", file, dest);
                File.Copy(file, dest, true);
            }
            String[] folders = Directory.GetDirectories(sourceFolder);
            foreach (String folder in folders)
            {
                String name = Path.GetFileName(folder);
                String dest = Path.Combine(destFolder, name);
                Console.WriteLine("[INFO] CopyFolder: Copying folder from \"{0}\" to \"{1}\"", folder, dest);
                CopyFolder(folder, dest);
            }
        }

        /// <summary>
        /// Splits the name and looks it up in the bundle's Images resource folder, so "logo.png"
        /// becomes base "logo" and type "png". Any exception is logged and null is returned. One
        /// example is a name with no extension, where Substring(1) on the empty extension throws.
        /// </summary>
        public static NSImage GetImage(String fullFileName)
        {
            NSImage image = null;
            try
            {
                String fileNameOnly = Path.GetFileNameWithoutExtension(fullFileName);
                String extension = Path.GetExtension(fullFileName).Substring(1);
                image = NSImage.ImageFromFile(NSBundle.MainBundle.PathForResourceOfTypeInDirectory(fileNameOnly, extension, DEFAULT_IMAGE_FOLDER));
            }
            catch (Exception e)
            {
                Console.WriteLine("[ERROR] Util.GetImage exception getting {0}: {1}", fullFileName, e.Message);
            }
            return image;
        }
        // Calculate the height of the string when drawn in a window of a given width, using a given font
        public static float heightForStringDrawing(NSString myString, NSFont myFont, float myWidth)
        {
            NSTextStorage textStorage = new NSTextStorage(myString);
            // The container is myWidth wide and effectively unbounded in height, so text wraps
            // only at the width and the used rect grows downward.
            NSTextContainer textContainer = new NSTextContainer(NSSize.NSMakeSize(myWidth, float.MaxValue));
            NSLayoutManager layoutManager = new NSLayoutManager();
            layoutManager.AddTextContainer(textContainer);
            textStorage.AddLayoutManager(layoutManager);
            // The font covers the whole string, from 0 to Length, so the line heights come from
            // myFont.
            textStorage.AddAttributeValueRange(NSAttributedString_AppKitAdditions.NSFontAttributeName, myFont, NSRange.NSMakeRange(0, (uint)textStorage.Length));
            // Zero padding makes the wrap width exactly myWidth rather than myWidth minus the
            // default padding on each side.
            textContainer.LineFragmentPadding = 0.0;
            // Forces layout before the used rect is read, because UsedRectForTextContainer
            // reflects only glyphs that have been laid out.
            layoutManager.GlyphRangeForTextContainer(textContainer);
            NSRect res = layoutManager.UsedRectForTextContainer(textContainer);
            return res.size.height;
        }
        public static List<Collection> DownloadStyleCollectionList()
        {
            try
            {
                Console.WriteLine("[INFO] Util.DownloadStyleCollectionList: {0}", Path.Combine(AppDelegate.URL_STYLE_GUARD_DOWNLOAD_COLLECTIONS, "styles.xml"));
                List<Collection> collectionList = null;

                string strURL = Path.Combine(AppDelegate.URL_STYLE_GUARD_DOWNLOAD_COLLECTIONS, "styles.xml");
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    string xml = wc.DownloadString(strURL);
                    if (!string.IsNullOrEmpty(xml))
                    {
                        // Drops a single leading character that is not '<', such as a decoded
                        // byte-order mark. Only one character is removed.
                        if (xml[0] != '<') xml = xml.Substring(1);
                        // Strips the four listed spellings of the XML declaration, because after
                        // wrapping a declaration inside the root would make the parser fail.
                        // Declarations written any other way stay.
                        xml = xml.Replace("<?xml version=\"1.0\" encoding=\"utf-8\" ?>", string.Empty);
                        xml = xml.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", string.Empty);
                        xml = xml.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>", string.Empty);
                        xml = xml.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", string.Empty);
                        // Wrapping makes the download the content of the StyleCollectionList root
                        // that XmlSerializer expects. The collections must sit in an
                        // AvailableCollections element within it.
                        xml =
                            string.Format("<StyleCollectionList>{0}</StyleCollectionList>", xml);

                        collectionList = Collection.ParseXML(xml);
                        // If there is no AvailableCollections element, collectionList is null,
                        // this loop throws, and the catch below returns null.
                        foreach (Collection col in collectionList)
                        {
                            col.status = CollectionStatus.DOWNLOAD;
                        }
                    }
                }
                return collectionList;
            }
            catch (Exception ex)
            {
                // Network, parse and null failures all end here. Callers get null, the same result
                // as an empty download.
                Console.WriteLine("[ERROR] DownloadStyleCollectionList (styles.xml) failed. \n\nDetail Message:{0}", ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns a dictionary with the keys "name" and "version" taken from the first Styles
        /// element of the zip's dictionary.xml, or null when anything inside the try fails. The
        /// ZipFile constructor sits outside the try, so its errors reach the caller.
        /// </summary>
        public static Dictionary<string, string> GetStyleCollectionProperties(String zipFilename)
        {

            Dictionary<string, string> properties = null;
            using (ZipFile zip = new ZipFile(zipFilename))
            {
                try
                {
                    // Shared temp folder: an earlier dictionary.xml is deleted before extracting.
                    string downloadFolder = Path.Combine(Path.GetTempPath(), "StyleGuard");
                    if (!Directory.Exists(downloadFolder))
                    {
                        Directory.CreateDirectory(downloadFolder);
                    }
                    // Deleting first means a file left by an earlier zip cannot be read for this
                    // one. If this zip has no dictionary.xml, the Load below throws and is caught.
                    // File.Delete does nothing when the file is absent.
                    File.Delete(Path.Combine(downloadFolder, "dictionary.xml"));

                    // The password must be set before extraction. FileName includes the path, so
                    // only a dictionary.xml at the archive root matches.
                    zip.Password = StyleGuardSystem.ZipPassword;
                    foreach (ZipEntry item in zip)
                    {
                        if (item.FileName == "dictionary.xml")
                        {
                            item.Extract(downloadFolder, ExtractExistingFileAction.OverwriteSilently);
                            break;
                        }
                    }

                    XmlDocument doc = new XmlDocument();
                    // A null resolver stops the loader from fetching external DTDs or entities.
                    doc.XmlResolver = null;
                    doc.Load(Path.Combine(downloadFolder, "dictionary.xml"));

                    // A missing Styles element or attribute throws NullReferenceException, which
                    // is caught below, and properties stays null.
                    string sName = doc.GetElementsByTagName("Styles")[0].Attributes["name"].Value;
                    string sVersion = doc.GetElementsByTagName("Styles")[0].Attributes["version"].Value;

                    properties = new Dictionary<string, string>();
                    properties.Add("name", sName);
                    properties.Add("version", sVersion);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[ERROR] Failed to retrieve information for the collection {0}.\n\nDetail Message:{1}", zipFilename, ex.Message);
                }
            }
            return properties;
        }

        public static void ShowMessageBox(String msg, NSAlertStyle style)
        {
            NSAlert messageBox = new NSAlert { MessageText = msg, AlertStyle = style };
            // RunModal blocks the calling thread until the alert is dismissed.
            messageBox.RunModal();
        }

        #endregion
    }

    /// <summary>
    /// AdjustedStart = StartOfParagraph + UnadjustedStart, so a match at 7 in a paragraph starting
    /// at 120 gives 127. UnadjustedStart is copied once at construction, while Length reads through
    /// to the wrapped MatchedItem each time.
    /// </summary>
    public class AdjustedMatchItem
    {
        public AdjustedMatchItem(MatchedItem mi, int startLocationOfText, int paraIndex)
        {
            Match = mi;
            UnadjustedStart = mi.start;
            ParagraphIndex = paraIndex;
            StartOfParagraph = startLocationOfText;
        }

        public MatchedItem Match { get; set; }
        public int UnadjustedStart { get; set; } //relative to Paragraph start
        public int ParagraphIndex { get; set; }
        public int StartOfParagraph { get; set; }
        public int Length { get { return (Match.length); } }
        public int AdjustedStart
        {
            get { return StartOfParagraph + UnadjustedStart; }
        }
    }

    [Serializable]
    public class Collection
    {
        public Collection() { }

        /// <summary>
        /// Flattens a StyleCollection into the string attributes used for XML. When an expiry date
        /// is set and has passed, it clears Activated and Enabled on the source object itself and
        /// shows a blocking warning, and status becomes EXPIRED.
        /// </summary>
        public Collection(StyleCollection sc)
        {
            //this trickiness is because of the way the styles.xml only serialized a string
            collectionId = sc.ID.ToString();
            name = sc.Name;
            author = sc.Author;
            license = sc.LicenseLengthInDays.ToString();
            price = sc.Price.ToString();
            desc = sc.Description;
            logo = sc.Logo;
            filename = sc.FileName;
            version = sc.Version;
            expires = sc.ExpirationDate;

            bool isExpired = false;
            // DateTime.MinValue means there is no expiry. The date is compared with UtcNow, while
            // the message converts it with ToLocalTime.
            if (expires != DateTime.MinValue && expires < DateTime.UtcNow)
            {
                Console.WriteLine("[INFO] sc.ExpirationDate = {0}; Today = {1}", this.expires, DateTime.UtcNow);
                sc.Activated = false;

                sc.Enabled = false;
                isExpired = true;

                Util.ShowMessageBox("Your subscription for the style collection \"" + sc.Name +
                    "\" expired " + sc.ExpirationDate.ToLocalTime().ToShortDateString() + ".\n\nPlease renew at the publisher's website (" +
                    sc.PurchaseURL + ").", NSAlertStyle.Warning);
            }
            // Activated and enabled gives ENABLED, and activated but disabled gives DISABLED. An
            // expired collection has Activated cleared above, so it reaches EXPIRED, and any other
            // inactive one is INACTIVE.
            this.status = sc.Activated ? (sc.Enabled ? CollectionStatus.ENABLED : CollectionStatus.DISABLED)
                : (isExpired ? CollectionStatus.EXPIRED : CollectionStatus.INACTIVE);
        }

        [XmlAttribute("name")]
        public string name { get; set; }

        [XmlAttribute("author")]
        public string author { get; set; }

        [XmlAttribute("license")]
        public string license { get; set; }

        [XmlAttribute("price")]
        public string price { get; set; }

        [XmlAttribute("desc")]
        public string desc { get; set; }

        [XmlAttribute("logo")]
        public string logo { get; set; }

        [XmlAttribute("filename")]
        public string filename { get; set; }

        [XmlAttribute("version")]
        public string version { get; set; }

        /// <summary>
        /// expires, status and updateurl carry no XmlAttribute, so XmlSerializer maps them as child
        /// elements rather than attributes.
        /// </summary>
        public DateTime expires { get; set; }

        public CollectionStatus status { get; set; }

        public string updateurl { get; set; }

        [XmlAttribute("id")]
        public string collectionId { get; set; }

        [XmlAttribute("uploaddate")]
        public string UploadDate { get; set; }

        /// <summary>
        /// Returns null for null or empty input and for a document without AvailableCollections.
        /// Malformed XML makes Deserialize throw InvalidOperationException to the caller.
        /// </summary>
        public static List<Collection> ParseXML(string xml)
        {
            StyleCollectionList list = null;
            if (!string.IsNullOrEmpty(xml))
            {
                StringReader sr = new StringReader(xml);
                XmlSerializer xs = new XmlSerializer(typeof(StyleCollectionList));
                list = (StyleCollectionList)xs.Deserialize(sr);
            }
            return (list != null) ? list.colList : null;
        }

        public override string ToString()
        {
            return string.Format("[Collection: name={0}, author={1}, license={2}, price={3}, desc={4}, logo={5}, filename={6}, version={7}, expires={8}, status={9}, updateurl={10}, collectionId={11}]", name, author, license, price, desc, logo, filename, version, expires, status, updateurl, collectionId);
        }
    }

    [Serializable]
    [XmlRoot("StyleCollectionList")]
    public class StyleCollectionList
    {
        public StyleCollectionList() { }

        [XmlArray("AvailableCollections")]
        [XmlArrayItem("Collection", typeof(Collection))]
        public Collection[] col { get; set; }

        [XmlIgnore]
        public List<Collection> colList
        {
            get
            {
                // Each read builds a new list copied from the array, so adding to it leaves col
                // unchanged.
                return (col != null) ? new List<Collection>(col) : null;
            }
        }
    }
}
