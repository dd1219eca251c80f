/*
 * A profile's login session. It is not a BaseModel, so it has no Id, and Expiration may be null.
 */
namespace Alessandria.Models.Context.Profiles
{
    public class Session
    {
        public string Key { get; set; }
        public DateTimeOffset? Expiration { get; set; }
        [ContractResolvers.ResponseIgnore] public string AccessToken { get; set; }
        [ContractResolvers.ResponseIgnore] public string Provider { get; set; }
    }
}
