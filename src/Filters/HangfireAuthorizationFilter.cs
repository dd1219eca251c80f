/*
 * Lets the Hangfire dashboard accept every request, since Authorize always returns true.
 */
using Hangfire.Dashboard;

namespace Alessandria.Filters;

public class HangfireAuthorizationFilter : IDashboardAuthorizationFilter
{
    public bool Authorize(DashboardContext context)
    {
        var httpContext = context.GetHttpContext();
        return true;
    }
}
