/*
 * Holds web paths and finds one by request path, returning the first match in list order, or null
 * when nothing matches.
 */
using System;
using System.Collections.Generic;

namespace TorreRel.Net.Web
{
    public class WebPageList : List<WebPathBase>
    {
        /// <summary>
        /// Compares with ==, so case matters, and a leading slash missing on either side is
        /// tolerated: "index.html" and "/index.html" find each other.
        /// </summary>
        public WebPathBase this[string path]
        {
            get
            {
                foreach (WebPathBase web in this)
                {
                    if (web.Path == path) return web;
                    if (web.Path == "/" + path) return web;
                    if ("/" + web.Path == path) return web;
                }
                return null;
            }
        }

        public WebPathBase this[string path, bool caseSensitive]
        {
            get
            {
                foreach (WebPathBase web in this)
                {
                    // Case-insensitive matching uses the invariant culture, so "/Index.HTML" finds
                    // "/index.html" when caseSensitive is false.
                    if (web.Path.Equals(path, caseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase))
                        return web;
                    if (web.Path.Equals("/" + path, caseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase))
                        return web;
                    if (("/" + web.Path).Equals(path, caseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase))
                        return web;
                }
                return null;
            }
        }
    }
}
