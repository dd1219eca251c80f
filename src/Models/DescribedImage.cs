/*
 * Pairs an image's file name with the name shown for it.
 */
namespace Alessandria.Models
{
    public class DescribedImage
    {
        public string DisplayName { get; set; }

        public string FileName { get; set; }
    }
}
