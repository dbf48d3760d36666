/*
 * Checks the drawing helpers: a drop shadow drawn through a Graphics, a collection that keeps GDI+
 * objects by id and disposes them, a loader for embedded font files, and base64 encoding of
 * bitmaps in both directions.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using TorreRel.Drawing;
using TorreRel.Drawing.Drawing;
using TorreRel.Fonts;
using TorreRel.Images;
using Xunit;

namespace TorreRel.Tests.Core
{
    public class ImageTests
    {
        [Fact]
        public void DropShadowIsTheGrownBoundsBlurredAtTheEdges()
        {
            Bitmap target = new Bitmap(200, 100);
            GraphicsPath path = new GraphicsPath();
            path.AddRectangle(new Rectangle(30, 30, 100, 40));
            using(Graphics g = Graphics.FromImage(target))
                DropShadow.Render(g, path, 5, -3, 3, Color.Black);
            Assert.Equal(255, target.GetPixel(50, 20).A);
            Assert.True(target.GetPixel(0, 20).A < 255 && target.GetPixel(0, 20).A > 0);
            Assert.True(target.GetPixel(104, 42).A < 255);
            Assert.Equal(0, target.GetPixel(106, 20).A);
            Assert.Equal(0, target.GetPixel(50, 44).A);
        }

        [Fact]
        public void GDIObjectsAreKeptByIdAndDisposed()
        {
            GDIObjectCollection objects = new GDIObjectCollection();
            Bitmap image = new Bitmap(2, 2), removed = new Bitmap(2, 2);
            Pen pen = new Pen(Color.Red);
            Brush brush = new SolidBrush(Color.Blue);
            Region region = new Region(new Rectangle(0, 0, 1, 1));
            objects.Add("image", image);
            objects.Add("pen", pen);
            objects.Add("brush", brush);
            objects.Add("region", region);
            objects.Add("removed", removed);
            Assert.Same(image, objects["image"]);
            Assert.Same(pen, objects["pen"]);
            Assert.Same(brush, objects["brush"]);
            Assert.Same(region, objects["region"]);
            Assert.Null(objects["unknown"]);
            // An id may be used only once; a second Add with it is an ArgumentException.
            Assert.Throws<ArgumentException>(() => objects.Add("pen", new Pen(Color.Green)));

            // Remove disposes the object, which is why reading Width from the bitmap then throws;
            // a second Remove of the same id does nothing, and the id can be reused.
            objects.Remove("removed");
            Assert.Throws<ArgumentException>(() => removed.Width);
            Assert.Null(objects["removed"]);
            objects.Remove("removed");
            objects.Add("removed", brush = new SolidBrush(Color.Green));
            Assert.Same(brush, objects["removed"]);
            Assert.Equal(2, image.Width);
            // Dispose releases every object still held, so the image that was never removed is
            // disposed here.
            objects.Dispose();
            Assert.Throws<ArgumentException>(() => image.Width);
        }

        [Fact]
        public void FontsLoadFromTheCallingAssembly()
        {
            // Without names every font embedded in the calling assembly is loaded; each call
            // replaces Fonts, and a list with a missing name leaves it empty rather than partly
            // filled.
            FontLoader.LoadFonts();
            Assert.Equal("DejaVu Sans", Assert.Single(FontLoader.Fonts.Families).Name);
            FontLoader.LoadFonts(new[] { "DejaVuSans.ttf" });
            Assert.Single(FontLoader.Fonts.Families);
            FontLoader.LoadFonts(new[] { "missing.ttf", "DejaVuSans.ttf" });
            Assert.Empty(FontLoader.Fonts.Families);
        }

        [Fact]
        public void Base64ImagesRoundTrip()
        {
            Bitmap image = new Bitmap(64, 64);
            // Only the diagonal is set, so (10, 10) carries a colour and (10, 11) stays
            // transparent, and both kinds of pixel must survive.
            for(int x = 0; x < 64; x++)
                image.SetPixel(x, x, Color.FromArgb(255, x * 4, 0, 255 - x * 4));
            foreach(string text in new[] { Base64Image.Encode(image), Base64Image.Encode(image, Base64FormattingOptions.None) }) {
                Bitmap back = Base64Image.Process(text);
                Assert.Equal(image.Size, back.Size);
                Assert.Equal(image.GetPixel(10, 10).ToArgb(), back.GetPixel(10, 10).ToArgb());
                Assert.Equal(image.GetPixel(10, 11).ToArgb(), back.GetPixel(10, 11).ToArgb());
            }
            // The default encoding breaks lines with CRLF; Base64FormattingOptions.None gives a
            // single line.
            Assert.Contains("\r\n", Base64Image.Encode(image));
            Assert.DoesNotContain("\n", Base64Image.Encode(image, Base64FormattingOptions.None));
            // Empty text gives null, and a null image gives empty text.
            Assert.Null(Base64Image.Process(""));
            Assert.Equal("", Base64Image.Encode(null));
        }
    }
}
