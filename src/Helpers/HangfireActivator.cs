/*
 * Lets Hangfire build job instances from the application service provider, so jobs receive their
 * dependencies by injection; GetService returns null for types that are not registered.
 */
using Hangfire;

namespace Alessandria.Helpers
{
    public class HangfireActivator(IServiceProvider serviceProvider) : JobActivator
    {
        private readonly IServiceProvider _serviceProvider = serviceProvider;

        public override object ActivateJob(Type type)
        {
            return _serviceProvider.GetService(type);
        }
    }
}
