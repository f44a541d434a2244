/*
 * Decodes an encoded image, scales it so its longer side matches the requested width or height,
 * and re-encodes the result as JPEG bytes.
 */
using System.IO;
using Android.Content;
using Android.Locations;
using Android.Views;
using Android.Widget;
using Java.Util;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using static Android.App.ActivityManager;

namespace NorvoLor
{
    public static class PhotoResizer {
        public static byte[] ResizeImageAndroid(byte[] imageData, float width, float height, int quality)
        {
            // Load the bitmap  
            Android.Graphics.Bitmap originalImage = Android.Graphics.BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
            float imageWidth = originalImage.Width;
            float imageHeight = originalImage.Height;

            // A square image takes the height branch. A portrait 3000x4000 with height 1024 scales
            // by 0.256 to 768x1024. A scale above 1 enlarges images smaller than the target.
            float scale = 0.0f;
            if (imageWidth > imageHeight)
            {
                scale = width / imageWidth;
            }
            else
            {
                scale = height / imageHeight;
            }

            // The bitmap keeps its aspect ratio. For example, 4000x3000 with width 1024 gives
            // 1024x768.
            float newWidth = imageWidth * scale;
            float newHeight = imageHeight * scale;

            // The int casts truncate fractional sizes, and the false argument turns off bilinear
            // filtering.
            Android.Graphics.Bitmap resizedImage = Android.Graphics.Bitmap.CreateScaledBitmap(originalImage, (int)newWidth, (int)newHeight, false);

            using (MemoryStream ms = new MemoryStream())
            {
                resizedImage.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, quality, ms);
                // Both bitmaps are recycled only after Compress has written the JPEG into the
                // stream, and ToArray copies the bytes out before the stream is disposed.
                originalImage.Recycle();
                resizedImage.Recycle();
                return ms.ToArray();
            }
        }
    }
}
