/*
 * Pushes live counts to every connected SignalR client: messages still in Sent state, running plus
 * queued Hangfire jobs, and queued filemanager jobs. A timer started by the host calls ReportAll
 * every second, and each new hub connection calls it too. Each count is held in a StatusReport
 * cache and recomputed only when that cache reports itself invalid, so most ticks resend the
 * cached values.
 */
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Models.Context.System;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alessandria.Services
{
    public class StatusReportingService : IHostedService, IDisposable
    {
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();
        private readonly Context _context;
        private readonly WebSocketHub _hub;
        private Timer _timer;
        // Timer ticks and connection reports take turns over the counts and their caches.
        private readonly Lock _lock = new();
        /// <summary>
        /// The monitoring API comes from the Hangfire storage that is current when the service is
        /// built, so Hangfire storage must already be configured by then.
        /// </summary>
        private readonly IMonitoringApi _jobsMonitoringApi = JobStorage.Current.GetMonitoringApi();
        private readonly StatusReport<long> _lastMessagesCount = new(5);
        private readonly StatusReport<long> _lastRunningJobsCount = new(5);
        private readonly StatusReport<long> _lastRunningFilemanagerJobsCount = new(5);
        public StatusReportingService(WebSocketHub hub, Context context)
        {
            _context = context;
            _hub = hub;
            // A new client gets the counts at once instead of waiting for the next tick.
            _hub.NewConnection += (sender, e) =>
            {
                ReportAll();
            };
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The first report runs immediately, then once per second.
            _timer = new Timer(ReportAll, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopping only suspends the timer; Dispose releases it.
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }
        private void ReportAll(object state = null)
        {
            // Nothing is sent while the hub has no client proxy.
            if (_hub?.Clients == null)
            {
                return;
            }
            Task[] tasks;
            using (_lock.EnterScope())
                tasks = [ReportMessagesCount(), ReportRunningJobsCount(), ReportRunningFilemanagerJobsCount()];
            // Nothing awaits ReportAll, so a failed send is logged here instead of being thrown.
            Task.WhenAll(tasks).ContinueWith(t => _log.Error(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
        private async Task ReportMessagesCount()
        {
            if (!_lastMessagesCount.IsValid)
            {
                _lastMessagesCount.Value = _context.Messages.Count(o => o.State == MessageStates.Sent);
            }
            await _hub.Clients.All?.SendAsync(WebSocketHub.WellKnownEvents.MessagesCount.ToString(), _lastMessagesCount.Value);
        }
        private async Task ReportRunningJobsCount()
        {
            if (!_lastRunningJobsCount.IsValid)
            {
                // Processing jobs plus the default and filemanager queue lengths: for example, 2
                // processing, 3 queued in default and 1 in filemanager report 6.
                _lastRunningJobsCount.Value = _jobsMonitoringApi.ProcessingCount() + _jobsMonitoringApi.EnqueuedCount("default") + _jobsMonitoringApi.EnqueuedCount("filemanager");
            }
            await _hub.Clients.All?.SendAsync(WebSocketHub.WellKnownEvents.RunningOperationsCount.ToString(), _lastRunningJobsCount.Value);
        }
        private async Task ReportRunningFilemanagerJobsCount()
        {
            if (!_lastRunningFilemanagerJobsCount.IsValid)
            {
                // Only the filemanager queue length is counted here, so these jobs are also part
                // of the running-operations figure.
                _lastRunningFilemanagerJobsCount.Value = _jobsMonitoringApi.EnqueuedCount("filemanager");
            }
            await _hub.Clients.All?.SendAsync(WebSocketHub.WellKnownEvents.RunningFilemanagerJobsCount.ToString(), _lastRunningFilemanagerJobsCount.Value);
        }
    }
}
