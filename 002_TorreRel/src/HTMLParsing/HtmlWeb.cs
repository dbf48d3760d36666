using System.Net;
using HtmlAgilityPack;

namespace TorreRel.HTMLParsing
{
    /// <summary>
    /// HtmlAgilityPack's HtmlWeb that also sends Cookies with the page's request when UseCookies
    /// is set and PreRequest lets the request go.
    /// </summary>
    public class HtmlWeb : HtmlAgilityPack.HtmlWeb
    {
        private CookieCollection cookies = new CookieCollection();

        public CookieCollection Cookies
        {
            get { return cookies; }
        }

        public new HtmlDocument Load(string url)
        {
            PreRequestHandler handler = PreRequest;
            PreRequest = request => {
                if(handler != null && !handler(request))
                    return false;
                if(UseCookies) {
                    if(request.CookieContainer == null)
                        request.CookieContainer = new CookieContainer();
                    request.CookieContainer.Add(request.RequestUri, Cookies);
                }
                return true;
            };
            try {
                return base.Load(url);
            } finally {
                PreRequest = handler;
            }
        }
    }
}
