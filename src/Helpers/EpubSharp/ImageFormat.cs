/*
 * Image formats known to the EPUB helpers, numbered from 0 in the declared order.
 */
namespace Alessandria.Helpers.EpubSharp
{
    public enum ImageFormat
    {
        Gif,
        Png,
        Jpeg,
        Svg
    }
}
