/*
 * WebSocket message kinds, where Undefined is 0, the default for a value that was never set.
 */
namespace Alessandria.Models.WebSocketMessages
{
    public enum MessageTypes
    {
        Undefined = 0,
        LatestErrorsUpdated,
        LatestLogsUpdated
    }
}
