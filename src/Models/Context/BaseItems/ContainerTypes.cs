/*
 * Container kinds; StreamableContentResult encodes Video to .mp4 and everything else to .mp3.
 */
namespace Alessandria.Models.Context.BaseItems
{
    public enum ContainerTypes
    {
        Video,
        Audio,
        Unknown
    }
}
