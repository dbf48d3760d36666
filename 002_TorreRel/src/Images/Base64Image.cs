/*
 * Converts images to and from Base64 text, writing them as PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace TorreRel.Images
{
    public class Base64Image
    {
        public static Bitmap Process(string base64Image)
        {
            // An empty string gives null. Text that is not Base64 makes FromBase64String throw
            // FormatException.
            if(base64Image.Length > 0) {
                var bytes = Convert.FromBase64String(base64Image);
                // The stream is left open because a Bitmap built from a stream needs it for the
                // bitmap's lifetime.
                var ms = new MemoryStream(bytes);
                return new Bitmap(ms);
            } else
                return null;
        }

        /// <summary>
        /// A null image gives an empty string, and the output is broken into lines of 76
        /// characters.
        /// </summary>
        public static string Encode(Image image)
        {
            if(image != null) {
                MemoryStream ms = new MemoryStream();
                image.Save(ms, ImageFormat.Png);
                byte[] data = ms.ToArray();
                return Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks);
            }
            return "";
        }

        public static string Encode(Image image, Base64FormattingOptions format)
        {
            if(image != null) {
                MemoryStream ms = new MemoryStream();
                image.Save(ms, ImageFormat.Png);
                byte[] data = ms.ToArray();
                return Convert.ToBase64String(data, format);
            }
            return "";
        }
    }
}
