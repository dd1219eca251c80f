/*
 * A node in an EPUB table of contents, holding a title, a target file name and an anchor, with
 * nested entries forming a tree. SubChapters starts as an empty list, so ToString can count it
 * without a null check.
 */
using System.Collections.Generic;
namespace Alessandria.Helpers.EpubSharp
{
    /// <summary>
    /// Entry of the "Table of contents" in an Epub archive.
    /// </summary>
    public class EpubChapter
    {
        public string Title
        {
            get;
            set;
        }
        public string FileName
        {
            get;
            set;
        }
        public string Anchor
        {
            get;
            set;
        }
        public IList<EpubChapter> SubChapters
        {
            get;
            set;
        } = new List<EpubChapter>();
        public override string ToString()
        {
            return $"Title: {Title}, Subchapter count: {SubChapters.Count}";
        }
    }
}
