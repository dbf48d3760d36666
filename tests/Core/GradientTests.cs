/*
 * Checks the gradient text format and its rendering. Declarations are parsed into an origin, a
 * target and a list of stops, then written back in a normalised form that reads the same again.
 * Stops are tested alone in each colour notation and output format, including under a culture that
 * writes decimals with a comma. The location tests fix how offsets map onto a length. The
 * rendering tests probe pixels of the returned bitmaps and check that a bitmap is reused for a
 * repeated rectangle.
 */
using System;
using System.Drawing;
using TorreRel.Drawing;
using Xunit;

namespace TorreRel.Tests.Core
{
    public class GradientTests
    {
        /// <summary>
        /// Mixes a named colour, three-digit hex, an rgb() call, percentage and pixel offsets, and
        /// two-word origin and target, so one string reaches each part of the parser.
        /// </summary>
        const string Declaration = "linear-gradient(Top Left, Bottom Right, red 0%, #20F 50%, rgb(10, 20, 30) 100px)";

        [Fact]
        public void DeclarationsAreReadAndWrittenBack()
        {
            Gradient g = new Gradient(Declaration);
            Assert.Equal(Gradient.Positions.Top | Gradient.Positions.Left, g.Origin);
            Assert.Equal(Gradient.Positions.Bottom | Gradient.Positions.Right, g.Target);
            Assert.Equal(3, g.Stops.Count);
            // In short hex each digit becomes its value times 16, so "#20F" reads as red 0x20,
            // green 0, blue 0xF0.
            Assert.Equal(Color.FromArgb(0x20, 0, 0xF0).ToArgb(), g.Stops[1].Colour.ToArgb());
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), g.Stops[2].Colour.ToArgb());
            Assert.Equal(GradientStop.PositionType.Absolute, g.Stops[2].Positioning);
            Assert.Equal(100F, g.Stops[2].Offset);

            string text = g.ToString();
            // Written back, Left or Right comes before Top or Bottom, a known colour is written by
            // name, and the rgb() colour becomes six-digit hex.
            Assert.Equal("linear-gradient(Left Top, Right Bottom, Red 0%, #20F 50%, #0A141E 100px)", text);
            // The explicit cast to string and the implicit conversion from string must both
            // reproduce the normalised text, so the written form is stable when read again.
            Assert.Equal(text, (string)Gradient.FromString(text));
            Gradient implicitGradient = text;
            Assert.Equal(text, implicitGradient.ToString());

