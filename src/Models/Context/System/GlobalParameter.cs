/*
 * Stored setting as a key and value pair with a generated Id.
 */
namespace Alessandria.Models.Context.System
{
    public class GlobalParameter : BaseModel
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
