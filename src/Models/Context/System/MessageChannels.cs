/*
 * Delivery channels for a system message: online, mail or push.
 */
namespace Alessandria.Models.Context.System
{
    public enum MessageChannels
    {
        Online,
        Mail,
        Push
    }
}
