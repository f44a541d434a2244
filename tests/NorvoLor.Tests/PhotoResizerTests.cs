/*
 * Checks that PhotoResizer.ResizeImageAndroid fits an encoded JPEG inside the given width and
 * height bounds while keeping its aspect ratio.
 */
using SkiaSharp;
using Xunit;

namespace NorvoLor.Tests
{
    public class PhotoResizerTests
    {
        [Fact]
        public void LandscapePhotoIsScaledToTheWidthKeepingItsAspect()
        {
            byte[] photo;
            using (var bitmap = new SKBitmap(4000, 3000))
            {
                bitmap.Erase(SKColors.Goldenrod);
                photo = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
            }

            // The width sets the limit for a 4000 by 3000 photo fitted into 1024 by 1024. The
            // scale is 1024 / 4000 = 0.256, so the height becomes 3000 × 0.256 = 768.
            byte[] resized = PhotoResizer.ResizeImageAndroid(photo, 1024, 1024, 80);

            using (var result = SKBitmap.Decode(resized))
            {
                Assert.Equal(1024, result.Width);
                Assert.Equal(768, result.Height);
            }
        }
    }
}
