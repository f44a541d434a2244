// Stand-in for Android.Graphics (Mono.Android): bitmaps decoded, scaled and compressed by SkiaSharp.
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public class Bitmap
    {
        readonly SKBitmap bitmap;
        internal Bitmap(SKBitmap bitmap) { this.bitmap = bitmap; }

        public enum CompressFormat { Jpeg }

        public int Width => bitmap.Width;
        public int Height => bitmap.Height;

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
            => new Bitmap(src.bitmap.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? new SKSamplingOptions(SKFilterMode.Linear) : SKSamplingOptions.Default));

        /// <summary>Frees the pixels; the bitmap can't be used afterwards.</summary>
        public void Recycle() => bitmap.Dispose();

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (SKData data = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality))
                data.SaveTo(stream);
            // Always true here, while Android returns false when compression fails.
            return true;
        }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            SKBitmap bitmap = SKBitmap.Decode(new MemoryStream(data, offset, length));
            return bitmap == null ? null : new Bitmap(bitmap);
        }
    }
}
