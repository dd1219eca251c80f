/*
 * Media kinds of EPUB items, numbered from 1 so that the default 0 is not a named member. Other
 * catches any kind not listed here.
 */
namespace Alessandria.Helpers.EpubSharp.Format
{
    public enum EpubContentType
    {
        Xhtml11 = 1,

        Dtbook = 2,

        DtbookNcx = 3,

        Oeb1Document = 4,

        Xml = 5,

        Css = 6,

        Oeb1Css = 7,

        ImageGif = 8,

        ImageJpeg = 9,

        ImagePng = 10,

        ImageSvg = 11,

        FontTruetype = 12,

        FontOpentype = 13,

        Other = 14
    }
}
