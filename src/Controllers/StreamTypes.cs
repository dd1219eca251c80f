/*
 * Lists the kinds of stream a client can request: content, preview image, page or page thumbnail.
 */
namespace Alessandria.Controllers
{
    public enum StreamTypes
    {
        Content,
        PreviewImage,
        Page,
        PageThumbnail
    }
}
