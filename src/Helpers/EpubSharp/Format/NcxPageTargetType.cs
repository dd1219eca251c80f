/*
 * Page target types used in an NCX navigation file, numbered 1 to 4.
 */
namespace Alessandria.Helpers.EpubSharp.Format
{
    public enum NcxPageTargetType
    {
        Front = 1,

        Normal = 2,

        Special = 3,

        Body = 4
    }
}
