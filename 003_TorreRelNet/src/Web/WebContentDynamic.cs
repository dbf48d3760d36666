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
    public class WebContentDynamic : WebPathBase
    {
        public delegate DynamicContent DynamicContentRequestHandler(WebRequest request);
        /// <summary>
        /// Hidden so callers set ContentRequestHandler instead of replacing the processor built in
        /// the constructor.
        /// </summary>
        new RequestProcessor RequestHandler { get { return base.RequestHandler; } set { base.RequestHandler = value; } }
        /// <summary>
        /// Returns the ContentEncoder responsible for decoding the passed bytes to actual 
        /// textual client information
        /// </summary>
        public IContentEncoder Encoder { get; set; }
        public override string Response {
            get { throw new InvalidOperationException(); }
            set { throw new InvalidOperationException(); }
        }
        /// <summary>
        /// When the host recognizes the web path is handled by this object, it will call
        /// the ContentRequestHandler lamba function in order to get the underlying data.
        /// 
        /// If one is not returned, an error web response will be returned to the client
        /// </summary>
        public DynamicContentRequestHandler ContentRequestHandler { get; set; }
        public WebContentDynamic(string path, DynamicContentRequestHandler contentRequestHandler) : this(path, contentRequestHandler, null)
        { }
        public WebContentDynamic(string path, DynamicContentRequestHandler contentRequestHandler,
            params string[][] headerOptions) : this(path, null, contentRequestHandler, headerOptions)
        { }
        public WebContentDynamic(string path, IContentEncoder encoder, DynamicContentRequestHandler contentRequestHandler,
            params string[][] headerOptions) 
        {
            Path = path;
            Encoder = encoder;
            ContentRequestHandler = contentRequestHandler;
            RequestHandler = new RequestProcessor((WebRequest request) =>
            {
                // A null result gives 404; a non-empty ErrorMessage is returned as the body in
                // place of the content.
                DynamicContent content = ContentRequestHandler(request);
                if (content == null)
                    return new WebResponse("<h1>File Not Found</h1>The requested resource could not be found on the server",
                        "text/html", HTTPHeaderCode.NotFound, request);
                //If a custom error message has been returned
                if(!String.IsNullOrEmpty(content.ErrorMessage))
                    return new WebResponse(content.ErrorMessage, content.ContentMimeType, request);
                //Verify the content value was set
                if(content.ContentStream == null)
                    return new WebResponse("<h1>File Not Found</h1>The requested resource could not be found on the server",
                        "text/html", HTTPHeaderCode.NotFound, request);
                Dictionary<string, string> headerValues = new Dictionary<string, string>();
                if (headerOptions != null)
                    for (int i = 0; i < headerOptions.Length; i++)
                        headerValues.Add(headerOptions[i][0], headerOptions[i][1]);
                // Attachments get "attachment;filename=", other content inline "filename="; a
                // caller-supplied Content-disposition always wins.
                if (content.IsAttachment && !headerValues.ContainsKey("Content-disposition"))
                    headerValues.Add("Content-disposition", "attachment;filename="+content.FileName);
                else if(!headerValues.ContainsKey("Content-disposition"))
                    headerValues.Add("Content-disposition", "filename=" + content.FileName);
                //a requested byte range is returned as a partial response
                if (request.HTTPProperties.ContainsKey("Range"))
                {
                    //Progressive transfers are chunked based on bytes, so range "875-1099"
                    //means we return bytes 875 through 1099
                    int startIndex = 0;
                    int length = 0;
                    string range = request.HTTPProperties["Range"];
                    // A Range value not starting with "bytes" is ignored and the whole stream is
                    // returned.
                    if (!range.StartsWith("bytes"))
                    {
                        return new WebResponse(content.ContentStream, content.ContentMimeType, request, headerValues);
                    }
                    // Strips the six characters of "bytes " or "bytes=", leaving forms such as
                    // "-500", "875-" or "875-1099".
                    range = range.Remove(0, "bytes ".Length);
                    // A suffix range "-500" on a 2000-byte stream gives startIndex 1500 and length
                    // 500.
                    if (range[0] == '-')
                    {
                        length = Convert.ToInt32(range.Remove(0, 1));
                        startIndex = (int)content.ContentStream.Length - length;
                    }
                    else if (range[range.Length - 1] == '-')
                    {
                        startIndex = Convert.ToInt32(range.Remove(range.Length - 1, 1));
                        length = (int)content.ContentStream.Length - startIndex;
                    }
                    else
                    {
                        // "875-1099" is inclusive, so length is 1099 - 875 + 1 = 225.
                        startIndex = Convert.ToInt32(range.Split('-')[0]);
                        int last = Convert.ToInt32(range.Split('-')[1]);
                        length = last - startIndex + 1;
                    }
                    // Rejected ranges get the invalid-range code; a non-numeric range throws and
                    // becomes the generic 500 response.
                    if (startIndex < 0 || startIndex > content.ContentStream.Length ||
                        startIndex + length > content.ContentStream.Length || length <= 0)
                    {
                        content.ContentStream.Dispose();
                        return new WebResponse("The byte range specified was invalid", "text/plain", 
                            HTTPHeaderCode.InvalidRange, request);
                    }
                    byte[] data = new byte[length];
                    content.ContentStream.Seek(startIndex, SeekOrigin.Begin);
                    WebPacket.ReadAll(content.ContentStream, data);
                    var ms = new MemoryStream(data);
                    headerValues.Add("Cache-Control", "max-age");
                    // Content-Range end is inclusive: start 875, length 225, total 2000 gives
                    // "bytes 875-1099/2000".
                    headerValues.Add("Content-Range", "bytes " + startIndex + "-" + (startIndex + length - 1) + "/" + content.ContentStream.Length);
                    // Only the copied part is handed on, so the handler's stream is done with.
                    content.ContentStream.Dispose();
                    //returns a smaller part of the full content based on the byte-range the client requested
                    return new WebResponse(ms, content.ContentMimeType, HTTPHeaderCode.PartialContent, request, headerValues);
                }
                else
                    return new WebResponse(content.ContentStream, content.ContentMimeType, HTTPHeaderCode.OK, request, headerValues);
            });
        }
    }
}
