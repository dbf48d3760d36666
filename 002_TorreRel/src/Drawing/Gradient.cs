using System;

using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Design;
using System.ComponentModel;
using TorreRel.Drawing;

namespace TorreRel.Drawing
{
    /// <summary>
    /// A class defining a Gradient and allowing it to be rendered at will.
    /// </summary>
    [DisplayName("Gradient"), Description("Determines the gradient as a number of gradient stops")]
    public class Gradient
    {
        #region Public Declarations

        /// <summary>
        /// Determines the positions a gradient can be displayed in on either the origin or destination
        /// </summary>
        [Flags]
        public enum Positions
        {
            /// <summary>
            /// Left alignment
            /// </summary>
            Left = 0x1,
            /// <summary>
            /// Right alignment
            /// </summary>
            Right = 0x2,
            /// <summary>
            /// Top alignment
            /// </summary>
            Top = 0x4,
            /// <summary>
            /// Bottom alignment
            /// </summary>
            Bottom = 0x8,
            /// <summary>
            /// Center alignment
            /// </summary>
            Center = 0x10
        }

        /// <summary>   
        /// The corner that starts the gradienting process (min color).
        /// </summary>
        private Positions origin;

        /// <summary>
        /// The corner that ends the gradienting process (max color).
        /// </summary>
        private Positions target;

        /// <summary>
        /// A collection maintaining a list of all gradient stops in sequential order.
        /// </summary>
        private List<GradientStop> stops;

        /// <summary>
        /// The corner that starts the gradienting process (min color). 
        /// </summary>
        public Positions Origin
        {
            get { return origin; }
            set { origin = value; }
        }

        /// <summary>
        /// The corner that ends the gradienting process (max color).
        /// </summary>
        public Positions Target
        {
            get { return target; }
            set { target = value; }
        }

        private bool resize;
        /// <summary>
        /// Whether to redraw the gradient on every resize event or whether to simply resize existing bitmap
        /// </summary>
        public bool ResizeRedraw
        {
            get { return resize; }
            set { resize = value; }
        }

