/*
 * Holds one document's state as settable properties that callers fill in; the class computes
 * nothing itself. The state covers match items with paragraph-adjusted positions, a Guid-to-int
 * map, the hyperlink, comment, deletion and paragraph lists, character, word and paragraph counts,
 * and the document property bit flags. The collection fields start as null, so readers must handle
 * that. ToString prints -1 for any null collection it reports. CollectionStatus lists the states a
 * style collection can take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Monobjc;
using Monobjc.ApplicationServices;
using Monobjc.AppKit;
using Monobjc.Foundation;
using Newtonsoft.Json;
using PrivoLix.StyleGuard.Core;

namespace StyleGuard
{
    public class DocumentContext
    {
        private List<AdjustedMatchItem> arrMatches;
        private Dictionary<Guid, int> dictMatches;
        private IList<HyperlinkObject> hyperlinks;
        private IList<CommentObject> comments ;
        private IList<DeletionObject> deletions ;
        private IList<ScriptHelper.WordParagraph> listPara;
        private bool informational = false;
        private int docCharCount = 0;
        private int docWordCount = 0;
        private int docParaCount = 0;
        /// <summary>
        /// Holds the bits of Util.docProperty. Util.IsDocumentTrackChangesOn and
        /// Util.IsDocumentCheckable decode an int of this shape.
        /// </summary>
        private int docProperties = 0;

        public DocumentContext() { }

        public bool Informational { get { return informational; } set { informational = value; } }
        public int DocCharCount { get { return docCharCount; } set { docCharCount = value; } }
        public int DocWordCount { get { return docWordCount; } set { docWordCount = value; } }
        public int DocParaCount { get { return docParaCount; } set { docParaCount = value; } }
        public int DocProperties { get { return docProperties; } set { docProperties = value; } }
        public List<AdjustedMatchItem> ArrMatches { get { return arrMatches; } set { arrMatches = value; } }
        public Dictionary<Guid, int> DictMatches { get { return dictMatches; } set { dictMatches = value; } }
        public IList<HyperlinkObject> Hyperlinks { get { return hyperlinks; } set { hyperlinks = value; } }
        public IList<CommentObject> Comments { get { return comments; } set { comments = value; } }
        public IList<DeletionObject> Deletions { get { return deletions; } set { deletions = value; } }
        public IList<ScriptHelper.WordParagraph> ListPara { get { return listPara; } set { listPara = value; } }

        public override string ToString()
        {
            // The placeholder indices are not in order. Arguments 3, 4 and 7 are never referenced,
            // and placeholder 8 picks Informational. Each null collection prints as -1 instead of
            // throwing.
            return string.Format("[DocumentContext: Informational={8}, DocCharCount={0}, DocWordCount={1}, ArrMatches={2}, DictMatches={5}, ListPara={6}]", DocCharCount, DocWordCount, ArrMatches == null ? -1 : ArrMatches.Count, null == string.Empty, string.Empty, DictMatches == null ? -1 : DictMatches.Count, ListPara == null ? -1 : ListPara.Count, string.Empty, Informational);
        }
       
    }

    /// <summary>
    /// Util.DownloadStyleCollectionList sets DOWNLOAD on fresh entries. The Collection constructor
    /// derives ENABLED, DISABLED, EXPIRED or INACTIVE from the activation, enabled and expiry
    /// state.
    /// </summary>
    public enum CollectionStatus
    {
        ENABLED,
        DISABLED,
        INACTIVE,
        DOWNLOAD,
        UPDATE,
        INACTIVE_UPDATE,
        EXPIRED
    }

}
