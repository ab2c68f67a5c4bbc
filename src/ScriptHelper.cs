/*
 * Drives Word through AppleScript. Each method builds a script as text, places most caller strings
 * into it after EscapeSpecialCharacters has escaped them for a quoted AppleScript literal, runs it
 * through one of the AppDelegate's ExecuteAppleScriptWith...Return methods, and turns the answer
 * into C# values. Queries read document state, counts, paragraph offsets and text, deleted
 * revisions, hyperlinks and paths, while commands replace text in ranges, move the selection, add
 * or remove bookmarks and comments, and switch view flags. List answers arrive as the printed text
 * of an NSAppleEventDescriptor, which chains of string replacements reshape into JSON for Json.NET
 * to read into WordParagraph, HyperlinkObject, DeletionObject or plain lists. The class keeps no
 * state between calls, and most methods catch exceptions, write an [ERROR] line to the console and
 * return a default such as an empty string, -1, 0, false or an empty list.
 */
using Monobjc;
using Monobjc.AppKit;
using Monobjc.Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;


namespace StyleGuard {
    /// <summary>
    /// Has no fields, so each call reads Word's state afresh. The offsets passed in and handed back
    /// are the values Word gives for start of content and end of content, and most scripts act only
    /// when an active document exists.
    /// </summary>
    public static class ScriptHelper {
        /// <summary>
        /// Makes text fit inside a double-quoted AppleScript string by doubling each backslash and
        /// then putting a backslash before each double quote. The order matters: escaping the
        /// quotes first would let the backslash pass double the backslashes just added. Example:
        /// a"b\c becomes a\"b\\c. Null comes back as null, which checkAndAddBookmarkToWord relies
        /// on when it tests expectedText after escaping it.
        /// </summary>
        public static string EscapeSpecialCharacters (string stringValue)
        {
            string retVal = stringValue;
            if (stringValue != null) {
                retVal = stringValue.Replace ("\\", "\\\\");
                retVal = retVal.Replace ("\"", "\\\"");
            }
            return retVal;
        }

        /// <summary>
        /// The script's try block turns any error inside the Word tell block into false, so true
        /// results only when Word reports that an active document exists.
        /// </summary>
        public static bool IsWordDocActive(AppDelegate app)
        {
            return app.ExecuteAppleScriptWithBoolReturn("try\n" +
                   "tell application \"Microsoft Word\" \n" +
                   "exists active document\n" +
                   "end tell\n" +
                   "on error\n" +
                   "false\n" +
                   "end try", true);
        }

        /// <summary>
        /// The result is a bit mask. It is -1 when there is no active document, 0 when the script fails.
        /// Otherwise 0 plus: 1 if the document is protected, 2 if tracking is on, 4 if the view
        /// shows the original, and 8 if revisions and comments are hidden. Bits 4 and 8 are checked
        /// only when revisions exist. Example: protected with tracking on gives 3.
        /// </summary>
        public static int GetDocumentProperties (AppDelegate app)
        {
            // Stays -1 when the script call throws, because TryParse is never reached then. When
            // the call returns text that is not an integer, TryParse sets it to 0.
            int ret = -1;
            try {
                // The script builds the mask itself. rValue starts at -1, becomes 0 once a
                // document exists, and the view checks run only when an active window and its view
                // exist, so a document without a window can add at most 1 and 2.
                string res = app.ExecuteAppleScriptWithStringReturn ("set rValue to -1\n" +
                    "\ttry\n" +
                    "tell application \"Microsoft Word\"\n" +
                    "\tif (exists active document) then\n" +
                    "set rValue to 0\n" +
                    "if (protection type of active document is not no document protection) then\n" +
                    "set rValue to rValue + 1\n" +
                    "end if\n" +
                    "\tif (track revisions of active document) then\n" +
                    "\tset rValue to rValue + 2\n" +
                    "\tend if\n" +
                    "set nRevisions to count revisions of active document\n" +
                    "if (nRevisions is greater than 0) then\n" +
                    "\tif (exists active window) then\n" +
                    "if (exists view of active window) then\n" +
                    "\tif (revisions view of view of active window is equal to revisions view original) then\n" +
                    "\tset rValue to rValue + 4\n" +
                    "end if\n" +
                    "\tif (show revisions and comments of view of active window is not equal to true) then\n" +
                    "set rValue to rValue + 8\n" +
                    "end if\n" +
                    "end if\n" +
                    "\tend if\n" +
                    "\tend if\n" +
                    "\tend if\n" +
                    "\tend tell\n" +
                    "\tend try\n" +
                    "rValue", true);
                int.TryParse (res, out ret);
            } catch (Exception ex) {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to get document properties. " + ex.Message);

            }
            return ret;
        }