        /// <summary>
        /// A collection maintaining a list of all gradient stops in sequential order.
        /// </summary>
        public List<GradientStop> Stops
        {
            get { return stops; }
            set { stops = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initialises a new gradient from top-center to bottom-center with a single white color stop
        /// </summary>
        public Gradient()
            : this(new GradientStop(Color.White))
        {

        }

        /// <summary>
        /// Initialises a new gradient from top-center to bottom-center with the provided gradient stops
        /// </summary>
        /// <param name="stops">The gradient stops in sequential order</param>
        public Gradient(params GradientStop[] stops)
            : this(Positions.Top | Positions.Center, Positions.Bottom | Positions.Center, stops)
        {

        }

        Size lastSize = new Size(0, 0);
        Bitmap lastRender = null;
        string lastDeclaration = null;

        /// <summary>
        /// Initialises a new gradient from the specified origin to the specified target points with the provided gradient stops
        /// </summary>
        /// <param name="origin">The corner that starts the gradienting process (min color)</param>
        /// <param name="target">The corner that ends the gradienting process (max color)</param>
        /// <param name="stops">The gradient stops in sequential order</param>
        public Gradient(Positions origin, Positions target, params GradientStop[] stops)
        {
            this.Origin = origin;
            this.Target = target;
            this.Stops = new List<GradientStop>();
            this.Stops.AddRange(stops);
            this.ResizeRedraw = true;
        }

        /// <summary>
        /// Creates a gradient from the given declaration string
        /// </summary>
        /// <param name="gradientDeclaration">The declaration string of the gradient</param>
        public Gradient(string gradientDeclaration)
        {
            // Copies the parsed fields instead of keeping g, so this instance shares g's stop list
            // rather than a copy of it.
            Gradient g = (Gradient)conversionManager.ConvertFrom(gradientDeclaration);
            this.Origin = g.Origin;
            this.Target = g.Target;
            this.Stops = g.Stops;
            this.ResizeRedraw = g.ResizeRedraw;
        }

        #endregion

        #region Private Rendering Methods

        /// <summary>
        /// Renders the gradient using the supplied dependencies
        /// </summary>
        /// <param name="graphics">The rendering target to render the gradient to</param>
        /// <param name="renderArea">The rectangle where to render the gradient</param>
        public void RenderGradient(Graphics graphics, Rectangle renderArea)
        {
            // The target is cleared first so that bands skipped further down show as transparent
            // instead of keeping whatever was drawn before.
            graphics.Clear(Color.Transparent);
            if (Stops == null || Stops.Count == 0)
                graphics.FillRectangle(Brushes.White, renderArea);
            else if (Stops.Count == 1)
                graphics.FillRectangle(new SolidBrush(Stops[0].Colour), renderArea);
            else
            {
                //Calculates and sorts stops
                List<GradientStop> stopsSorted = new List<GradientStop>();
                // The copy is sorted instead of Stops, so the caller's order is left unchanged;
                // stops can be placed by percent or pixel, so they are compared by their absolute
                // offset along this area's length.
                stopsSorted.AddRange(Stops);
                stopsSorted.Sort(delegate(GradientStop o1, GradientStop o2) { 
                    if (o1.GetAbsoluteLocation(GetRenderLength(renderArea)) < o2.GetAbsoluteLocation(GetRenderLength(renderArea))) return -1;
                    else if (o1.GetAbsoluteLocation(GetRenderLength(renderArea)) > o2.GetAbsoluteLocation(GetRenderLength(renderArea))) return 1;
                    else return 0;
                });

                // The angle and length depend only on Origin, Target and the area, so they are
                // computed once before the loop.
                double step = GetRenderAngle(renderArea);
                float length = GetRenderLength(renderArea);
                // A gradient from Bottom to Top or from Right to Left is drawn as its opposite
                // and mirrored, so its first stop lies at the origin's edge.
                bool flipX = IsFlagPresent(Origin, Positions.Right) && IsFlagPresent(Target, Positions.Left);
                bool flipY = IsFlagPresent(Origin, Positions.Bottom) && IsFlagPresent(Target, Positions.Top);
                GraphicsState state = graphics.Save();
                graphics.TranslateTransform(flipX ? renderArea.Width : 0, flipY ? renderArea.Height : 0);
                graphics.ScaleTransform(flipX ? -1 : 1, flipY ? -1 : 1);

                //Now renders the parts needed
                for (int i = 0; i < stopsSorted.Count - 1; i++)
                {
                    GradientStop stop1 = stopsSorted[i];
                    GradientStop stop2 = stopsSorted[i + 1];
                    Point p1 = GetPoint(stop1.GetAbsoluteLocation(length), step);
                    Point p2 = GetPoint(stop2.GetAbsoluteLocation(length), step);

                    // Only the far end of each band is clamped to the area. A band whose far stop
                    // lies beyond the edge is cut short there, and when both stops lie beyond it
                    // p1 can equal p2 and the band is skipped.
                    if (p2.X > renderArea.Width)
                        p2.X = renderArea.Width;
                    if (p2.Y > renderArea.Height)
                        p2.Y = renderArea.Height;

                    //Nothing should be renderd if the gradient stops are equal
                    if (p1 == p2)
                        continue;
                    //Draws the point
                    LinearGradientBrush brush = new LinearGradientBrush(p1, p2, stop1.Colour, stop2.Colour);
                    Region region = GetRegion(p1, p2, step, renderArea);

                    //Regions extending beyond the render area are cut to it
                    if (region.GetBounds(graphics).Right > renderArea.Width || region.GetBounds(graphics).Bottom > renderArea.Height)
                        region.Intersect(new Rectangle(0, 0, renderArea.Width, renderArea.Height));

                    // GDI+ objects hold unmanaged handles, so the brush and region are disposed as
                    // soon as the band has been filled.
                    graphics.FillRegion(brush, region);
                    brush.Dispose();
                    region.Dispose();
                }
                graphics.Restore(state);
            }
        }

        /// <summary>
        /// Renders the gradient using the supplied dependencies
        /// </summary>
        /// <returns>A bitmap containing the rendered view of the current gradient</returns>
        public Bitmap RenderGradient(Rectangle renderArea)
        {
            // The cache is keyed on size and declaration, so changing Origin, Target or Stops
            // draws the gradient again.
            string declaration = ToString();
            if (lastSize == renderArea.Size && lastRender != null && lastDeclaration == declaration)
                return lastRender;
            // With ResizeRedraw off, the previous bitmap of the same gradient is stretched to the
            // new size instead of being redrawn.
            if (ResizeRedraw == false && lastRender != null && lastDeclaration == declaration)
            {
                Bitmap b = new Bitmap(renderArea.Width, renderArea.Height);
                Graphics g = Graphics.FromImage(b);
                g.DrawImage(lastRender, new Rectangle(0, 0, renderArea.Width, renderArea.Height));
                g.Save();
                g.Dispose();
                // The returned bitmap is the cached one and is disposed on the next render at a
                // different size, so a caller keeping an earlier result will find it disposed.
                lastRender.Dispose();
                lastRender = b;
                lastSize = renderArea.Size;
                return b;
            }

            // A Bitmap cannot have a zero or negative size, so a 1x1 bitmap is returned instead.
            // It is not cached.
            if (renderArea.Height<=0 || renderArea.Width <=0)
                return new Bitmap(1, 1);
            if (lastRender != null)
                lastRender.Dispose();
            Bitmap a = new Bitmap(renderArea.Width, renderArea.Height);
            Graphics graphics = Graphics.FromImage(a);
            RenderGradient(graphics, renderArea);
            graphics.Save();
            graphics.Dispose();
            lastRender = a;
            lastSize = renderArea.Size;
            lastDeclaration = declaration;
            return a;
        }

        /// <summary>
        /// Returns the distance the gradient covers: each axis adds its full extent when the
        /// gradient goes edge to edge, half of it when one end is Center, and nothing otherwise.
        /// For example, Top to Bottom on a 100x50 area gives 100, and TopLeft to BottomRight gives
        /// sqrt(100*100 + 50*50) ≈ 111.8.
        /// </summary>
        private float GetRenderLength(Rectangle renderArea)
        {
            float x = 0;
            float y = 0;

            if ((IsFlagPresent(Origin, Positions.Top) && IsFlagPresent(Target, Positions.Bottom)) || (IsFlagPresent(Origin, Positions.Bottom) && IsFlagPresent(Target, Positions.Top)))
            {
                y = renderArea.Height;
            }
            else if ((IsFlagPresent(Origin, Positions.Top) && IsFlagPresent(Target, Positions.Center)) || (IsFlagPresent(Origin, Positions.Center) && IsFlagPresent(Target, Positions.Bottom)))
            {
                // The division is done on ints, so an odd height loses its half pixel (51 / 2 =
                // 25).
                y = renderArea.Height / 2;
            }
            else if ((IsFlagPresent(Origin, Positions.Bottom) && IsFlagPresent(Target, Positions.Center)) || (IsFlagPresent(Origin, Positions.Center) && IsFlagPresent(Target, Positions.Top)))
            {
                y = renderArea.Height / 2;
            }
            else
            {
                y = 0;
            }

            if ((IsFlagPresent(Origin, Positions.Left) && IsFlagPresent(Target, Positions.Right)) || (IsFlagPresent(Origin, Positions.Right) && IsFlagPresent(Target, Positions.Left)))
            {
                x = renderArea.Width;
            }
            else if ((IsFlagPresent(Origin, Positions.Left) && IsFlagPresent(Target, Positions.Center)) || (IsFlagPresent(Origin, Positions.Center) && IsFlagPresent(Target, Positions.Right)))
            {
                x = renderArea.Width / 2;
            }
            else if ((IsFlagPresent(Origin, Positions.Right) && IsFlagPresent(Target, Positions.Center)) || (IsFlagPresent(Origin, Positions.Center) && IsFlagPresent(Target, Positions.Left)))
            {
                x = renderArea.Width / 2;
            }
            else
            {
                x = 0;
            }

            return (float)Math.Sqrt(y * y + x * x);
        }

        /// <summary>
        /// Returns the direction of travel in radians from the same flag tests, using units of 2
        /// for edge to edge and 1 for Center to edge, scaled by the area's height and width: TopLeft
        /// to BottomRight gives atan(height/width), so the gradient ends in the far corner.
        /// </summary>
        private double GetRenderAngle(Rectangle renderArea)
        {
            float y = 0;
            float x = 0;

            if ((IsFlagPresent(Origin, Positions.Top) && IsFlagPresent(Target, Positions.Bottom)) || (IsFlagPresent(Origin, Positions.Bottom) && IsFlagPresent(Target, Positions.Top)))
            {
                y = 2;
            }
            else if ((IsFlagPresent(Origin, Positions.Top) && IsFlagPresent(Target, Positions.Center)) || (IsFlagPresent(Origin, Positions.Center) && IsFlagPresent(Target, Positions.Bottom)))
            {
                y = 1;
            }
            else if ((IsFlagPresent(Origin, Positions.Bottom) && IsFlagPresent(Target, Positions.Center)) || (IsFlagPresent(Origin, Positions.Center) && IsFlagPresent(Target, Positions.Top)))
            {
                y = -1;
            }
            else
            {
                y = 0;
            }

            if ((IsFlagPresent(Origin, Positions.Left) && IsFlagPresent(Target, Positions.Right)) || (IsFlagPresent(Origin, Positions.Right) && IsFlagPresent(Target, Positions.Left)))
            {
                x = 2;
            }
            else if ((IsFlagPresent(Origin, Positions.Left) && IsFlagPresent(Target, Positions.Center)) || (IsFlagPresent(Origin, Positions.Center) && IsFlagPresent(Target, Positions.Right)))
            {
                x = 1;
            }
            else if ((IsFlagPresent(Origin, Positions.Right) && IsFlagPresent(Target, Positions.Center)) || (IsFlagPresent(Origin, Positions.Center) && IsFlagPresent(Target, Positions.Left)))
            {
                x = -1;
            }
            else
            {
                x = 0;
            }

            //Special cases first
            if (y == 0 && x >= 0)
            {
                return 0;
            }
            else if (y == 0)
            {
                return Math.PI;
            }
            else if (x == 0 && y > 0)
            {
                return Math.PI / 2;
            }
            else if (x == 0)
            {
                return -(Math.PI / 2);
            }

            return Math.Atan((y * renderArea.Height) / (x * renderArea.Width));
        }

        private bool IsFlagPresent(Positions Option, Positions Flag)
        {
            // Every bit of Flag must be set, so for a combined flag all of its bits have to be
            // present.
            return ((Option & Flag) == Flag);
        }

        private Point GetPoint(float offset, double angle)
        {
            // Abs folds every direction into the positive quadrant, so the points always run from
            // the top-left corner down and right. The rounding can make two close stops share a
            // point.
            return new Point((int)Math.Round(Math.Abs((Math.Cos(angle) * offset))), (int)Math.Round(Math.Abs((Math.Sin(angle) * offset))));
        }

        /// <summary>
        /// Builds the area one band covers. Axis-aligned bands are full-width or full-height strips
        /// between the two points. A diagonal band is the quadrilateral cut out between the two
        /// lines through the stops at right angles to the gradient, each meeting the X axis at
        /// length/cos(angle) and the Y axis at length/sin(angle).
        /// </summary>
        private Region GetRegion(PointF start, PointF end, double angle, RectangleF drawingRegion)
        {
            if (start.X == end.X)
            {
                //A horizontal stop
                GraphicsPath rp = new GraphicsPath();
                rp.AddRectangle(new RectangleF(0, start.Y, (drawingRegion.Width), (end.Y - start.Y)));
                Region r = new Region(rp);
                rp.Dispose();
                return r;
            }
            else if (start.Y == end.Y)
            {
                //A vertical stop
                GraphicsPath rp = new GraphicsPath();
                rp.AddRectangle(new RectangleF(start.X, 0, end.X - start.X, drawingRegion.Height));
                Region r = new Region(rp);
                rp.Dispose();
                return r;
            }

            GraphicsPath p = new GraphicsPath();
            p.AddLine(new PointF(0, (float)(GetVectorLength(start) / Math.Cos((Math.PI / 2) - angle))), new PointF((float)(GetVectorLength(start) / Math.Cos(angle)), 0));
            p.AddLine(new PointF((float)(GetVectorLength(start) / Math.Cos(angle)), 0), new PointF((float)(GetVectorLength(end) / Math.Cos(angle)), 0));
            p.AddLine(new PointF((float)(GetVectorLength(end) / Math.Cos(angle)), 0), new PointF(0, (float)(GetVectorLength(end) / Math.Cos((Math.PI / 2) - angle))));
            p.AddLine(new PointF(0, (float)(GetVectorLength(end) / Math.Cos((Math.PI / 2) - angle))), new PointF(0, (float)(GetVectorLength(start) / Math.Cos((Math.PI / 2) - angle))));
            p.CloseFigure();

            Region r2 = new Region(p);
            p.Dispose();

            return r2;
        }

        private float GetVectorLength(PointF vector)
        {
            return (float)Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y);
        }

        #endregion

        #region Conversion Members

        private static GradientEditor conversionManager = new GradientEditor();

        /// <summary>
        /// Converts the given string to a gradient
        /// </summary>
        /// <param name="value">The string containing the declaration of the gradients to convert</param>
        /// <returns>The gradient declared by the string</returns>
        public static Gradient FromString(string value)
        {
           return (Gradient)conversionManager.ConvertFrom(value);
        }

        /// <summary>
        /// Converts the given gradient as a declaration string
        /// </summary>
        /// <param name="grad">The gradient to convert</param>
        /// <returns>The declaration string of the gradient</returns>
        public static explicit operator string(Gradient grad)
        {
            return (string)conversionManager.ConvertTo(grad, typeof(string));
        }

        /// <summary>
        /// Converts the given gradient declaration to a gradient
        /// </summary>
        /// <param name="value">The gradient declaration to convert</param>
        /// <returns>A gradient declared by the given declaration string</returns>
        public static implicit operator Gradient(string value)
        {
            return (Gradient)conversionManager.ConvertFrom(value);
        }

        /// <summary>
        /// Returns the string representation of this gradient
        /// </summary>
        /// <returns>The string</returns>
        public override string ToString()
        {
            return (string)conversionManager.ConvertTo(this, typeof(string));
        }

        #endregion
    }
}
