/*
 * EPUB major versions, where each value equals its version number, 2 or 3.
 */
namespace Alessandria.Helpers.EpubSharp.Format
{
    public enum EpubVersion
    {
        Epub2 = 2,

        Epub3 = 3
    }
}
