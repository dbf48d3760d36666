/*
 * Parses a gradient from the command-line string, prints it back as text, and saves it as a PNG
 * drawn over a drop shadow. The bitmap is 20 pixels larger than the 200 by 120 gradient area, so
 * the shadow, drawn shifted by 5 pixels, still fits inside it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using TorreRel.Drawing;

namespace GradientExample
{
    /// <summary>
    /// Usage: GradientExample.exe "linear-gradient(...)" output.png
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if(args.Length != 2) {
                Console.WriteLine("Usage: GradientExample.exe \"linear-gradient(Top, Bottom, red 0%, blue 100%)\" output.png");
                return 1;
            }
            Gradient gradient = new Gradient(args[0]);
            Console.WriteLine("Read back: " + gradient);

            Rectangle area = new Rectangle(0, 0, 200, 120);
            using(Bitmap output = new Bitmap(area.Width + 20, area.Height + 20))
            using(Graphics g = Graphics.FromImage(output)) {
                GraphicsPath path = new GraphicsPath();
                path.AddRectangle(area);
                g.TranslateTransform(5, 5);
                DropShadow.Render(g, path, 10, 10, 5, Color.FromArgb(128, Color.Black));
                // The reset puts the gradient back at the area's origin, so it is drawn over the
                // shifted shadow and not moved with it.
                g.ResetTransform();
                g.DrawImage(gradient.RenderGradient(area), area);
                output.Save(args[1], ImageFormat.Png);
            }
            Console.WriteLine("Wrote " + args[1]);
            return 0;
        }
    }
}
