/*
 * Converts a Gradient to and from text of the form linear-gradient(origin, target, stop, …).
 * ConvertTo writes the two positions and has GradientStopEditor write each stop. ConvertFrom takes
 * up to two leading position fields through ParsePositions, then uses a regex to cut the remaining
 * text into stop strings, each parsed by GradientStopEditor.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorreRel.Drawing
{
    public class GradientEditor : StringConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if(sourceType == typeof(string))
                return true;
            return base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if(destinationType == typeof(string))
                return true;
            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // value must be a Gradient. A null or other object leaves g null, and the first
            // property read throws.
            if(destinationType == typeof(string)) {
                Gradient g = value as Gradient;
                GradientStopEditor ed = new GradientStopEditor();
                string output = "linear-gradient(";
                // Any ", " inside a position's text becomes a space, so commas in the output only
                // separate fields and ParsePositions can OR the words back together.
                output += g.Origin.ToString().Replace(", ", " ") + ", ";
                output += g.Target.ToString().Replace(", ", " ") + ", ";
                foreach(GradientStop stop in g.Stops)
                    output += ed.ConvertTo(stop, typeof(string)) + ", ";
                // Drops the last ", " and closes the bracket, e.g. linear-gradient(Top, Bottom,
                // White 0%, Black 100%). With no stops this removes the separator after the
                // target.
                output = output.Remove(output.Length - 2, 2) + ")";
                return output;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string v = value as string;
            // value must be a non-null string with this exact prefix; anything else throws.
            if(!v.StartsWith("linear-gradient("))
                throw new ArgumentException("Cannot convert the provided value to a Gradient: " + value, "value");
            GradientStopEditor ed = new GradientStopEditor();
            Gradient g = new Gradient();
            v = v.Remove(0, "linear-gradient(".Length);
            // A limit of three pieces keeps all stops in the last piece, so commas inside rgb(...)
            // are not split here. Example: "Top, Bottom, White 0%, Black 100%)" gives "Top", "
            // Bottom" and " White 0%, Black 100%)".
            string[] vals = v.Split(new char[] { ',' }, 3);
            int index = 0;
            // Both leading pieces must name a position to be taken as origin and target. Otherwise
            // Top to Bottom is assumed and every piece is read as stops.
            if(ParsePositions(vals[0]) != null && ParsePositions(vals[1]) != null) {
                g.Origin = ParsePositions(vals[0]) ?? Gradient.Positions.Top;
                g.Target = ParsePositions(vals[1]) ?? Gradient.Positions.Bottom;
                index = 2;
            } else {
                g.Origin = Gradient.Positions.Top;
                g.Target = Gradient.Positions.Bottom;
            }
            // Either alternative fills Colour. The first takes an rgb(...) value plus the text
            // after it up to the next comma. The second takes a run with no brackets or commas
            // that is followed by a comma or the closing bracket. In the example above the matches
            // are " White 0%" and " Black 100%".
            Regex r = new Regex("(?<Colour>rgb\\([^()]+\\)[^,]+)|(?<Colour>[^(),]+)(?:,|\\))",
                                RegexOptions.Compiled | RegexOptions.CultureInvariant);
            string str = "";
            // Rejoins the stop pieces with commas and drops the leading comma, giving back the
            // text after the positions.
            for(int i = index; i < vals.Length; i++)
                str += "," + vals[i];
            if(str.Length > 0)
                str = str.Remove(0, 1);
            bool firstMatch = true;
            foreach(Match m in r.Matches(str)) {
                // Stops are cleared only once a match is found, so text with no stop keeps the
                // stops a new Gradient starts with.
                if(firstMatch) {
                    g.Stops.Clear();
                    firstMatch = false;
                }
                g.Stops.Add(ed.ConvertFrom(m.Groups["Colour"].Value) as GradientStop);
            }
            return g;
        }

        /// <summary>
        /// Each space-separated word that ends in a position name, ignoring case, ORs that flag in.
        /// "Center" is tested first, and words matching nothing are skipped. The closing bracket of
        /// text with no stops is not part of a word. Returns null when no word matches.
        /// </summary>
        private Gradient.Positions? ParsePositions(string value)
        {
            Gradient.Positions? p = null;
            string[] strs = value.Split(new char[] { ' ' });
            foreach(string str in strs) {
                string str2 = str.Trim().TrimEnd(')');
                if(str2.EndsWith("Center", StringComparison.InvariantCultureIgnoreCase)) {
                    if(p == null)
                        p = Gradient.Positions.Center;
                    else
                        p = p | Gradient.Positions.Center;
                } else if(str2.EndsWith("Top", StringComparison.InvariantCultureIgnoreCase)) {
                    if(p == null)
                        p = Gradient.Positions.Top;
                    else
                        p = p | Gradient.Positions.Top;
                } else if(str2.EndsWith("Bottom", StringComparison.InvariantCultureIgnoreCase)) {
                    if(p == null)
                        p = Gradient.Positions.Bottom;
                    else
                        p = p | Gradient.Positions.Bottom;
                } else if(str2.EndsWith("Left", StringComparison.InvariantCultureIgnoreCase)) {
                    if(p == null)
                        p = Gradient.Positions.Left;
                    else
                        p = p | Gradient.Positions.Left;
                } else if(str2.EndsWith("Right", StringComparison.InvariantCultureIgnoreCase)) {
                    if(p == null)
                        p = Gradient.Positions.Right;
                    else
                        p = p | Gradient.Positions.Right;
                }
            }
            return p;
        }
    }
}
