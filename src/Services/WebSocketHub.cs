
/*
 * SignalR hub that raises NewConnection on each client connection before the base handling;
 * WellKnownEvents names message, running operation and file manager job counts.
 */
using Microsoft.AspNetCore.SignalR;

namespace Alessandria.Services;

public class WebSocketHub : Hub
{
    public enum WellKnownEvents
    {
        MessagesCount,
        RunningOperationsCount,
        RunningFilemanagerJobsCount,
    }

    public event EventHandler<EventArgs>? NewConnection;

    public override Task OnConnectedAsync()
    {
        NewConnection?.Invoke(this, EventArgs.Empty);
        return base.OnConnectedAsync();
    }
}
