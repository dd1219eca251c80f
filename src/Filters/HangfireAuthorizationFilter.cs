using Hangfire.Dashboard;

namespace Alessandria.Filters;

public class HangfireAuthorizationFilter : IDashboardAuthorizationFilter
{
    public bool Authorize(DashboardContext context)
    {
        var httpContext = context.GetHttpContext();
        // As the API: the session key or API key of a profile.
        return httpContext.RequestServices.GetRequiredService<Services.ProfileService>().CurrentProfile != null;
    }
}
