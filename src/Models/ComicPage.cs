/*
 * Holds one comic page image as raw bytes, with its name, extension and display name.
 */
namespace Alessandria.Models
{
    public class ComicPage
    {
        public byte[] Content { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }
        public string DisplayName { get; set; }
    }
}
