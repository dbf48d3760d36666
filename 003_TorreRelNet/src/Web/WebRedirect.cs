/*
 * Answers requests to its path with a 301 and an empty text/plain body, which sends the client on
 * to DestinationPath.
 */
using System.Collections.Generic;
using System.IO;
using TorreRel.Net.Web.ContentEncoding;

namespace TorreRel.Net.Web
{
    /// <summary>
    /// Redirects the client from a web path to a destination path
    /// </summary>
    public class WebRedirect : WebPathBase
    {
        public string DestinationPath { get; set; }
        public WebRedirect(string path, string destPath) {
            Path = path;
            DestinationPath = destPath;
            RequestHandler = new RequestProcessor((WebRequest request) =>
            {
                var headers = new Dictionary<string,string>();
                // DestinationPath is read per request, so changing it later changes where clients
                // are sent.
                headers.Add("Location", DestinationPath);
                return new WebResponse("", "text/plain", HTTPHeaderCode.MovedPermanently,
                   headers, request); });
        }
    }
}
