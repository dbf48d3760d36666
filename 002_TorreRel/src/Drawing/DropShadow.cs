/*
 * Draws a soft-edged shadow block. The path's bounds, grown by the absolute x and y offsets, are
 * filled with the shadow colour in a new bitmap. The bitmap's outer rings of pixels are blurred,
 * and the result is drawn onto the caller's Graphics. Render builds the rectangle, blurRegion
 * paints and blurs it, and computeColour averages each edge pixel with its neighbours.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TorreRel.Drawing
{
    public class DropShadow
    {
        public static void Render(Graphics g, GraphicsPath path, float x, float y, int length, Color shadowColour)
        {
            RectangleF rect = path.GetBounds();
            // The rectangle starts at 0,0, so the shadow is drawn at the origin of g and x and y
            // only enlarge it. Example: bounds 100×40 with x = 5 and y = -3 give 105×43.
            RectangleF newRect = new RectangleF(0,0,rect.Width + Math.Abs(x), rect.Height + Math.Abs(y));
            GraphicsPath gp = new GraphicsPath();
            gp.AddRectangle(newRect);
            using (Bitmap shadow = blurRegion(gp, length, shadowColour))
                g.DrawImage(shadow, newRect);
            gp.Dispose();
        }

        /// <summary>
        /// Turns a size into a whole pixel count. Whole values come back unchanged, and any
        /// fraction adds one to Convert.ToInt32's rounded value, so 10.3 gives 11.
        /// </summary>
        private static int toInt32(float value)
        {
            int num = Convert.ToInt32(value);
            if(value - num == 0)
                return num;
            return num + 1;
        }

        private static Bitmap blurRegion(GraphicsPath region, int length, Color shadowColour)
        {
            UnsafeBitmap b = new UnsafeBitmap(toInt32(region.GetBounds().Width), toInt32(region.GetBounds().Height));
            Graphics g = Graphics.FromImage(b.Bitmap);
            using (SolidBrush brush = new SolidBrush(shadowColour))
                g.FillPath(brush, region);
            g.Save();
            g.Dispose();

            // GetPixel and SetPixel below need the bitmap locked. The returned Bitmap belongs to
            // the caller, and Render disposes it.
            b.LockBitmap();

            // Ring i is the i-th pixel line in from each edge. Top and bottom rows run j from i up
            // to, but not including, width − 2i, and the side columns run j up to height − 2i.
            // Pixels change in place, so later pixels average neighbours that are already blurred.
            for(int i = 0; i < length; i ++) {
                for(int j = i; j < b.Bitmap.Width - 2 * i; j ++) {
                    int y = i;
                    int y2 = b.Bitmap.Height - 1 - i;
                    b.SetPixel(j, y, computeColour(b, j, y));
                    b.SetPixel(j, y2, computeColour(b, j, y2));
                }
                for(int j = i; j < b.Bitmap.Height - i - i; j ++) {
                    int x = i;
                    int x2 = b.Bitmap.Width - 1 - i;
                    b.SetPixel(x, j, computeColour(b, x, j));
                    b.SetPixel(x2, j, computeColour(b, x2, j));
                }
            }

            b.UnlockBitmap();

            return b.Bitmap;
        }

        /// <summary>
        /// Folds each 3×3 neighbour into a running average whose weight grows by one per step. The
        /// weight reaches at most 37, so the byte does not overflow. Neighbours outside the bitmap
        /// only scale alpha down.
        /// </summary>
        private static PixelData computeColour(UnsafeBitmap bitmap, int x, int y)
        {
            PixelData pixel = bitmap.GetPixel(x, y);
            byte alpha = pixel.alpha;
            byte red = pixel.red;
            byte green = pixel.green;
            byte blue = pixel.blue;
            byte offset = 1;
            for(int i = -1; i < 2; i ++)
                for(int j = -1; j < 2; j ++) {
                    if(i + x < 0 || i + x >= bitmap.Bitmap.Width)
                        alpha = (byte)(alpha * offset / ++offset);
                    else if(j + y < 0 || j + y >= bitmap.Bitmap.Height)
                        alpha = (byte)(alpha * offset / ++offset);
                    else {
                        // Each of the four lines increments offset, so the channels are weighted
                        // differently. With offset still 1, alpha becomes (alpha + n)/2, red
                        // (2·red + n)/3, green (3·green + n)/4 and blue (4·blue + n)/5.
                        alpha = (byte)((alpha * (offset) + bitmap.GetPixel(x + i, y + j).alpha) / ++offset);
                        red = (byte)((red * (offset) + bitmap.GetPixel(x + i, y + j).red) / ++offset);
                        green = (byte)((green * (offset) + bitmap.GetPixel(x + i, y + j).green) / ++offset);
                        blue = (byte)((blue * (offset) + bitmap.GetPixel(x + i, y + j).blue) / ++offset);
                    }
                }
            return new PixelData() { alpha = alpha, blue = blue, green = green, red = red };
        }
    }
}
