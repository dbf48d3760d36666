/*
 * Serves a fixed stream as the response of one web path. Every constructor chains to the last one,
 * which stores the stream, encoder and MIME type and installs a request handler. When no MIME type
 * is given, it is looked up in the registry from the extension of path. For each request the
 * handler builds the header set and returns DataStream with status OK, while Data and Response
 * copy and decode the same stream for callers that want bytes or text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using TorreRel.Net.Web.ContentEncoding;

namespace TorreRel.Net.Web
{
    /// <summary>
    /// Describes underlying web content to be returned to the client by the web host
    /// </summary>
    public class WebContent : WebPathBase
    {
        /// <summary>
        /// Data and the request handler both read this property, so the stream must support Length
        /// and Seek; replacing it changes what later requests receive.
        /// </summary>
        public Stream DataStream { get; set; }
        public byte[] Data { 
            get {
                // Reads the whole stream from its start, so every read gives the full content.
                byte[] data = new byte[DataStream.Length];
                DataStream.Seek(0, SeekOrigin.Begin);
                WebPacket.ReadAll(DataStream, data);
            return data;
            } 
        }
        public IContentEncoder Encoder { get; set; }
        public override string Response {
            // With no encoder set, the bytes are decoded by the library's UTF8 encoder.
            get { return (Encoder == null ? new TorreRel.Net.Web.ContentEncoding.UTF8() : Encoder).DecodedString(this.Data); }
            set { throw new InvalidOperationException(); }
        }
        public string MimeType { get; set; }
        /// <summary>
        /// Looks up the extension's "Content Type" value under HKEY_CLASSES_ROOT, falling back to
        /// "application/octet-stream" when the key or value is absent.
        /// </summary>
        static string GetMimeType(string Filename)
        {
            string mime = "application/octet-stream";
            // Lower-casing the extension makes ".HTML" look up the same ".html" key.
            string ext = System.IO.Path.GetExtension(Filename).ToLower();
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext);
            if (rk != null && rk.GetValue("Content Type") != null)
                mime = rk.GetValue("Content Type").ToString();
            if (rk != null)
                rk.Close();
            return mime;
        }
        /// <summary>
        /// This overload goes through the mimeType-and-encoder overload, so the file is offered as
        /// an attachment.
        /// </summary>
        public WebContent(string path, string fileName, Stream data, IContentEncoder encoder) : this(path, fileName, data, GetMimeType(path), encoder)
        {}
        public WebContent(string path, string fileName, Stream data, IContentEncoder encoder, bool downloadAsAttachment) :
            this(path, fileName, data, GetMimeType(path), encoder, downloadAsAttachment)
        { }
        /// <summary>
        /// With no flag and no encoder given, the content is served as an attachment and the
        /// encoder is null.
        /// </summary>
        public WebContent(string path, string fileName, Stream data, string mimeType)
            : this(path, fileName, data, mimeType, true)
        { }

        public WebContent(string path, string fileName, Stream data, string mimeType, bool downloadAsAttachment)
            : this(path, fileName, data, mimeType, null, downloadAsAttachment)
        { }
        public WebContent(string path, string fileName, Stream data, string mimeType, IContentEncoder encoder)
            : this(path, fileName, data, mimeType, encoder, true)
        { }
        public WebContent(string path, string fileName, Stream data, string mimeType, IContentEncoder encoder, bool downloadAsAttachment, params string[][] headerOptions)
        {
            Path = path;
            DataStream = data;
            Encoder = encoder;
            MimeType = mimeType;
            RequestHandler = new RequestProcessor((WebRequest request) =>
            {
                Dictionary<string, string> headerValues = new Dictionary<string, string>();
                // Each inner array holds a name and then a value; a repeated name makes Add throw,
                // and PreUserRequestHandler turns that into a server-error response.
                if (headerOptions != null)
                    for (int i = 0; i < headerOptions.Length; i++)
                        headerValues.Add(headerOptions[i][0], headerOptions[i][1]);
                // A caller-supplied Content-disposition header takes precedence; otherwise
                // attachments get "attachment;filename=" plus the file name.
                if (!headerValues.ContainsKey("Content-disposition"))
                    if (downloadAsAttachment)
                        headerValues.Add("Content-disposition", "attachment;filename=" + fileName);
                // DataStream and MimeType are read when each request arrives, not when the handler
                // is built.
                return new WebResponse(DataStream, MimeType, HTTPHeaderCode.OK, request, headerValues);
            });
        }
    }
}
