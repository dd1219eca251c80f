/*
 * Named API key held in a profile's ApiKeys list.
 */
namespace Alessandria.Models.Context.Profiles
{
    public class ApiKey : BaseModel
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
    }
}
