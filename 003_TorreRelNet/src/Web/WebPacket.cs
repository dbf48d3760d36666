using System;
using System.IO;
using System.Text;

namespace TorreRel.Net.Web
{
    /// <summary>
    /// Represents a single packet sent back to the client from the host, in a WebResponse
    /// that uses multiple packets
    /// </summary>
    public class WebPacket
    {
        public WebPacket(WebResponse response, Stream data)
            : this(response, data, null)
        { }
        public WebPacket(WebResponse response, Stream data, ContentEncoding.IContentEncoder encoding)
        {
            Parent = response;
            Encoder = encoding;
            // Reads the whole stream from its start; encoding is applied after reading, so
            // Length reflects encoded bytes.
            Data = new byte[data.Length];
            data.Seek(0, SeekOrigin.Begin);
            ReadAll(data, Data);
            if (Encoder != null)
                Data = Encoder.Encode(Data);
        }
        public WebPacket(WebResponse response, byte[] data)
            : this(response, data, null)
        { }
        public WebPacket(WebResponse response, byte[] data, ContentEncoding.IContentEncoder encoding)
        {
            Parent = response;
            Encoder = encoding;
            Data = data;
            if (Encoder != null)
                Data = Encoder.Encode(Data);
        }

        /// <summary>
        /// No encoder is ever set by this constructor, so Data is sent as read from the stream.
        /// </summary>
        public WebPacket(WebResponse response, Stream data, long startIndex, long length, bool chunked = false)
        {
            Parent = response;
            IsChunked = chunked;
            Data = new byte[length];
            data.Seek(startIndex, SeekOrigin.Begin);
            ReadAll(data, Data);
            if (Encoder != null)
                Data = Encoder.Encode(Data);
        }

        public WebPacket(WebResponse response, Stream data, long startIndex, long length, ContentEncoding.IContentEncoder encoder, bool chunked = false)
        {
            Parent = response;
            Encoder = encoder;
            IsChunked = chunked;
            Data = new byte[length];
            data.Seek(startIndex, SeekOrigin.Begin);
            ReadAll(data, Data);
            if (Encoder != null)
                Data = Encoder.Encode(Data);
        }

        /// <summary>
        /// Fills the buffer, reading again while the stream returns fewer bytes than asked for.
        /// </summary>
        internal static void ReadAll(Stream data, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = data.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                    break;
                read += count;
            }
        }

        public bool IsChunked { get; private set; }
        /// <summary>
        /// Returns the response parent to this packet
        /// </summary>
        public WebResponse Parent { get; private set; }
        /// <summary>
        /// Returns the string Encoder used to encode/decode the data in the packet
        /// </summary>
        public TorreRel.Net.Web.ContentEncoding.IContentEncoder Encoder { get; private set; }
        /// <summary>
        /// returns the HTTP-compliant header section of the packet
        /// </summary>
        public string Header
        {
            get
            {
                string header = "";
                // In chunked mode the header is the data length in uppercase hex and CRLF, so 255
                // bytes give "FF\r\n".
                if (IsChunked)
                    header += Length.ToString("X") + "\r\n";
                return header;
            }
        }
        /// <summary>
        /// returns the non-headers data in the packet
        /// </summary>
        public byte[] Data { get; private set; }
        /// <summary>
        /// Returns the complete data to be sent back to the client as part of the packet
        /// </summary>
        public byte[] PacketData
        {
            get
            {
                byte[] h = Encoding.UTF8.GetBytes(Header);
                // Every packet ends with CRLF, which closes a chunk in chunked framing; two bytes
                // are reserved for it.
                byte[] dat = new byte[h.Length + Data.Length + 2];
                Array.Copy(h, dat, h.Length);
                Array.Copy(Data, 0, dat, h.Length, Data.Length);
                byte[] tail = new byte[2] { 0x0D, 0x0A };
                Array.Copy(tail, 0, dat, h.Length + Data.Length, 2);
                return dat;
            }
        }
        /// <summary>
        /// Returns the length of the current packet
        /// </summary>
        public long Length { get { return Data.LongLength; } }
    }
}
