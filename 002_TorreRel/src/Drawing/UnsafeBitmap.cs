/*
 * Wraps a 32bpp ARGB Bitmap for pixel reads and writes through a raw pointer. LockBitmap locks the
 * pixel memory and records its start and row stride. GetPixel and SetPixel then reach pixels
 * through PixelAt, which throws when the bitmap is not locked or the coordinates are off it.
 * UnlockBitmap hands the memory back and clears the pointer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace TorreRel.Drawing
{
    /// <summary>
    /// Direct pixel access to a 32bpp ARGB bitmap. Pixels are read and written between
    /// LockBitmap and UnlockBitmap; the pixel layout is PixelData.
    /// </summary>
    public unsafe class UnsafeBitmap
    {
        private Bitmap bitmap;
        private BitmapData bitmapData;
        private byte* pBase;
        /// <summary>
        /// Bytes per row as LockBits reports it, which can be more than Width times the pixel size.
        /// </summary>
        private int stride;

        public Bitmap Bitmap
        {
            get { return bitmap; }
        }

        public UnsafeBitmap(int width, int height)
        {
            bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        }

        public void LockBitmap()
        {
            bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            stride = bitmapData.Stride;
            pBase = (byte*)bitmapData.Scan0.ToPointer();
        }

        public void UnlockBitmap()
        {
            bitmap.UnlockBits(bitmapData);
            bitmapData = null;
            // With pBase null, later reads and writes throw until LockBitmap is called again.
            pBase = null;
        }

        public PixelData GetPixel(int x, int y)
        {
            return *PixelAt(x, y);
        }

        public void SetPixel(int x, int y, PixelData colour)
        {
            *PixelAt(x, y) = colour;
        }

        private PixelData* PixelAt(int x, int y)
        {
            if(pBase == null)
                throw new InvalidOperationException("The bitmap is not locked");
            if(x < 0 || y < 0 || x >= bitmap.Width || y >= bitmap.Height)
                throw new ArgumentOutOfRangeException(x < 0 || x >= bitmap.Width ? "x" : "y");
            // Pixel (3, 2) lies 2 * stride + 3 * sizeof(PixelData) bytes past the start.
            return (PixelData*)(pBase + y * stride + x * sizeof(PixelData));
        }
    }
}
