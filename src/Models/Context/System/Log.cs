/*
 * Log record with a numeric Id. It is not a BaseModel, so it gets no generated Id or parent.
 */
namespace Alessandria.Models.Context.System
{
    public class Log
    {
        public long Id { get; set; }
        public DateTimeOffset Logged { get; set; }
        public string Level { get; set; }
        public string Logger { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
    }
}
