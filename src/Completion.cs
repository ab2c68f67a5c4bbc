/*
 * Plain position records for hyperlinks, comments and deletions found in a document. Each keeps an
 * integer start offset in s. Hyperlinks and deletions also keep an end offset in e, and hyperlinks
 * add display text, address and screen tip. Each type has a parameterless constructor and public
 * setters, so it can also be filled property by property instead of through the positional
 * constructor.
 */
using Monobjc;
using Monobjc.ApplicationServices;
using Monobjc.AppKit;
using Monobjc.Foundation;
using Newtonsoft.Json;
using PrivoLix.StyleGuard.Core;

namespace StyleGuard
{
    public class HyperlinkObject
    {
        /// <summary>
        /// Arguments map in order onto txt, addr, tip, s and e, so the range is given as two
        /// absolute offsets rather than as a start and a length.
        /// </summary>
        public HyperlinkObject(string linkDisplayText, string linkAddress, string linkScreenTip, int linkRangeStart, int linkRangeEnd)
        {
            txt = linkDisplayText;
            addr = linkAddress;
            tip = linkScreenTip;
            s = linkRangeStart;
            e = linkRangeEnd;
        }
        public HyperlinkObject() { }
        public string txt { get; set; }
        public string addr { get; set; }
        public string tip { get; set; }
        public int s { get; set; }
        public int e { get; set; }
    }

    public class CommentObject
    {
        public CommentObject(int start, int end)
        {
            s = start;
        }

        public CommentObject() { }
        public int s { get; set; }
    }

    public class DeletionObject
    {
        public DeletionObject(int start, int end)
        {
            s = start;
            e = end;
        }

        public DeletionObject() { }
        public int s { get; set; }
        public int e { get; set; }
    }

}
