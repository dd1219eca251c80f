/*
 * Pairs a text with a library name; both are stored as plain strings.
 */
using Alessandria.Attributes;

namespace Alessandria.Models.Context.Monitoring
{
    public class MonitoredText : BaseModel
    {
        public string LibraryName { get; set; }
        public string Text { get; set; }
    }
}
