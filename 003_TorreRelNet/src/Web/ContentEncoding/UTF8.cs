using System;

namespace TorreRel.Net.Web.ContentEncoding
{
    /// <summary>
    /// Content that is UTF-8 text: the bytes are sent as they are and read as UTF-8.
    /// </summary>
    public class UTF8 : IContentEncoder
    {
        public String EncodingName
        {
            get { return "utf-8"; }
        }

        public Byte[] Encode(Byte[] data)
        {
            return data;
        }

        public String EncodedString(Byte[] data)
        {
            return System.Text.Encoding.UTF8.GetString(data);
        }

        public Byte[] Decode(Byte[] data)
        {
            return data;
        }

        public String DecodedString(Byte[] data)
        {
            return System.Text.Encoding.UTF8.GetString(data);
        }
    }
}
