/*
 * Describes HTTP statuses and builds responses as lists of WebPacket objects. A header packet
 * comes first and, for responses with a body, the content follows cut into chunks and closed by an
 * empty one. The string constructors wrap the text as UTF-8 in a memory stream and all chain into
 * the stream constructor. Subclasses use the protected constructor to add only the packets they
 * need. Whether a Connection header is written depends on the status's KeepAlive and on the
 * request's own Connection header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TorreRel.Net.Web
{
    /// <summary>
    /// An HTTP status: its code, its description, and whether the host goes on reading from the
    /// client after sending it.
    /// </summary>
    public class HTTPHeaderCode
    {
        /// <summary>
        /// Only Continue is marked KeepAlive here, so of these statuses it alone gets no Connection
        /// header.
        /// </summary>
        public static readonly HTTPHeaderCode Continue = new HTTPHeaderCode(100, "Continue", true);
        public static readonly HTTPHeaderCode OK = new HTTPHeaderCode(200, "OK", false);
        public static readonly HTTPHeaderCode PartialContent = new HTTPHeaderCode(206, "Partial Content", false);
        public static readonly HTTPHeaderCode MovedPermanently = new HTTPHeaderCode(301, "Moved Permanently", false);
        public static readonly HTTPHeaderCode NotFound = new HTTPHeaderCode(404, "Not Found", false);
        public static readonly HTTPHeaderCode InvalidRange = new HTTPHeaderCode(416, "Requested Range Not Satisfiable", false);
        public static readonly HTTPHeaderCode ServerError = new HTTPHeaderCode(500, "Internal Server Error", false);

        public HTTPHeaderCode(int code, string description, bool keepAlive)
        {
            Code = code;
            Description = description;
            KeepAlive = keepAlive;
        }

        public int Code { get; private set; }
        public string Description { get; private set; }
        public bool KeepAlive { get; private set; }
    }

    /// <summary>
    /// A response to a request: a header packet (status line and headers), then the body in
    /// chunked packets closed by an empty chunk.
    /// </summary>
    public class WebResponse
    {
        /// <summary>
        /// The most bytes one body packet carries.
        /// </summary>
        public const int ChunkSize = 65536;

        public WebResponse(string response, WebRequest request)
            : this(response, "text/html", request)
        { }

        public WebResponse(string response, string mimeType, WebRequest request)
            : this(response, mimeType, HTTPHeaderCode.OK, request)
        { }

        public WebResponse(string response, string mimeType, HTTPHeaderCode code, WebRequest request)
            : this(response, mimeType, code, null, request)
        { }

        /// <summary>
        /// A null string is sent as an empty body: just the header packet and the closing empty
        /// chunk.
        /// </summary>
        public WebResponse(string response, string mimeType, HTTPHeaderCode code, Dictionary<string, string> headers, WebRequest request)
            : this(new MemoryStream(Encoding.UTF8.GetBytes(response ?? "")), mimeType, code, request, headers)
        { }

        public WebResponse(Stream content, string mimeType, WebRequest request, Dictionary<string, string> headers)
            : this(content, mimeType, HTTPHeaderCode.OK, request, headers)
        { }

        public WebResponse(Stream content, string mimeType, HTTPHeaderCode code, WebRequest request, Dictionary<string, string> headers)
            : this(code, request)
        {
            // Content-Type goes in first, so a caller's header of the same name overrides it.
            // Transfer-Encoding is set last, so no caller value can replace chunked.
            Dictionary<string, string> all = new Dictionary<string, string>();
            if (mimeType != null)
                all.Add("Content-Type", mimeType);
            if (headers != null)
                foreach (KeyValuePair<string, string> header in headers)
                    all[header.Key] = header.Value;
            all["Transfer-Encoding"] = "chunked";
            DataPackets.Add(HeaderPacket(all));
            // Reads content.Length, so the stream must be able to report its length. For 150000
            // bytes, chunks start at 0, 65536 and 131072 and hold 65536, 65536 and 18464 bytes.
            for (long start = 0; start < content.Length; start += ChunkSize)
                DataPackets.Add(new WebPacket(this, content, start, Math.Min(ChunkSize, content.Length - start), true));
            // The zero-length chunk ends the chunked body.
            DataPackets.Add(new WebPacket(this, content, 0, 0, true));
        }

        /// <summary>
        /// A response whose packets the derived class adds.
        /// </summary>
        protected WebResponse(HTTPHeaderCode code, WebRequest request)
        {
            HeaderCode = code;
            Request = request;
            DataPackets = new List<WebPacket>();
        }

        public HTTPHeaderCode HeaderCode { get; private set; }
        public WebRequest Request { get; private set; }
        public List<WebPacket> DataPackets { get; private set; }

        /// <summary>
        /// The status line and the headers; the packet's closing CRLF ends the header block.
        /// </summary>
        protected WebPacket HeaderPacket(Dictionary<string, string> headers)
        {
            StringBuilder text = new StringBuilder();
            // For NotFound this gives HTTP/1.1 404 Not Found.
            text.Append("HTTP/1.1 ").Append(HeaderCode.Code).Append(' ').Append(HeaderCode.Description).Append("\r\n");
            // Writes into the caller's dictionary. Keep-Alive is kept only when the request asked
            // for it, in any case; otherwise, and with a null request, the value is close.
            if (!HeaderCode.KeepAlive)
                headers["Connection"] = Request != null && "Keep-Alive".Equals(Request.HTTPProperties["Connection"], StringComparison.OrdinalIgnoreCase) ? "Keep-Alive" : "close";
            foreach (KeyValuePair<string, string> header in headers)
                text.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            return new WebPacket(this, Encoding.UTF8.GetBytes(text.ToString()));
        }
    }

    /// <summary>
    /// 401, asking the client for Basic credentials.
    /// </summary>
    public class WebAuthorizationResponse : WebResponse
    {
        /// <summary>
        /// Goes through the string constructor chain, so the page text is sent chunked, along with
        /// the WWW-Authenticate header that asks for Basic credentials.
        /// </summary>
        public WebAuthorizationResponse(WebRequest request)
            : base("<h1>401 Unauthorized</h1>You must log in to see this page", "text/html", new HTTPHeaderCode(401, "Unauthorized", false),
                new Dictionary<string, string> { { "WWW-Authenticate", "Basic realm=\"TorreRel\"" } }, request)
        { }
    }

    /// <summary>
    /// A status line and its headers with no body, such as 100 Continue.
    /// </summary>
    public class HeaderResponse : WebResponse
    {
        public HeaderResponse(HTTPHeaderCode code, WebRequest request)
            : base(code, request)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // Codes not marked KeepAlive announce an empty body with Content-Length 0 and get a
            // Connection header from HeaderPacket. A KeepAlive code such as Continue is sent as
            // its bare status line.
            if (!code.KeepAlive)
                headers.Add("Content-Length", "0");
            DataPackets.Add(HeaderPacket(headers));
        }
    }
}
