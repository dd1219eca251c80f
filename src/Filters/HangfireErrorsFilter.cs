using Alessandria.Services;
using Hangfire.States;
using Hangfire.Storage;

namespace Alessandria.Filters;

/// <summary>
/// A job that ends failed (its retries spent) reaches the messages, as the errors the jobs catch
/// themselves do.
/// </summary>
public class HangfireErrorsFilter(IServiceProvider serviceProvider) : IApplyStateFilter
{
    public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
        if (context.NewState is FailedState failedState)
        {
            var job = context.BackgroundJob.Job;
            serviceProvider.GetRequiredService<MessageService>().Broadcast(failedState.Exception, callerName: $"{job.Type.Name}.{job.Method.Name}");
        }
    }

    public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
    }
}
