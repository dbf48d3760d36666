using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace TorreRel.Drawing
{
    /// <summary>
    /// Converts gradient stops to and from their declaration strings
    /// </summary>
    public class GradientStopEditor : ExpandableObjectConverter
    {
        #region TypeConverter Members

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(String))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            String s = value as String;
            // Accepts a colour written as #hex of 3 to 8 digits, as rgb(r,g,b) or rgb(r,g,b,a), or
            // as a bare name, followed by a single space, a number that may be negative or have
            // decimals, and % or px. The colour pattern is not anchored, so text before it can be
            // matched as part of a name.
            Regex gradientRegex = new Regex(@"(?:(?<Colour>#[0-9A-Fa-f]{3,8})|(?<Colour>rgb\((?:\ ?[0-2]?[0-9]?[0-9]\ ?),(?:\ ?[0-2]?[0-9]?[0-9]\ ?),(?:\ ?[0-2]?[0-9]?[0-9]\ ?)(?:,\ ?[0-2]?[0-9]?[0-9]\ ?)?\))|(?<Colour>[a-zA-Z]+)) (?<Offset>\-?[0-9]+(?:\.[0-9]+)?)(?: )?(?<OffsetType>(?:\%|px))", RegexOptions.Compiled | RegexOptions.CultureInvariant);

            Match m = gradientRegex.Match(s);

            // Text that does not match does not throw; it yields a transparent stop at the default
            // position.
            if (m == null || m.Length == 0)
                return new GradientStop(Color.Transparent);

            GradientStop.PositionType type = (m.Groups["OffsetType"].Value == "%" ? GradientStop.PositionType.Percentage : GradientStop.PositionType.Absolute);
            // The pattern only takes a dot as the decimal separator, so the offset is read with the
            // invariant culture.
            float offset = float.Parse(m.Groups["Offset"].Value, CultureInfo.InvariantCulture);
            Color col = Color.Transparent;

            //Now we need to compile the color instance
            string colValue = m.Groups["Colour"].Value;
            if (colValue.StartsWith("#"))
            {
                if (colValue.Length == 4)
                {
                    // Each short digit is padded with a trailing 0, so "#F80" becomes 0xF0, 0x80,
                    // 0x00. ConvertTo writes value / 16, so this round trip keeps the value. Hex
                    // lengths of 5 or 7 digits leave the colour transparent.
                    col = Color.FromArgb(int.Parse(colValue.Substring(1, 1) + "0", NumberStyles.HexNumber), int.Parse(colValue.Substring(2, 1) + "0", NumberStyles.HexNumber), int.Parse(colValue.Substring(3, 1) + "0", NumberStyles.HexNumber));
                }
                else if (colValue.Length == 5)
                {
                    // The short form with alpha, read as RGBA like the 8-digit form.
                    col = Color.FromArgb(int.Parse(colValue.Substring(4, 1) + "0", NumberStyles.HexNumber), int.Parse(colValue.Substring(1, 1) + "0", NumberStyles.HexNumber), int.Parse(colValue.Substring(2, 1) + "0", NumberStyles.HexNumber), int.Parse(colValue.Substring(3, 1) + "0", NumberStyles.HexNumber));
                }
                else if (colValue.Length == 7)
                {
                    col = Color.FromArgb(int.Parse(colValue.Substring(1, 2), NumberStyles.HexNumber), int.Parse(colValue.Substring(3, 2), NumberStyles.HexNumber), int.Parse(colValue.Substring(5, 2), NumberStyles.HexNumber));
                }
                else if (colValue.Length == 9)
                {
                    // The 8-digit form is read as RRGGBBAA, with alpha last, which is why alpha
                    // comes from the final two digits.
                    col = Color.FromArgb(int.Parse(colValue.Substring(7, 2), NumberStyles.HexNumber), int.Parse(colValue.Substring(1, 2), NumberStyles.HexNumber), int.Parse(colValue.Substring(3, 2), NumberStyles.HexNumber), int.Parse(colValue.Substring(5, 2), NumberStyles.HexNumber));
                }
            }
            else if (colValue.StartsWith("rgb"))
            {
                // Removes the "rgb(" prefix and the closing parenthesis, leaving the
                // comma-separated numbers.
                colValue = colValue.Remove(0, 4);
                colValue = colValue.Remove(colValue.Length - 1, 1);
                string[] values = colValue.Split(',');

                if (values.Length == 3)
                    col = Color.FromArgb(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
                else if (values.Length == 4)
                    col = Color.FromArgb(Convert.ToInt32(values[3]), Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
            }
            else
            {
                // An unknown name gives a colour with all components zero rather than an
                // exception.
                col = Color.FromName(colValue);
            }

            return new GradientStop(col, type, offset);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(String))
            {
                GradientStop gs = value as GradientStop;

                string colour = "";

                // The shortest form that loses nothing is chosen: a name, then three digits when
                // each component is a multiple of 16 and it is opaque, then four, then six, and
                // eight otherwise.
                if (gs.Colour.IsNamedColor)
                    colour += gs.Colour.Name + " ";
                else if (gs.Colour.R % 16 == 0 && gs.Colour.G % 16 == 0 && gs.Colour.B % 16 == 0 && gs.Colour.A == 255)
                    colour += "#" + (gs.Colour.R / 16).ToString("X") + (gs.Colour.G / 16).ToString("X") + (gs.Colour.B / 16).ToString("X") + " ";
                else if (gs.Colour.R % 16 == 0 && gs.Colour.G % 16 == 0 && gs.Colour.B % 16 == 0 && gs.Colour.A % 16 == 0)
                    colour += "#" + (gs.Colour.R / 16).ToString("X") + (gs.Colour.G / 16).ToString("X") + (gs.Colour.B / 16).ToString("X") + (gs.Colour.A / 16).ToString("X") + " ";
                else if (gs.Colour.A == 255)
                    colour += "#" + gs.Colour.R.ToString("X2") + gs.Colour.G.ToString("X2") + gs.Colour.B.ToString("X2") + " ";
                else
                    colour += "#" + (gs.Colour.R < 16 ? "0" : "") + gs.Colour.R.ToString("X") +
                     (gs.Colour.G < 16 ? "0" : "") + gs.Colour.G.ToString("X") +
                     (gs.Colour.B < 16 ? "0" : "") +
                     gs.Colour.B.ToString("X") + (gs.Colour.A < 16 ? "0" : "") + gs.Colour.A.ToString("X") + " ";

                // The offset is written with the invariant culture, matching the parse above.
                colour += gs.Offset.ToString(CultureInfo.InvariantCulture);

                colour += gs.Positioning == GradientStop.PositionType.Percentage ? "%" : "px";
                return colour;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
        #endregion
    }
}
