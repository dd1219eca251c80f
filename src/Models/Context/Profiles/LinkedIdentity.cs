/*
 * External identity linked to a profile, with key, display name and password.
 */
namespace Alessandria.Models.Context.Profiles
{
    public class LinkedIdentity : BaseModel
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public string Password { get; set; }
    }
}