        public static string GetTextFromWord(AppDelegate app)
        {
            // This is what the caller gets when the script call throws.
            string retVal = string.Empty;
            try {
                // Returns the content of the whole document's text object as one string. Any Word
                // error inside the script is swallowed by its try block rather than thrown here.
                retVal = app.ExecuteAppleScriptWithStringReturn("try\n" +
                "tell application \"Microsoft Word\"\n" +
                  "if (exists active document) then\n" +
                  "content of text object of active document\n" +
                  "end if\n" +
                  "end tell\n" +
                  "end try", true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to fetch Word document text. " + ex.Message);

            }
            return retVal;
        }

        public static void SetApplicationVisibility(AppDelegate app, bool visible)
        {
            // ToString on the bool gives True or False, which AppleScript reads as its boolean
            // constants. The process existence check keeps the script from addressing a process
            // that is not running.
            string script = string.Format("tell application \"System Events\"\n" +
                "if (exists process \"StyleGuard\") then\n" +
                "set visible of process \"StyleGuard\" to {0}\n" +
                "end if\n" +
            "end tell", visible.ToString ());
            try {
                app.ExecuteAppleScriptWithVoidReturn (script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to set Mac StyleGuard application visibility. " + ex.Message);
            }
        }

        /// <summary>
        /// Returns -1 when there is no active document, and 0 when the script fails or the output is
        /// not an integer.
        /// </summary>
        public static int GetDocumentWordCount (AppDelegate app)
        {
            // Preset to -1 so that a thrown call still leaves TryParse a number to read.
            string retVal = "-1";
            try {
                // compute statistics runs without a statistic argument and its result is handed
                // back as n. n stays -1 when there is no active document or when Word raises an
                // error inside the try block.
                retVal = app.ExecuteAppleScriptWithStringReturn ("set n to -1\n" +
                    "try\n" +
                    "tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "set n to compute statistics of active document\n" +
                    "end if\n" +
                    "end tell\n" +
                    "end try\n" +
                    "n", true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to fetch Word document word count. " + ex.Message);

            }
            // TryParse replaces the -1 with 0 when the text is not an integer. So -1 comes back
            // only when the script itself yielded -1 or when the call threw.
            int word_count = -1;
            int.TryParse (retVal, out word_count);
            return word_count;
        }

        public static int GetDocumentParaCount (AppDelegate app)
        {
            string retVal = "-1";
            try {
                // The text object is compared with missing value before counting, so a document
                // whose text object is missing leaves n at -1 just as a missing document does.
                retVal = app.ExecuteAppleScriptWithStringReturn ("set n to -1\n" +
                    "try\n" +
                    "tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "set textObject to text object of active document\n" +
                    "if (not missing value is textObject) then\n" +
                    "set n to count paragraphs of textObject\n" +
                    "end if\n" +
                    "end if\n" +
                    "end tell\n" +
                    "end try\n" +
                    "n", true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to fetch Word document paragraph count. " + ex.Message);

            }
            // The parse rule matches the word count: -1 survives only from the script or from a
            // thrown call, and non-numeric text becomes 0.
            int num_paras = -1;
            int.TryParse (retVal, out num_paras);
            return num_paras;
        }

        public static bool IsDocumentProtected(AppDelegate app)
        {
            string retVal = "false";
            try
            {
                // The script yields the result of the protection comparison, or false when there
                // is no document or Word raises an error.
                retVal = app.ExecuteAppleScriptWithStringReturn("set p to false\n" +
                    "try\n" +
                    "tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "set p to protection type of active document is not no document protection\n" +
                    "end if\n" +
                    "end tell\n" +
                    "end try\n" +
                    "p", true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to find the Word document protection level. " + ex.Message);

            }
            bool is_protected = false;
            // bool.TryParse ignores case, so both true and True from the script count. Any other
            // text, and a thrown call, leave the result false.
            bool.TryParse(retVal, out is_protected);
            return is_protected;
        }

        public static int GetDocumentCharCount (AppDelegate app)
        {
            string retVal = "-1";
            try {
                // Counts the characters of the active document, with the same -1 default as the
                // other count scripts. At the C# side, text that is not an integer becomes 0.
                retVal = app.ExecuteAppleScriptWithStringReturn ("set n to -1\n" +
                    "try\n" +
                    "tell application \"Microsoft Word\" \n" +
                    "if (exists active document) then\n" +
                    "set n to count of characters of active document\n" +
                    "end if\n" +
                    "end tell\n" +
                    "end try\n" +
                    "n", true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to fetch Word document character-count. " + ex.Message);
            }
            int char_count = -1;
            int.TryParse (retVal, out char_count);
            return char_count;
        }

        public static string GetParaStartEndFromWord(AppDelegate app)
        {
            string retVal = string.Empty;
            // Builds a semicolon-separated list holding each paragraph's start offset, and appends
            // the end offset of the last paragraph when the loop reaches it. Example: three
            // paragraphs starting at 0, 10 and 25, with the last ending at 40, give "0;10;25;40;",
            // trailing semicolon included, so the list holds one value more than there are
            // paragraphs. The result stays empty when there is no document, when the text object
            // is missing, or when Word raises an error inside the try block.
            string script = "set paraStartEnd to \"\"\n" +
              "try\n" +
              "\t" + "tell application \"Microsoft Word\"\n" +
              "\t" + "if (exists active document) then\n" +
              "set textObject to text object of active document\n" +
              "if (not missing value is textObject) then\n" +
              "set countPara to count paragraphs of textObject\n" +
              "repeat with j from 1 to countPara\n" +
              "set para to paragraph j of textObject\n" +
              "set pstart to start of content of text object of para\n" +
              "set paraStartEnd to paraStartEnd & pstart & \";\"\n" +
              "if (j = countPara) then\n" +
              "set pend to end of content of text object of para\n" +
              "set paraStartEnd to paraStartEnd & pend & \";\"\n" +
              "end if\n" +
              "end repeat\n" +
              "end if\n" +
              "end if\n" +
              "end tell\n" +
              "end try\n" +
              "paraStartEnd";
            try {
                retVal = app.ExecuteAppleScriptWithStringReturn (script, true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to update text in Word document. " + ex.Message);

            }
            return retVal;
        }

        public static string GetParaStartEndFromWord(AppDelegate app, int index)
        {
            string retVal = string.Empty;
            // If index goes out from bounds, our script returns an empty string
            // (this may normally happen if the document is just created, or in
            // other corner cases).
            string script = string.Format(
              "set paraStartEnd to \"\"\n" +
              "try\n" +
              "tell application \"Microsoft Word\"\n" +
              "if (exists active document) then\n" +
              "set pstart to start of content of text object of paragraph {0} of text object of active document\n" +
              "set pend to end of content of text object of paragraph {0} of text object of active document\n" +
              "set paraStartEnd to \"\" & pstart & \";\" & pend\n" +
              "end if\n" +
              "end tell\n" +
              "end try\n" +
              "paraStartEnd", index);
            try
            {
                retVal = app.ExecuteAppleScriptWithStringReturn(script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to get paragraph start and end in Word document. " + ex.Message);

            }
            return retVal;
        }

        /// <summary>
        /// Target type for Json.NET when paragraph records are reshaped into JSON. The script
        /// records use the keys n, s, e and t, and these match the property names. s and e come
        /// from start and end of content, t from the content text, and n from the running paragraph
        /// number the script assigns.
        /// </summary>
        public class WordParagraph
        {
            public WordParagraph ()
            {
            }
            public int n
            {
                get;
                set;
            }
            public int s
            {
                get;
                set;
            }
            public int e
            {
                get;
                set;
            }
            public string t
            {
                get;
                set;
            }
            /// <summary>
            /// Formats all four properties for logging. t is printed exactly as it is, including
            /// any line breaks it holds.
            /// </summary>
            public override string ToString()
            {
                return string.Format("WordParagraph: n = {0}, s = {1}, e = {2}, t = {3}", n, s, e, t);
            }
        }
        public static IList<WordParagraph> GetParaTextFromWord (AppDelegate app)
        {
            // Starts empty and is replaced only when the script returns non-empty text that
            // deserializes. A thrown call or a failed parse therefore leaves the caller with an
            // empty list.
            IList<WordParagraph> retVal = new List<WordParagraph> ();
            try {
                //Microsoft Word HANGS for huge documents when we ask for all paragraphs or all text.
                //So, do them in batches.
                string script = "set listPara to {}\n" +
                    "try\n" + "\t" + "tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "set max to end of content of text object\n" +
                    "set i to 1\n" +
                    "set rangeStart to 0\n" +
                    "set rangeEnd to 2000\n" +
                    "if (rangeEnd > max) then set rangeEnd to max\n" +
                    "repeat\n" +
                    "set theRange to create range start rangeStart end rangeEnd\n" +
                    "set allParas to every paragraph of theRange\n" +
                    "repeat with para in allParas\n" +
                    "set pstart to start of content of text object of para\n" +
                    "set pend to end of content of text object of para\n" +
                    "set ptext to content of text object of para\n" +
                    "if (1 < (length of ptext)) then\n" +
                    "copy {n:i, s:pstart, e:pend, t:ptext} to the end of listPara\n" +
                    "end if\n" +
                    "set i to i + 1\n" +
                    "end repeat\n" +
                    "if rangeEnd = max then exit repeat\n" +
                    "set rangeStart to pend\n" +
                    "set rangeEnd to rangeStart + 2000\n" +
                    "if rangeEnd > max then\n" +
                    "set rangeEnd to max\n" +
                    "end if\n" +
                    "end repeat\n" +
                    "end tell\n" +
                    "end if\n" +
                    "end tell\n" +
                    "end try\n" +
                    "listPara";
                string txt = app.ExecuteAppleScriptWithStringReturn (script, false);
                // Make the MS Word output match the older Diplomat file representation style (i.e. not JSON).
                if (!string.IsNullOrEmpty (txt)) {
                    StringBuilder sb = new StringBuilder (txt);
                    // Drops the closing > of the descriptor text before the other patterns run.
                    sb.Remove (sb.Length - 1, 1);
                    sb.Replace ("<NSAppleEventDescriptor: ", string.Empty);
                    sb.Replace ("'utxt'(\"n\"),", "\"n\":");
                    sb.Replace ("'utxt'(\"s\"),", "\"s\":");
                    sb.Replace ("'utxt'(\"e\"),", "\"e\":");
                    // The text value loses its 'utxt'( wrapper here. The matching ") ] } on the
                    // next line becomes " } }, closing both the string and the record.
                    sb.Replace ("'utxt'(\"t\"), 'utxt'(\"", "\"t\":\"");
                    sb.Replace ("\") ] }", "\" } }");
                    // Turns the opening [ of each record's user-field list into {, so that it
                    // pairs with the } produced on the line above.
                    sb.Replace ("{ 'usrf':[ \"", "{ 'usrf':{ \"");
                    sb.Replace ("'usrf'", "\"usrf\"");
                    // Raw CR and LF characters are dropped before the merging patterns below,
                    // which are written with single spaces and no line breaks.
                    sb.Replace ("\r\n", string.Empty).Replace ("\n", string.Empty).Replace ("\r", string.Empty);
                    // Merges record boundaries: a record's extra closing brace and the next
                    // record's usrf wrapper collapse into a plain ", {". The next two lines strip
                    // the leftover wrapper brace at the end and the wrapper opening at the start
                    // of the array.
                    sb.Replace (" }, { \"usrf\":{", ", {");
                    sb.Replace ("\" } } ]", "\" } ]");
                    sb.Replace ("[ { \"usrf\":{", "[ {");
                    txt = sb.ToString ();
                    retVal = JsonConvert.DeserializeObject<IList<WordParagraph>> (txt);
                    // Drops one trailing character with code 7 from each t. The script only adds
                    // texts longer than one character, so the last-index lookup always has a
                    // character to read for records that came from the script.
                    for (int i = 0; i < retVal.Count; i++) {
                        if (retVal [i].t [retVal [i].t.Length - 1] == (char)7) {
                            retVal [i].t = retVal [i].t.Substring (0, retVal [i].t.Length - 1);
                        }
                    }
                }
            } catch (Exception ex)
            {
                Console.WriteLine ("[ERROR] Error in AppleScript: unable to fetch Word document paragraph text list. Error: {0}", ex.Message);

            }
            return retVal;
        }

        /// <summary>
        /// Reads one paragraph by its 1-based index as a single record whose n is the index itself.
        /// Unlike the list overload, this method has no try block, so errors from the script call,
        /// the JSON parse or the character-7 check reach the caller.
        /// </summary>
        public static WordParagraph GetParaTextFromWord (AppDelegate app, int index)
        {
            WordParagraph retVal = new WordParagraph ();
            // Doubled braces in the format string produce the literal braces of the AppleScript
            // record.
            string script = string.Format (
                                "try\n" +
                "tell application \"Microsoft Word\"\n" +
                "if (exists active document) then\n" +
                "tell text object of active document\n" +
                "set pstart to start of content of text object of paragraph {0}\n" +
                "set pend to end of content of text object of paragraph {0}\n" +
                "set ptext to content of text object of paragraph {0}\n" +
                "end tell\n" +
                "set newpara to {{n:{0}, s:pstart, e:pend, t:ptext}}\n" +
                "end if\n" +
                "end tell\n" +
                "end try\n" +
                "newpara", index);
            string txt = app.ExecuteAppleScriptWithStringReturn(script, true);
            // An empty or "{}" result means no paragraph, so the reshaping is skipped for it.
            if (!string.IsNullOrEmpty(txt) && txt.CompareTo("{}") != 0) {
                StringBuilder sb = new StringBuilder (txt);
                // Make output similar to diplomat file representation. i.e. not-quite-json
                sb.Remove (sb.Length - 1, 1);                // remove the last '>'
                sb.Replace ("<NSAppleEventDescriptor: ", string.Empty);
                sb.Replace ("'utxt'(\"n\"),", "\"n\":");
                sb.Replace ("'utxt'(\"s\"),", "\"s\":");
                sb.Replace ("'utxt'(\"e\"),", "\"e\":");
                sb.Replace ("'utxt'(\"t\"), 'utxt'(\"", "\"t\":\"");
                sb.Replace ("\") ] }", "\" } }");
                sb.Replace ("{ 'usrf':[ \"", "{ 'usrf':{ \"");
                sb.Replace ("'usrf'", "\"usrf\"");
                sb.Replace ("\r\n", string.Empty).Replace ("\n", string.Empty).Replace ("\r", string.Empty);
                // With a single record there is nothing to merge, so the usrf wrapper is removed
                // directly and its doubled closing brace is cut to one. Example: { "usrf":{ "n":
                // 2, ... } } becomes { "n": 2, ... }.
                sb.Replace ("{ \"usrf\":{", "{");
                sb.Replace ("} }", "}");
                txt = sb.ToString ();
            }
            retVal = JsonConvert.DeserializeObject<WordParagraph> (txt);
            if (retVal.t [retVal.t.Length - 1] == (char)7) {
                retVal.t = retVal.t.Substring (0, retVal.t.Length - 1);
            }
            return retVal;
        }

        public static void UpdateTextInWord(AppDelegate app, int startUpdateRange, int endUpdateRange, string replacement)
        {
            // The replacement is escaped before formatting so that quotes and backslashes survive
            // inside the AppleScript string. The offsets go in unchanged, and the range's content
            // is replaced whatever it currently holds.
            replacement = EscapeSpecialCharacters (replacement);
            string script = string.Format("tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "set theRange to create range start {0} end {1}\n" +
                    "set content of theRange to \"{2}\"\n" +
                    "end tell\n" +
                "end if\n" +
            "end tell", startUpdateRange, endUpdateRange, replacement);
            try {
                app.ExecuteAppleScriptWithVoidReturn (script, true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to update text in Word document. " + ex.Message);
            }
        }

        /// <summary>
        /// Applies count guarded replacements in one script run. Each range is replaced only if its
        /// current content equals the matching original. After each step, the change in the
        /// document's character count is appended to listDelta, so the returned list has one delta
        /// per edit, with 0 for an edit that was skipped. The edits run in array order and later
        /// offsets are not shifted, so each start and end must fit the document as it stands after
        /// the edits before it. The arrays need at least count entries.
        /// </summary>
        public static List<int> UpdateMultiTextInWord (AppDelegate app, int count, int[] startUpdateRange, int[] endUpdateRange,
                                                       string[] original, string[] replacement, int curMatchIndex)
        {
            // listDelta is set before the first edit, and n holds the character count that the
            // first delta is measured from.
            StringBuilder sb = new StringBuilder (2048);
            sb.Append ("tell application \"Microsoft Word\"\n" +
              "if (exists active document) then\n" +
              "tell active document\n" +
              "set listDelta to {}\n" +
                "set n to count of characters");
            for (int i = 0; i < count; ++i) {
                string original_escaped = EscapeSpecialCharacters (original [i]);
                string replacement_escaped = EscapeSpecialCharacters (replacement [i]);
                sb.AppendFormat ("\n" +
                    "set theRange to create range start {0} end {1}\n" +
                    "if (content of theRange is \"{2}\") then\n" +
                    "set content of theRange to \"{3}\"\n" +
                    "end if",
                               startUpdateRange [i], endUpdateRange [i], original_escaped, replacement_escaped);
                // Measures this edit's effect. nTmp - n is positive when the replacement added
                // characters, and n then moves to nTmp so that the next delta covers only the next
                // edit.
                sb.Append ("\n" +
                    "set nTmp to count of characters\n" +
                    "set d to nTmp - n\n" +
                    "set n to nTmp\n" +
                    "copy {d} to the end of listDelta");
            }

            // Example: count 3, curMatchIndex 0, start 50, original "colour", replacement "color"
            // gives 50 + (3 - 0 - 1) * (5 - 6) = 48. The selection is then set from 48 to 48 + 5 +
            // 1 = 54, and a find for "color" runs on it. These index reads sit outside the try
            // block, so an out-of-range curMatchIndex throws to the caller.
            int newMatchStart = startUpdateRange [curMatchIndex] + (count - curMatchIndex - 1) * (replacement [curMatchIndex].Length - original [curMatchIndex].Length);
            sb.AppendFormat ("\n" +
              "set selection start of selection of active window to {0}\n" +
              "set selection end of selection of active window to {1}\n" +
              "execute find find object of selection of active window find text \"{2}\"", newMatchStart, newMatchStart + replacement [curMatchIndex].Length + 1, EscapeSpecialCharacters (replacement [curMatchIndex]));
            sb.Append ("\n" +
              "end tell\n" +
              "end if\n" +
              "end tell\n" +
              "listDelta");
            List<int> result = new List<int> ();
            try {
                string deltaListText = app.ExecuteAppleScriptWithStringReturn (sb.ToString (), true);
                // Example: [ [ 3 ], [ -2 ] ]> loses its prefix, has its inner list boundaries
                // merged and its tail closed, and becomes [ 3,-2 ] for Json.NET. A single edit
                // gives [ [ 3 ] ]>, which becomes [ 3 ].
                if (!string.IsNullOrEmpty (deltaListText)) {
                    sb = new StringBuilder (deltaListText);
                    sb.Replace ("<NSAppleEventDescriptor: [ ", "");
                    sb.Replace (" ], [", ",");
                    sb.Replace ("] ]>", "]");
                    deltaListText = sb.ToString ();
                    result = JsonConvert.DeserializeObject<List<int>> (deltaListText);
                }
            } catch (Exception ex)
            {
                Console.WriteLine ("[ERROR] Error in AppleScript: unable to update text in Word document. " + ex.Message);
            }
            return result;
        }

        public static void CheckAndUpdateTextInWord(AppDelegate app, int startUpdateRange, int endUpdateRange, string original, string replacement)
        {
            // Both strings are escaped. The script reads the range's current content and replaces
            // it only when it equals original, using AppleScript's default text comparison because
            // there is no considering case block. The method returns nothing either way.
            original = EscapeSpecialCharacters (original);
            replacement = EscapeSpecialCharacters (replacement);
            string script = string.Format("tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "set theRange to create range start {0} end {1}\n" +
                    "set original to get content of theRange\n" +
                    "if (original = \"{2}\")\n" +
                    "set content of theRange to \"{3}\"\n" +
                    "end if\n" +
                    "end tell\n" +
                "end if\n" +
            "end tell", startUpdateRange, endUpdateRange, original, replacement);
            try
            {
                app.ExecuteAppleScriptWithVoidReturn(script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to check and update text in Word document. " + ex.Message);
            }
        }

        public static string GetTextInWord(AppDelegate app, int startRange, int endRange)
        {
            string txt = string.Empty;
            try {
                // Builds the range from the two offsets and yields its content as the script's
                // result.
                string script = string.Format ("tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "set theRange to create range start {0} end {1}\n" +
                    "get content of theRange\n" +
                    "end tell\n" +
                    "end if\n" +
                    "end tell", startRange, endRange);
                txt = app.ExecuteAppleScriptWithStringReturn (script, true);
            } catch (Exception ex)
            {
                Console.WriteLine ("[ERROR] Error in AppleScript: unable to fetch text in Word document. " + ex.Message);

            }
            // Null from the call becomes an empty string, and a thrown call also leaves txt empty,
            // so the caller always receives a non-null string.
            return txt == null ? string.Empty : txt;
        }

        public static int GetSelectionEndPosition(AppDelegate app)
        {
            string txt = "0";
            try
            {
                // Yields the selection start offset of the active window's selection. 0 comes back
                // when the call throws or when the returned text is not an integer.
                string script = "tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "selection start of selection of active window\n" +
                    "end if\n" +
                    "end tell";
                txt = app.ExecuteAppleScriptWithStringReturn(script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to selection end position from Word document. " + ex.Message);

            }
            int position = 0;
            int.TryParse(txt, out position);
            return position;
        }

        public static void Highlight(AppDelegate app, int start, int end, string text)
        {
          try
          {
              // Sets the selection from start to end + 1 and then runs a forward find for the
              // escaped text on it. Example: start 10 and end 14 set the selection from 10 to 15
              // before the find. The catch logs the two offsets, not the exception message.
              string script = string.Format("tell application \"Microsoft Word\"\n" +
                  "if (exists active document) then\n" +
                  "set selection start of selection of active window to {0}\n" +
                  "set selection end of selection of active window to {1}\n" +
                  "execute find find object of selection of active window find text \"{2}\" with match forward\n" +
                  "end if\n" +
                  "end tell", start, end + 1, EscapeSpecialCharacters(text));
              app.ExecuteAppleScriptWithVoidReturn(script, true);
          }
          catch (Exception)
          {
              Console.WriteLine(string.Format("[ERROR] Error in AppleScript: unable to set selection to ({0}, {1}).", start, end));
          }
        }

        public static void SetCursorAtEndOfRangeInWord(AppDelegate app, int startUpdateRange, int endUpdateRange)
        {
            // The two offsets go straight into create range, as in the text update methods, and
            // move end of range is then applied to that range.
            string script = string.Format("tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "set theRange to create range start {0} end {1}\n" +
                    "move end of range theRange\n" +
                    "end tell\n" +
                "end if\n" +
            "end tell", startUpdateRange, endUpdateRange);
            try {
                app.ExecuteAppleScriptWithVoidReturn (script, true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to set cursor position in Word document. " + ex.Message);

            }
        }

        public static void SelectRangeInWord(AppDelegate app, int startUpdateRange, int endUpdateRange)
        {
            // Makes the range the document's selection through select. Highlight and
            // UpdateMultiTextInWord instead set selection start and end on the active window.
            string script = string.Format("tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "set theRange to create range start {0} end {1}\n" +
                    "select theRange\n" +
                    "end tell\n" +
                "end if\n" +
            "end tell", startUpdateRange, endUpdateRange);
            try {
                app.ExecuteAppleScriptWithVoidReturn (script, true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to select word range in Word document. " + ex.Message);

            }
        }

        public static bool checkBookmarksVisible (AppDelegate app)
        {
            // Reads the show bookmarks flag of the active window's view.
            string showScript = "tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "show bookmarks of view of active window\n" +
                    "end tell\n" +
                "end if\n" +
            "end tell";
            string result = "false";
            try {
                result = app.ExecuteAppleScriptWithStringReturn (showScript, true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to check if bookmarks are enabled in Word document. " + ex.Message);

            }
            bool visible = false;
            // bool.TryParse gives false for no document, for a thrown call and for any text other
            // than a boolean.
            bool.TryParse (result, out visible);
            return visible;
        }

        public static bool checkCommentsVisible (AppDelegate app)
        {
            // Reads the show comments flag of the active window's view, parsed by the same rule as
            // checkBookmarksVisible.
            string showScript = "tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "show comments of view of active window\n" +
                    "end tell\n" +
                "end if\n" +
            "end tell";
            string result = "false";
            try {
                result = app.ExecuteAppleScriptWithStringReturn (showScript, true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to check if bookmarks are enabled in Word document. " + ex.Message);

            }
            bool visible = false;
            bool.TryParse (result, out visible);
            return visible;
        }

        public static void selectBookmark (AppDelegate app, string name)
        {
            name = EscapeSpecialCharacters (name);
            // The escaped name goes into a bookmark reference. Unlike the remove methods, this
            // script does not check that the bookmark exists before selecting it.
            string script = string.Format ("tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "select bookmark \"{0}\" of active document\n" +
                    "end if\n" +
                "end tell", name);
            try {
                app.ExecuteAppleScriptWithVoidReturn (script, true);
            } catch (Exception ex)
            {
                Console.WriteLine ("[ERROR] Error in AppleScript: unable to select bookmark in Word document. " + ex.Message);

            }
        }

        /// <summary>
        /// When expectedText is given, placeholders 5 and 6 wrap the whole tell block in
        /// considering case, placeholder 3 inserts a range check after the then of the first if,
        /// and placeholder 4 adds the end if that closes it. The bookmark is then made only when
        /// the range text equals expectedText exactly, case included. With expectedText null all
        /// four are empty, and the script acts like addBookmarkToWord except that it tests the
        /// document's text for missing value instead of testing that the document exists.
        /// </summary>
        public static void checkAndAddBookmarkToWord(AppDelegate app, string name, int start, int length, string expectedText)
        {
            name = EscapeSpecialCharacters (name);
            expectedText = EscapeSpecialCharacters (expectedText);
            // Example: start 100 with length 5 gives end 105, which bounds both the text check and
            // the bookmark.
            int end = start + length;
            try {
                string textCheckOpening = string.Empty;
                if (expectedText != null) {
                    textCheckOpening = string.Format ("\n" +
                        "set isSameText to true\n" +
                        "tell active document\n" +
                        "set theRange to create range start {0} end {1}\n" +
                        "set isSameText to (content of theRange is equal to \"{2}\")\n" +
                        "end tell\n" +
                        "if (isSameText)", start, end, expectedText);
                }
                // A bookmark is made unless one with this name already exists with exactly this
                // start and end. An existing bookmark of the same name but with other bounds does
                // not block make new bookmark.
                string script = string.Format ("{5}\ntell application \"Microsoft Word\"\n" +
                    "if (not missing value is content of text object of active document) then{3}\n" +
                    "if not ((exists bookmark \"{0}\" of active document) and start of bookmark of bookmark \"{0}\" of active document = {1} and  end of bookmark of bookmark \"{0}\" of active document = {2})\n" +
                    "make new bookmark at active document with properties {{name:\"{0}\", start of bookmark:{1}, end of bookmark:{2}}}\n" +
                    "end if\n" +
                    "end if{4}\n" +
                    "end tell{6}", name, start, end, textCheckOpening, (expectedText != null) ? "\n" +
                    "end if" : string.Empty, (expectedText != null) ? "\n" +
                                 "considering case" : string.Empty, (expectedText != null) ? "\n" +
                                 "end considering" : string.Empty
                    );
                app.ExecuteAppleScriptWithVoidReturn(script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to check and add bookmark in Word document. " + ex.Message);

            }
        }

        public static void addBookmarkToWord(AppDelegate app, string name, int start, int length)
        {
            name = EscapeSpecialCharacters (name);
            int end = start + length;
            // Uses the same end arithmetic and the same name-and-bounds guard as
            // checkAndAddBookmarkToWord, without the text comparison or the case handling.
            string script = string.Format("tell application \"Microsoft Word\"\n" +
                "if (exists active document) then\n" +
                    "if not ((exists bookmark \"{0}\" of active document) and start of bookmark of bookmark \"{0}\" of active document = {1} and  end of bookmark of bookmark \"{0}\" of active document = {2})\n" +
                    "make new bookmark at active document with properties {{name:\"{0}\", start of bookmark:{1}, end of bookmark:{2}}}\n" +
                    "end if\n" +
                "end if\n" +
            "end tell", name, start, end);
            try {
                app.ExecuteAppleScriptWithVoidReturn (script, true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to add bookmark in Word document. " + ex.Message);

            }
        }

        public static List<string> GetOpenDocumentList(AppDelegate app)
        {
            List<string> documentList = new List<string>();
            string strDocList = null;
            try
            {
                // Asks for the path of the document of each Word window, so the list follows the
                // windows rather than a separate document list.
                strDocList = app.ExecuteAppleScriptWithStringReturn("tell application \"Microsoft Word\"\n" +
                "path of documents of windows\n" +
                "end tell", true);
                // Nothing, and the text missing value, both give an empty list. A thrown call or a
                // failed parse also leaves the empty list created above.
                if (!string.IsNullOrEmpty(strDocList) && strDocList != "missing value")
                {
                    StringBuilder sb = new StringBuilder(strDocList);

                    // AppleScript returns a list as an NSAppleEventDescriptor.
                    // We want to retrieve the string list out of it. This is not a
                    // universal transformation; it relies on knowing exactly how the
                    // script has been written on the AppleScript side.
                    sb.Replace("<NSAppleEventDescriptor: [ 'utxt'(","[");
                    // Example: <NSAppleEventDescriptor: [ 'utxt'("A"), 'utxt'("B") ]> becomes
                    // ["A","B") ]> after the opening and separator patterns, and ["A","B"] after
                    // the closing pattern.
                    sb.Replace("), 'utxt'(",",");
                    sb.Replace(") ]>","]"); // the last closing brakcet may or may not be there, seems to depend on the platform...
                    // Catches a closing that has no trailing >. It runs after the ) ]> pattern, so
                    // the fuller form is handled first.
                    sb.Replace(") ]","]");
                    strDocList = sb.ToString();

                    documentList = JsonConvert.DeserializeObject<List<string>>(strDocList);
                }
                else
                {
                    documentList = new List<string>();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to get list of open Word documents.\n" +
                    "+++strDocList: -->{0}<--\n\n{1}", strDocList, ex.Message);
            }
            return documentList;
        }

        public static void removeBookmarkFromWord(AppDelegate app, string name)
        {
            name = EscapeSpecialCharacters (name);
            // Both existence tests sit in one condition, so delete runs only when the active
            // document and the named bookmark both exist.
            string script = string.Format("tell application \"Microsoft Word\"\n" +
                "if ((exists active document) and (exists bookmark \"{0}\" of active document)) then\n" +
                "delete bookmark \"{0}\" of active document\n" +
                "end if\n" +
            "end tell", name);
            try {
                app.ExecuteAppleScriptWithVoidReturn (script, true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to remove bookmark from currently active Word document. " + ex.Message);

            }
        }

        /// <summary>
        /// This function "removes" a "named" bookmark from a specified Microsft Word document.
        /// If only the bookmark is specified, it will remove the bookmark from the currently active document.
        /// 
        /// <param name="app">A reference to the current app object so we can access
        /// the ExecuteAppleScriptWithVoidReturn function. Synonymous with "this" in
        /// the app.</param>
        /// <param name="document">The name of the currently opened document from which to remove the named bookmark.  If null or empty, the active document is used.</param>
        /// <param name="bookmark">The name of a bookmark to remove.</param>
        /// /// </summary>
        public static void removeBookmarkFromWordDocument(AppDelegate app, string document, string bookmark)
        {
            bookmark = EscapeSpecialCharacters (bookmark);

            // Trying to delete nonexistent bookmark causes script errors that we cannot catch.
            // Therefore, we check for existence of window, then existence of document, then 
            // existence of bookmark in document before trying to delete it.
            string script = null;
            // document is escaped only when present. It is matched against a window name, and the
            // bookmark is deleted from that window's document.
            if (!string.IsNullOrEmpty (document))
            {
              document = EscapeSpecialCharacters (document);

                // Document specified.
                script = string.Format ("tell application \"Microsoft Word\"\n" +
                    "if ((exists window \"{1}\") and (exists document of window \"{1}\") and (exists bookmark \"{0}\" of document of window \"{1}\")) then\n" +
                    "delete bookmark \"{0}\" of document of window \"{1}\"\n" +
                    "end if\n" +
                    "end tell", bookmark, document);
            }
            else {
                // Document not specified: only remove bookmark from active document, if any.
                script = string.Format ("tell application \"Microsoft Word\"\n" +
                    "if ((exists active document) and (exists bookmark \"{0}\" of active document)) then\n" +
                    "delete bookmark \"{0}\" of active document\n" +
                    "end if\n" +
                    "end tell", bookmark);
            }

            try
            {
                app.ExecuteAppleScriptWithVoidReturn(script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to remove bookmark from Word document. " + ex.Message);

            }
            return;
        }

        /// <summary>
        /// This function sets the visibility of all existing bookmarks.
        /// </summary>
        /// 
        /// <param name="app">A reference to the current app object so we can access
        /// the ExecuteAppleScriptWithVoidReturn function. Synonymous with "this" in
        /// the app.</param>
        /// <param name="visible">If set to <c>true</c> visible.</param>
        public static void SetBookmarksVisbility(AppDelegate app, bool visible)
        {
            // ToString writes True or False into show bookmarks of the active window's view, the
            // same flag that checkBookmarksVisible reads back.
            string script = string.Format("tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "set show bookmarks of view of active window to {0}\n" +
                    "end tell\n" +
                "end if\n" +
            "end tell", visible.ToString());
            try {
                app.ExecuteAppleScriptWithVoidReturn (script, true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to set bookmark visibility in Word document. " + ex.Message);

            }
        }

        /// <summary>
        /// This function sets the visibility of all existing comments.
        /// </summary>
        /// 
        /// <param name="app">A reference to the current app object so we can access
        /// the ExecuteAppleScriptWithVoidReturn function. Synonymous with "this" in
        /// the app.</param>
        /// <param name="visible">If set to <c>true</c> visible.</param>
        public static void SetCommentsVisibility(AppDelegate app, bool visible)
        {
            // Writes True or False into show comments of the active window's view, the flag that
            // checkCommentsVisible reads.
            string script = string.Format("tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "set show comments of view of active window to {0}\n" +
                    "end tell\n" +
                "end if\n" +
            "end tell", visible.ToString());
            try {
                app.ExecuteAppleScriptWithVoidReturn (script, true);
            } catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to set comments visibility in Word document. " + ex.Message);

            }
        }

        /// <summary>
        /// This function adds a comment to the currently opened Microsoft Word document.
        /// </summary>
        /// <param name="comment">The comment to be added.</param>
        /// <param name="start">The start point within the document for the comment.</param>
        /// <param name="length">The length of the range within the document for the comment.</param>
        public static void addCommentToWord(AppDelegate app, string comment, int start, int length)
        {
            // The comment text is escaped and end is start + length, so start 20 with length 4
            // anchors the comment on offsets 20 to 24. Doubled braces produce the literal
            // AppleScript record.
            comment = EscapeSpecialCharacters (comment);
            int end = start + length;
            string script = string.Format("tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "tell active document\n" +
                    "set theRange to create range start {0} end {1}\n" +
                    "make new Word comment at theRange with properties {{comment text:\"{2}\"}}\n" +
                    "end tell\n" +
                "end if\n" +
            "end tell", start, end, comment);
            try
            {
                app.ExecuteAppleScriptWithVoidReturn(script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to add comment in Word document. " + ex.Message);

            }
        }

        /// <summary>
        /// This function allows you to open an existing Microsoft Word Document.
        /// </summary>
        /// 
        /// <param name="app">A reference to the current app object so we can access
        /// the ExecuteAppleScriptWithStringReturn function. Synonymous with "this" in
        /// the app.</param>
        /// 
        /// <returns>Returns the currently selected document as a string without any quotation marks</returns>
        public static string ChooseFile(AppDelegate app)
        {
            // choose file is a standard AppleScript command that shows a file dialog. It does not
            // address Word.
            string script = "choose file";

            // returns currently selected doc as file path

            string txt = string.Empty;

            try
            {
                // Whatever text the call returns is handed back unchanged. txt stays empty when
                // the call throws.
                txt = app.ExecuteAppleScriptWithStringReturn(script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to select word range in Word document. " + ex.Message);
            }
            return txt;
        }

        // Select a folder instead of a file.
        public static string ChooseFolder(AppDelegate app)
        {
            // choose folder is the folder counterpart of choose file. The result follows the same
            // rules as in ChooseFile.
            string script = "choose folder";

            string txt = string.Empty;

            try
            {
                txt = app.ExecuteAppleScriptWithStringReturn(script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to select word range in Word document. " + ex.Message);

            }
            return txt;
        }

        /// <summary>
        /// Searches the descriptor's items, numbered from 1, for the first item whose sub-item
        /// count is even and above zero. It reads that item as alternating keys and values and
        /// stops after it. Example: a first item with 3 sub-items is skipped, and a second with 4
        /// gives keys from sub-items 1 and 3 and values from 2 and 4. Pairs with a null key or
        /// value string are left out, a repeated key keeps its last value, and when no item
        /// qualifies the dictionary comes back empty.
        /// </summary>
        public static NSDictionary ArrayValueOf(NSAppleEventDescriptor descriptor) {
            NSMutableDictionary dict = NSMutableDictionary.Dictionary;

            for (NSInteger i = 1; i <= descriptor.NumberOfItems ; i = i + 1) {
                NSAppleEventDescriptor item = descriptor.DescriptorAtIndex (i);
                NSInteger numOfSubItems = item.NumberOfItems;

                if (numOfSubItems > 0 && numOfSubItems % 2 == 0) {
                    // j runs from 1 to half the sub-item count, so 2j - 1 and 2j address the j-th
                    // key and its value.
                    for (NSUInteger j = (NSUInteger) 1; (int) j <= item.NumberOfItems / 2; j = (NSUInteger) ((int) j + 1)) {
                        NSString key = item.DescriptorAtIndex (2 * (int) j - 1).StringValue;
                        NSString value = item.DescriptorAtIndex (2 * (int) j).StringValue;

                        if (null != key && null != value) {
                            dict.SetObjectForKey (value, key);
                        }
                    }
                    // Only the first qualifying item is read, and later items are ignored even if
                    // they also hold key and value pairs.
                    break;
                }
            }
            return dict;
        }

        public static string GetWordDocPath(AppDelegate app)
        {
            string retVal = string.Empty;
            // Yields the active document's path as text. retVal stays empty when the call throws.
            string script = "tell application \"Microsoft Word\"\n" +
                  "if (exists active document) then\n" +
                  "path of active document\n" +
                  "end if\n" +
                  "end tell";
            try
            {
                retVal = app.ExecuteAppleScriptWithStringReturn(script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to get the path of the currently active Word document. " + ex.Message);

            }
            return retVal;
        }

        public static string GetWordDocName(AppDelegate app, bool isProtected)
        {
            string retVal = string.Empty;
            // Yields the active document's name, following the same rules as GetWordDocPath.
            string script = "tell application \"Microsoft Word\"\n" +
                  "if (exists active document) then\n" +
                  "name of active document\n" +
                  "end if\n" +
                  "end tell";
            try
            {
                retVal = app.ExecuteAppleScriptWithStringReturn(script, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable to get the path of the currently active Word document. " + ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// The script gathers one record per hyperlink with its display text, screen tip, address
        /// and start and end offsets. A missing screen tip becomes an empty string, and links
        /// without both offsets are left out. The printed list is reshaped into JSON for
        /// HyperlinkObject, and the result is never null: an empty list descriptor, a thrown call
        /// and a failed parse all give an empty list.
        /// </summary>
        public static IList<HyperlinkObject> GetHyperlinks (AppDelegate app)
        {
            string retVal = null;
            try
            {
                retVal = app.ExecuteAppleScriptWithStringReturn ("try\n" +
                    "tell application \"Microsoft Word\" \n" +
                    "if (exists active document) then\n" +
                    "set listLinks to {}\n" +
                    "set allLinks to every hyperlink object of text object of active document\n" +
                    "repeat with aLink in allLinks\n" +
                    "\t" + "set ltext to text to display of aLink\n" +
                    "\t" + "set ltip to screen tip of aLink\n" +
                    "\t" + "set laddr to hyperlink address of aLink\n" +
                    "\t" + "set lstart to start of content of text object of aLink\n" +
                    "\t" + "set lend to end of content of text object of aLink\n" +
                    "\t" + "if (ltip is missing value) then\n" +
                    "\t" + "\t" + "set ltip to \"\"\n" +
                    "\t" + "end if\n" +
                    "\t" + "if not (lstart is missing value or lend is missing value) then\n" +
                    "\t" + "\t" + "copy {txt:ltext, tip:ltip, addr:laddr, s:lstart, e:lend} to the end of listLinks\n" +
                    "\t" + "end if\n" +
                    "end repeat\n" +
                    "end if\n" +
                    "end tell\n" +
                    "end try\n" +
                    "listlinks", true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable fetch hyerlinks in the currently active Word document. " + ex.Message);

            }
            IList<HyperlinkObject> links = null;
            // An empty list prints as [  ] with two spaces, and that exact text is treated as no
            // hyperlinks without any parsing.
            if (!string.IsNullOrEmpty (retVal) && retVal.CompareTo ("<NSAppleEventDescriptor: [  ]>") != 0) {
                StringBuilder sb = new StringBuilder (retVal);

                // Make output similar to diplomat file representation. i.e. not-quite-json
                sb.Replace ("<NSAppleEventDescriptor: ", string.Empty);
                sb.Replace ("'utxt'(\"txt\"), 'utxt'(\"", "\"txt\" : \"");
                // The three tip patterns cover a tip printed as a nested text form, as 'msng' and
                // as plain text. The first two become an empty tip, and they run before the
                // plain-text pattern because that pattern is a prefix of the first.
                sb.Replace ("), 'utxt'(\"tip\"), 'utxt'(\"'utxt'(\"tip\"\"", ", \"tip\" : \"\"");
                sb.Replace ("), 'utxt'(\"tip\"), 'msng'", ", \"tip\" : \"\"");
                sb.Replace ("), 'utxt'(\"tip\"), 'utxt'(\"", ", \"tip\" : \"");
                // The address that follows a tip carries a leading ")," and is handled first. The
                // next line then converts the shorter pattern, which is a suffix of this one.
                sb.Replace ("), 'utxt'(\"addr\"), 'utxt'(\"", ", \"addr\" : \"");
                sb.Replace ("'utxt'(\"addr\"), 'utxt'(\"", "\"addr\" : \"");
                sb.Replace ("), 'utxt'(\"s\"),", ", \"s\" : ");
                sb.Replace ("'utxt'(\"e\"),", "\"e\" : ");
                sb.Replace ("\": 'utxt'(\"", "\": \"");
                // Merges record boundaries by dropping the usrf wrapper of each record after the
                // first. The next line removes the wrapper from the first record.
                sb.Replace (" ] }, { 'usrf':[ \"txt\"", " }, { \"txt\"");
                sb.Replace ("[ { 'usrf':[ \"txt\" : \"", "[ { \"txt\" : \"");
                sb.Replace ("\"'utxt'(\"txt\"\"", "\"\"");
                // Closes the last record and the array, removing the descriptor's closing > as
                // well.
                sb.Replace (" ] } ]>", " } ]");
                retVal = sb.ToString ();
                try
                {
                    links = JsonConvert.DeserializeObject<IList<HyperlinkObject>>(retVal);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[ERROR] Hyperlink list string JSON deserialization failed.");
                    Console.WriteLine("[ERROR] Hyperlink -->{0}<--", retVal);
                    Console.WriteLine("[ERROR] {0}", ex.Message);
                }
            }
            if (links == null) {
                links = new List<HyperlinkObject> ();
            }
            return links;
        }

        public static IList<CommentObject> GetComments (AppDelegate app)
        {
            // Runs no script and returns a new empty list on each call.
            return new List<CommentObject> ();
        }

        /// <summary>
        /// Collects deleted-text revisions paragraph by paragraph as start and end offsets,
        /// skipping the paragraph numbers listed in deletionList, and returns them sorted by s. A
        /// revision is not added again when its start equals the start recorded just before it.
        /// Only that adjacent repeat is dropped, so equal starts further apart are kept.
        /// </summary>
        public static IList<DeletionObject> GetDeletions(AppDelegate app, string deletionList)
        {
            string retVal = null;
            try
            {
                // deletionList is spliced in as raw AppleScript text. This string is not passed to
                // string.Format, so {{0}} stays literal and Replace turns it into { + deletionList
                // + }. Example: "3, 7" gives set listParaIgnore to {3, 7}, and paragraphs 3 and 7
                // are skipped, while an empty string gives {} and skips none.
                retVal = app.ExecuteAppleScriptWithStringReturn(("set listParaIgnore to {{0}}\n" +
                  "set listDeletions to {}\n" +
                  " set dstartOld to -1\n" +
                  " try\n" +
                  "\t" + "tell application \"Microsoft Word\"\n" +
                  "\t\t" + "if (exists active document) then\n" +
              "\t\t" + "\t\t" + "tell active document\n" +
					"\t\t\t\t\t" + "\t\t" + "if (count of revisions > 0) then\n" +
					"\t\t\t\t\t\t" + "\t\t" + "set countPara to count of paragraphs\n" +
          "\t\t\t\t\t\t" + "\t\t" + "repeat with j from 1 to countPara\n" +
          "\t\t\t\t\t\t\t" + "\t" + "if listParaIgnore does not contain j then\n" +
							"\t\t\t\t\t\t\t\t" + "set paraRevisions to (every revision of text object of paragraph j whose revision type is revision delete)\n" +
							"\t\t\t\t\t\t\t\t" + "if (paraRevisions is not equal to missing value) then\n" +
								"\t\t\t\t\t\t\t\t\t" + "if ((count of paraRevisions) > 0) then\n" +
									"\t\t\t\t\t\t\t\t\t\t" + "repeat with thisRevision in paraRevisions\n" +
										"\t\t\t\t\t\t\t\t\t\t\t" + "tell text object of thisRevision\n" +
											"\t\t\t\t\t\t\t\t\t\t\t\t" + "set dstart to start of content\n" +
											"\t\t\t\t\t\t\t\t\t\t\t\t" + "set dend to end of content\n" +
										"\t\t\t\t\t\t\t\t\t\t\t" + "end tell\n" +
										"\t\t\t\t\t\t\t\t\t\t\t" + "if (dstartOld is not equal to dstart) then\n" +
											"\t\t\t\t\t\t\t\t\t\t\t\t" + "copy {s:dstart, e:dend} to the end of listDeletions\n" +
											"\t\t\t\t\t\t\t\t\t\t\t\t" + "set dstartOld to dstart\n" +
										"\t\t\t\t\t\t\t\t\t\t\t" + "end if\n" +
										"\t\t\t\t\t\t\t\t\t\t" + "end repeat\n" +
									"\t\t\t\t\t\t\t\t\t" + "end if\n" +
								"\t\t\t\t\t\t\t\t" + "end if\n" +
							"\t\t\t\t\t\t\t" + "end if\n" +
					"\t\t\t\t\t\t" + "end repeat\n" +
				"\t\t" + "\t\t\t\t\t\t" + "\t end if\n" +
				"\t\t" + "\t\t\t\t\t" + "end tell\n" +
				"\t\t" + "\t\t\t" + "end if\n" +
			"\t\t" + "end tell\n" +
			"\t" + "end try\n" +
      " listDeletions").Replace("{0}", deletionList), true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Error in AppleScript: unable fetch deletions in the currently active Word document. " + ex.Message);
            }
            IList<DeletionObject> deletions = null;
            // The printed empty list is again treated as nothing found. The result is never null,
            // because a thrown call or a failed parse falls through to the empty list below.
            if (!string.IsNullOrEmpty (retVal) && retVal.CompareTo ("<NSAppleEventDescriptor: [  ]>") != 0)
            {
                // Make output similar to diplomat file representation. i.e. not-quite-json
                StringBuilder sb = new StringBuilder (retVal);
                // Example: [ { 'usrf':[ 'utxt'("s"), 10, 'utxt'("e"), 15 ] } ]> becomes [ {
                // "s":"10", "e":"15" } ] through the four replacements below.
                sb.Replace ("<NSAppleEventDescriptor: ", string.Empty);
                // s and e become quoted numbers here; Json.NET converts them to DeletionObject's int
                // fields.
                sb.Replace ("'usrf':[ 'utxt'(\"s\"), ", "\"s\":\"");
                sb.Replace (", 'utxt'(\"e\"), ", "\", \"e\":\"");
                sb.Replace (" ] }", "\" }");
                sb.Replace (" ]>", " ]");
                retVal = sb.ToString ();

                try {
                    deletions = JsonConvert.DeserializeObject<IList<DeletionObject>> (retVal);
                } catch (Exception ex) {
                    Console.WriteLine ("[ERROR] Deletion list string JSON deserialization failed. " + ex.Message);
                    Console.WriteLine ("[ERROR] Deletion list string = -->{0}<---", retVal);
                }
            }
            if (deletions == null) {
                deletions = new List<DeletionObject> ();
            } else {
                // OrderBy is stable, so deletions with equal s keep the script's paragraph order,
                // and the sort replaces that order with offset order.
                deletions = deletions.OrderBy (dObj => dObj.s).ToList ();
			}
            return deletions;
        }

        /// <summary>
        /// Reads path, name, character count and compute statistics in one script call. Returns
        /// true only when path and name are non-blank and both counts parse as integers. On false
        /// the out values may be partly filled, for example with docPath and docName set while the
        /// counts stay 0.
        /// </summary>
        public static bool GetNameAndCounts (AppDelegate app, out string docPath, out string docName, out int charCount, out int wordCount)
        {
            bool ret = false;
            docPath = string.Empty;
            docName = string.Empty;
            charCount = 0;
            wordCount = 0;

            try {
                // The following returns a scripting object that takes a file path as the first string, the doc name as the
                // second, the number of characters as the third, and the number of words as the fourth.
                string script = "set listAttributes to {}\n" +
                    "try\n" +
                    "tell application \"Microsoft Word\"\n" +
                    "if (exists active document) then\n" +
                    "copy path of active document to the end of listAttributes\n" +
                    "copy name of active document to the end of listAttributes\n" +
                    "copy (count of characters of active document) to the end of listAttributes\n" +
                    "copy (compute statistics of active document) to the end of listAttributes\n" +
                    "end if\n" +
                    "end tell\n" +
                    "end try\n" +
                    "listAttributes";
                string retVal = app.ExecuteAppleScriptWithStringReturn (script, true);
                // Rejects blank text, text shorter than 11 characters, which is the length of
                // {"","",0,0}, and text not wrapped in < and >. The exception thrown here is
                // caught below, and the method returns false.
                if (string.IsNullOrWhiteSpace (retVal) || retVal.Length < "{\"\",\"\",0,0}".Length || retVal [0] != '<' || retVal [retVal.Length - 1] != '>') {
                    throw new Exception ("Script returned " + (null == retVal ? "{null}" : '"' + retVal + '"'));
                }

                // Clean up retVal
                StringBuilder sb = new StringBuilder (retVal);
                sb.Remove (sb.Length - 1, 1);                // remove the last '>'
                // The path and name are text, while the two counts are numbers. The last text item
                // is closed after its quote; the numbers stay unquoted and read as strings.
                sb.Replace ("<NSAppleEventDescriptor: [ 'utxt'(", "[");
                // Example: <NSAppleEventDescriptor: [ 'utxt'("P"), 'utxt'("N"), 120, 25 ]> loses
                // its >, then reads ["P"), 'utxt'("N"), 120, 25 ], then ["P","N"), 120, 25 ], and
                // finally ["P","N", 120, 25 ].
                sb.Replace ("), 'utxt'(", ",");
                sb.Replace ("\"), ", "\", ");
                retVal = sb.ToString ();
                IList<string> attributes = JsonConvert.DeserializeObject<IList<string>> (retVal);
                // Exactly four items are required. Anything else throws and is logged with the
                // count found.
                if (attributes == null || attributes.Count != 4) {
                    throw new Exception ("JSON deserialize error. attributes = " + (attributes == null ? "{null}" : ("ok, count = " + attributes.Count)));
                }
                docPath = attributes [0];
                docName = attributes [1];
                // && short-circuits, so wordCount is parsed only when charCount parsed. A failed
                // TryParse sets its out value to 0.
                ret = !string.IsNullOrWhiteSpace (docPath) && !string.IsNullOrWhiteSpace (docName) &&
                int.TryParse (attributes [2], out charCount) && int.TryParse (attributes [3], out wordCount);
            } catch (Exception ex) {
                Console.WriteLine ("[ERROR] Error in AppleScript: Exception in GetNameAndCounts " + ex.Message);
            }
            return ret;
        }
    }
}
