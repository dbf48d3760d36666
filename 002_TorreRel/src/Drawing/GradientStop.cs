/*
 * A gradient stop pairs a colour with an offset, read either as a percentage or in pixels.
 * GetAbsoluteLocation turns the offset into a distance along a render length and counts negative
 * offsets back from the end. ToString and ToString(option) write the colour, a space, the offset,
 * then % or px, and the explicit string conversion parses that text back. The implicit conversion
 * to string uses ToString().
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;

namespace TorreRel.Drawing
{
    /// <summary>
    /// The type converter lets a property grid show and edit a stop in its text form.
    /// </summary>
    [Serializable()]
    [DisplayName("Gradient Stop")]
    [Description("Determines the colour on the gradient at a specific point")]
    [TypeConverter(typeof(GradientStopEditor))]
    public class GradientStop
    {
        public enum PositionType
        {
            Percentage,
            Absolute
        }

        private float offset;
        private Color colour;
        private PositionType positioning;

        public float Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        public Color Colour
        {
            get { return colour; }
            set { colour = value; }
        }

        public PositionType Positioning
        {
            get { return positioning; }
            set { positioning = value; }
        }

        /// <summary>
        /// A default stop is opaque white at 0%.
        /// </summary>
        public GradientStop()
            : this(Color.White)
        {
        }

        public GradientStop(Color colour)
            : this(colour, PositionType.Percentage, 0F)
        {
        }

        public GradientStop(Color colour, PositionType positioning, float offset)
        {
            this.Colour = colour;
            this.Positioning = positioning;
            this.Offset = offset;
        }

        /// <summary>
        /// Offsets are clamped to the range 0 to renderLength. With renderLength 200: Absolute 250
        /// gives 200, Absolute -50 gives 150, Percentage 25 gives 50, Percentage -25 gives 150 and
        /// Percentage -150 gives 0. A NaN offset passes none of the tests and returns renderLength.
        /// </summary>
        public float GetAbsoluteLocation(float renderLength)
        {
            if(Positioning == PositionType.Absolute && Offset >= 0)
                return Math.Min(Math.Max(0F, Offset), renderLength);
            if(Positioning == PositionType.Absolute && Offset < 0)
                return Math.Max(0F, Math.Min(renderLength + Offset, renderLength));
            if(Positioning == PositionType.Percentage && Offset >= 0)
                return Math.Min(Math.Max(0F, Offset), 100F) / 100 * renderLength;
            if(Positioning == PositionType.Percentage && Offset < 0)
                return Math.Min(renderLength - (Math.Min(Math.Abs(Offset), 100F) / 100 * renderLength), renderLength);
            return renderLength;
        }

        public override string ToString()
        {
            string output = "";
            // A named colour is written by name, e.g. "Red 50%", and the parser reads it back
            // through Color.FromName.
            if(Colour.IsNamedColor)
                output += Colour.Name + " ";
            else {
                // The short hex form is used when every channel is a multiple of 16 and writes
                // each channel divided by 16 as one digit. Alpha is left out when it is 255 and
                // written last otherwise. Example: R 0x30, G 0xA0, B 0, opaque gives "#3A0", and
                // the parser appends a 0 to each digit to get 0x30, 0xA0, 0 again.
                if(Colour.R % 16 == 0 && Colour.G % 16 == 0 && Colour.B % 16 == 0 && Colour.A == 255)
                    output += "#" + (Colour.R / 16).ToString("X") + (Colour.G / 16).ToString("X") + (Colour.B / 16).ToString("X") + " ";
                else if(Colour.R % 16 == 0 && Colour.G % 16 == 0 && Colour.B % 16 == 0 && Colour.A % 16 == 0)
                    output += "#" + (Colour.R / 16).ToString("X") + (Colour.G / 16).ToString("X") + (Colour.B / 16).ToString("X") + (Colour.A / 16).ToString("X") + " ";
                else if(Colour.A == 255)
                    output += "#" + Colour.R.ToString("X2") + Colour.G.ToString("X2") + Colour.B.ToString("X2") + " ";
                else
                    output += "#" + Colour.R.ToString("X2") + Colour.G.ToString("X2") + Colour.B.ToString("X2") + Colour.A.ToString("X2") + " ";
            }
            // The offset is written with a dot whatever the culture, the form the parse reads.
            output += this.Offset.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Absolute offsets get the px suffix, e.g. "#3A0 -20px".
            output += Positioning == PositionType.Percentage ? "%" : "px";
            return output;
        }

        /// <summary>
        /// Option "X" forces hex even for named colours and "RGB" forces rgb(...) notation, matched
        /// ignoring case. Any other option throws InvalidOperationException. Hex follows the same
        /// rules as ToString().
        /// </summary>
        public string ToString(string option)
        {
            bool forx = false;
            bool forrgb = false;
            if(option.Equals("X", StringComparison.InvariantCultureIgnoreCase))
                forx = true;
            else if(option.Equals("RGB", StringComparison.InvariantCultureIgnoreCase))
                forrgb = true;
            // In the rgb(...) form alpha appears as a fourth value only when it is below 255, e.g.
            // rgb(255, 0, 0, 128) 50%, and the parser reads a fourth value back as alpha.
            string output = "";
            if(forx && Colour.R % 16 == 0 && Colour.G % 16 == 0 && Colour.B % 16 == 0 && Colour.A == 255)
                output += "#" + (Colour.R / 16).ToString("X") + (Colour.G / 16).ToString("X") + (Colour.B / 16).ToString("X") + " ";
            else if(forx && Colour.R % 16 == 0 && Colour.G % 16 == 0 && Colour.B % 16 == 0 && Colour.A % 16 == 0)
                output += "#" + (Colour.R / 16).ToString("X") + (Colour.G / 16).ToString("X") + (Colour.B / 16).ToString("X") + (Colour.A / 16).ToString("X") + " ";
            else if(forx && Colour.A == 255)
                output += "#" + Colour.R.ToString("X2") + Colour.G.ToString("X2") + Colour.B.ToString("X2") + " ";
            else if(forx)
                output += "#" + Colour.R.ToString("X2") + Colour.G.ToString("X2") + Colour.B.ToString("X2") + Colour.A.ToString("X2") + " ";
            else if(forrgb && Colour.A < 255)
                output += "rgb(" + Colour.R + ", " + Colour.G + ", " + Colour.B + ", " + Colour.A + ") ";
            else if(forrgb)
                output += "rgb(" + Colour.R + ", " + Colour.G + ", " + Colour.B + ") ";
            else
                throw new InvalidOperationException("Unable to convert this gradient stop to the specified format");
            output += this.Offset.ToString(System.Globalization.CultureInfo.InvariantCulture);
            output += Positioning == PositionType.Percentage ? "%" : "px";
            return output;
        }

        public static explicit operator GradientStop(string val)
        {
            // Colour is one of three forms: a # with three to eight hex digits, rgb(...) with
            // three or four values of up to three digits, or a run of letters. Then come one
            // space, an optional minus, digits with an optional fraction, an optional space, and %
            // or px. The pattern is not anchored, so the first match anywhere in val is used.
            Regex r = new Regex("(?:(?<Colour>#[0-9A-Fa-f]{3,8})|(?<Colour>rgb\\((?:\\ ?[0-2]?[0-9]?[0-9]\\ ?),(?:\\ ?[0-2]?[0-9]?[0-9]\\ ?),(?:\\ ?[0-2]?[0-9]?[0-9]\\ ?)(?:,\\ ?[0-2]?[0-9]?[0-9]\\ ?)?\\))|(?<Colour>[a-zA-Z]+)) (?<Offset>\\-?[0-9]+(?:\\.[0-9]+)?)(?: )?(?<OffsetType>(?:\\%|px))", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            Match m = r.Match(val);
            // Text that does not match gives a Transparent stop at 0%.
            if(m == null || m.Length == 0)
                return new GradientStop(Color.Transparent);
            PositionType offsettype = m.Groups["OffsetType"].Value == "%" ? PositionType.Percentage : PositionType.Absolute;
            float offset = float.Parse(m.Groups["Offset"].Value, System.Globalization.CultureInfo.InvariantCulture);
            Color c = Color.Transparent;
            string co = m.Groups["Colour"].Value;
            // Three or six digits give an opaque colour. Four and eight digits carry alpha last and
            // pass it as FromArgb's first argument. Other digit counts leave the colour Transparent.
            if(co.StartsWith("#")) {
                // Short forms append a 0 to each digit, so "#F80" gives red 0xF0, green 0x80 and
                // blue 0.
                if(co.Length == 4)
                    c = Color.FromArgb(int.Parse(co.Substring(1, 1) + "0", System.Globalization.NumberStyles.HexNumber),
                                       int.Parse(co.Substring(2, 1) + "0", System.Globalization.NumberStyles.HexNumber),
                                       int.Parse(co.Substring(3, 1) + "0", System.Globalization.NumberStyles.HexNumber));
                else if(co.Length == 5)
                    c = Color.FromArgb(int.Parse(co.Substring(4, 1) + "0", System.Globalization.NumberStyles.HexNumber),
                                       int.Parse(co.Substring(1, 1) + "0", System.Globalization.NumberStyles.HexNumber),
                                       int.Parse(co.Substring(2, 1) + "0", System.Globalization.NumberStyles.HexNumber),
                                       int.Parse(co.Substring(3, 1) + "0", System.Globalization.NumberStyles.HexNumber));
                else if(co.Length == 7)
                    c = Color.FromArgb(int.Parse(co.Substring(1, 2), System.Globalization.NumberStyles.HexNumber),
                                       int.Parse(co.Substring(3, 2), System.Globalization.NumberStyles.HexNumber),
                                       int.Parse(co.Substring(5, 2), System.Globalization.NumberStyles.HexNumber));
                else if(co.Length == 9)
                    c = Color.FromArgb(int.Parse(co.Substring(7, 2), System.Globalization.NumberStyles.HexNumber),
                                       int.Parse(co.Substring(1, 2), System.Globalization.NumberStyles.HexNumber),
                                       int.Parse(co.Substring(3, 2), System.Globalization.NumberStyles.HexNumber),
                                       int.Parse(co.Substring(5, 2), System.Globalization.NumberStyles.HexNumber));
            } else if(co.StartsWith("rgb")) {
                // Strips "rgb(" and the closing bracket before splitting on commas, and
                // Convert.ToInt32 accepts the spaces around each value. The pattern allows values
                // up to 299, and FromArgb throws ArgumentException for any value above 255.
                co = co.Remove(0, 4);
                co = co.Remove(co.Length - 1, 1);
                string[] channels = co.Split(new char[] { ',' });
                if(channels.Length == 3)
                    c = Color.FromArgb(Convert.ToInt32(channels[0]), Convert.ToInt32(channels[1]), Convert.ToInt32(channels[2]));
                else if(channels.Length == 4)
                    c = Color.FromArgb(Convert.ToInt32(channels[3]), Convert.ToInt32(channels[0]), Convert.ToInt32(channels[1]), Convert.ToInt32(channels[2]));
            } else
                c = Color.FromName(co);
            return new GradientStop(c, offsettype, offset);
        }

        /// <summary>
        /// A null stop throws here because ToString is called on it.
        /// </summary>
        public static implicit operator string(GradientStop stop)
        {
            return stop.ToString();
        }
    }
}