            // Only linear-gradient is accepted; another function name is an ArgumentException.
            Assert.Throws<ArgumentException>(() => Gradient.FromString("radial-gradient(red 0%)"));
            // Without origin and target words the gradient runs from Top to Bottom.
            Gradient noPositions = Gradient.FromString("linear-gradient(red 0%, blue 100%)");
            Assert.Equal(Gradient.Positions.Top, noPositions.Origin);
            Assert.Equal(Gradient.Positions.Bottom, noPositions.Target);
            Assert.Equal(2, noPositions.Stops.Count);
        }

        /// <summary>
        /// Four- and eight-digit hex put alpha last, and rgb() takes alpha as an optional fourth
        /// value; a stop that cannot be read becomes transparent white at 0%, as the last row
        /// expects.
        /// </summary>
        [Theory]
        [InlineData("#F80 10%", 255, 0xF0, 0x80, 0x00, 10F, GradientStop.PositionType.Percentage)]
        [InlineData("#102030 5px", 255, 0x10, 0x20, 0x30, 5F, GradientStop.PositionType.Absolute)]
        [InlineData("#20F8 12.5%", 0x80, 0x20, 0x00, 0xF0, 12.5F, GradientStop.PositionType.Percentage)]
        [InlineData("#10203040 -5px", 0x40, 0x10, 0x20, 0x30, -5F, GradientStop.PositionType.Absolute)]
        [InlineData("rgb(1, 2, 3) 20%", 255, 1, 2, 3, 20F, GradientStop.PositionType.Percentage)]
        [InlineData("rgb(1, 2, 3, 4) 20.5%", 4, 1, 2, 3, 20.5F, GradientStop.PositionType.Percentage)]
        [InlineData("blue 7px", 255, 0, 0, 255, 7F, GradientStop.PositionType.Absolute)]
        [InlineData("no stop here", 0, 255, 255, 255, 0F, GradientStop.PositionType.Percentage)]
        public void StopsAreReadByOperatorAndEditor(string text, int a, int r, int g, int b, float offset, GradientStop.PositionType type)
        {
            GradientStop fromOperator = (GradientStop)text;
            // The type converter must parse exactly as the explicit cast does.
            GradientStop fromEditor = (GradientStop)new GradientStopEditor().ConvertFrom(text);
            foreach(GradientStop stop in new[] { fromOperator, fromEditor }) {
                Assert.Equal(Color.FromArgb(a, r, g, b).ToArgb(), stop.Colour.ToArgb());
                Assert.Equal(offset, stop.Offset);
                Assert.Equal(type, stop.Positioning);
            }
        }

        [Fact]
        public void StopsAreWrittenInEachFormat()
        {
            GradientStop stop = new GradientStop(Color.FromArgb(128, 10, 20, 30), GradientStop.PositionType.Absolute, 12F);
            // Without a format the stop is written in hex, with alpha appended as a last pair only
            // when it is not 255.
            Assert.Equal("#0A141E80 12px", stop.ToString());
            Assert.Equal("#0A141E80 12px", stop.ToString("X"));
            Assert.Equal("rgb(10, 20, 30, 128) 12px", stop.ToString("RGB"));
            // A lowercase x is accepted, and the three-digit form is used because each channel's
            // low digit is zero.
            Assert.Equal("#F00 50%", new GradientStop(Color.FromArgb(0xF0, 0, 0), GradientStop.PositionType.Percentage, 50F).ToString("x"));
            // A stop made from a colour alone sits at 0%.
            Assert.Equal("Red 0%", (string)new GradientStop(Color.Red));
            // An unknown format name is an InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => stop.ToString("HSL"));

            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            // The German culture uses a decimal comma, so these checks prove stops are written and
            // read with a dot whatever the current culture; the finally block restores the culture
            // for other tests.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try {
                GradientStop half = new GradientStop(Color.FromArgb(0x80, 0x20, 0, 0xF0), GradientStop.PositionType.Percentage, 12.5F);
                Assert.Equal("#20F8 12.5%", half.ToString());
                Assert.Equal("#20F8 12.5%", new GradientStopEditor().ConvertTo(half, typeof(string)));
                Assert.Equal("rgb(32, 0, 240, 128) 12.5%", half.ToString("RGB"));
                Assert.Equal(12.5F, ((GradientStop)"red 12.5%").Offset);
                Assert.Equal(12.5F, ((GradientStop)new GradientStopEditor().ConvertFrom("red 12.5%")).Offset);
            } finally {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// With a length of 200, an absolute offset is kept within 0..200, so 300 gives 200, and a
        /// negative one counts back from the end, so -50 gives 150 and -300 falls to 0. Percentages
        /// are taken of the length: 25% gives 50, -25% gives 150, 150% gives 200.
        /// </summary>
        [Theory]
        [InlineData(GradientStop.PositionType.Absolute, 50F, 50F)]
        [InlineData(GradientStop.PositionType.Absolute, 300F, 200F)]
        [InlineData(GradientStop.PositionType.Absolute, -50F, 150F)]
        [InlineData(GradientStop.PositionType.Absolute, -300F, 0F)]
        [InlineData(GradientStop.PositionType.Percentage, 25F, 50F)]
        [InlineData(GradientStop.PositionType.Percentage, -25F, 150F)]
        [InlineData(GradientStop.PositionType.Percentage, 150F, 200F)]
        public void AbsoluteLocations(GradientStop.PositionType type, float offset, float expected)
        {
            Assert.Equal(expected, new GradientStop(Color.Red, type, offset).GetAbsoluteLocation(200F));
        }

        [Fact]
        public void RenderingRunsFromFirstStopToLast()
        {
            // The stops are listed out of order; rendering follows their offsets, so the 0% blue
            // stop is at the top and the 100% red stop at the bottom.
            Gradient vertical = "linear-gradient(Top, Bottom, #F00 100%, #00F 0%)";
            Bitmap b = vertical.RenderGradient(new Rectangle(0, 0, 10, 100));
            Assert.True(b.GetPixel(5, 1).B > 200 && b.GetPixel(5, 1).R < 50);
            Assert.True(b.GetPixel(5, 98).R > 200 && b.GetPixel(5, 98).B < 50);
            // The same rectangle returns the same bitmap object.
            Assert.Same(b, vertical.RenderGradient(new Rectangle(0, 0, 10, 100)));
            // Stops keeps its written order, so index 0 is the red 100% stop; its new colour must
            // show in the next render rather than the earlier bitmap.
            vertical.Stops[0].Colour = Color.Lime;
            Assert.True(vertical.RenderGradient(new Rectangle(0, 0, 10, 100)).GetPixel(5, 98).G > 200);

            // Swapping origin and target reverses the run.
            Bitmap upwards = Gradient.FromString("linear-gradient(Bottom, Top, #F00 0%, #00F 100%)").RenderGradient(new Rectangle(0, 0, 10, 100));
            Assert.True(upwards.GetPixel(5, 98).R > 200 && upwards.GetPixel(5, 1).B > 200);

            Gradient horizontal = "linear-gradient(Left, Right, #F00 0%, #00F 100%)";
            Bitmap h = horizontal.RenderGradient(new Rectangle(0, 0, 100, 10));
            Assert.True(h.GetPixel(1, 5).R > 200 && h.GetPixel(98, 5).B > 200);

            // With ResizeRedraw off the result still has the requested size and the same
            // left-to-right run, and it too is reused for a repeated rectangle.
            horizontal.ResizeRedraw = false;
            Bitmap stretched = horizontal.RenderGradient(new Rectangle(0, 0, 50, 20));
            Assert.Equal(new Size(50, 20), stretched.Size);
            Assert.True(stretched.GetPixel(1, 10).R > 200 && stretched.GetPixel(48, 10).B > 200);
            Assert.Same(stretched, horizontal.RenderGradient(new Rectangle(0, 0, 50, 20)));

            // A gradient with no stops and a zero-width rectangle still yields a 1x1 bitmap.
            Assert.Equal(new Size(1, 1), new Gradient().RenderGradient(new Rectangle(0, 0, 0, 5)).Size);

            // The Graphics overload draws onto the caller's surface; a single stop paints the
            // whole area in its colour.
            Bitmap target = new Bitmap(20, 20);
            using(Graphics graphics = Graphics.FromImage(target))
                new Gradient(new GradientStop(Color.Lime)).RenderGradient(graphics, new Rectangle(0, 0, 20, 20));
            Assert.Equal(Color.Lime.ToArgb(), target.GetPixel(10, 10).ToArgb());
        }

        [Fact]
        public void DiagonalGradientsFillTheAreaToTheFarCorner()
        {
            // On a tall, narrow area the corner-to-corner run must still put the end colours in
            // both corners and leave the middle fully opaque.
            Gradient g = "linear-gradient(Top Left, Bottom Right, #F00 0%, #00F 100%)";
            Bitmap b = g.RenderGradient(new Rectangle(0, 0, 10, 100));
            Assert.True(b.GetPixel(0, 0).R > 200 && b.GetPixel(9, 99).B > 200);
            Assert.Equal(255, b.GetPixel(5, 50).A);
        }
    }
}
