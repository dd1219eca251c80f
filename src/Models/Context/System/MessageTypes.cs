/*
 * Categories of system message, separate from the WebSocket enum that is also named MessageTypes.
 */
namespace Alessandria.Models.Context.System
{
    public enum MessageTypes
    {
        Error,
        NewContent,
        User,
        Updates
    }
}
