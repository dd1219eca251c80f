/*
 * Decodes an image from a file path or a byte array with SkiaSharp, scales it down to a maximum
 * width and writes it as a quality 85 JPEG. Both overloads throw InvalidDataException when
 * decoding fails, then share Save.
 */
using SkiaSharp;

namespace Alessandria.Helpers
{
    /// <summary>
    /// Makes the JPEG previews kept in the cache.
    /// </summary>
    public static class ImageHelper
    {
        public static void ResizeAndSaveAsJpg(string sourceFilePath, string destinationFilePath, int width = 400)
        {
            using var bitmap = SKBitmap.Decode(sourceFilePath) ?? throw new InvalidDataException($"{sourceFilePath} is not a readable image");
            Save(bitmap, destinationFilePath, width);
        }

        public static void ResizeAndSaveAsJpg(byte[] source, string destinationFilePath, int width = 400)
        {
            using var bitmap = SKBitmap.Decode(source) ?? throw new InvalidDataException("Not a readable image");
            Save(bitmap, destinationFilePath, width);
        }

        /// <summary>
        /// Keeps the aspect ratio; an image narrower than width is not enlarged.
        /// </summary>
        private static void Save(SKBitmap bitmap, string destinationFilePath, int width)
        {
            // For example a 1200x1800 image with width 400 becomes 400x600, since 1800*400/1200 =
            // 600; a 300-wide image stays 300 wide. Math.Max keeps a very wide image at least one
            // pixel tall.
            var targetWidth = Math.Min(width, bitmap.Width);
            var targetHeight = Math.Max(1, (int)Math.Round((double)bitmap.Height * targetWidth / bitmap.Width));
            using var resized = bitmap.Resize(new SKImageInfo(targetWidth, targetHeight), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            using var image = SKImage.FromBitmap(resized);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 85);
            using var output = File.Create(destinationFilePath);
            data.SaveTo(output);
        }
    }
}
