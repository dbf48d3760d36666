/*
 * Serves files from a private temporary folder through a loopback server and counts requests per
 * path, so update tests can check how often a file was fetched. A request counts even when the
 * file is missing and the answer is 404.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorreRel.Tests.UpdateLists
{
    /// <summary>
    /// Serves a folder over HTTP on 127.0.0.1 and counts the requests for each path.
    /// </summary>
    public sealed class FileServer : IDisposable
    {
        private readonly LoopbackServer server;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "served-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Dictionary<string, int> requests = new Dictionary<string, int>();

        public FileServer()
        {
            Directory.CreateDirectory(Folder);
            server = new LoopbackServer("/", context => {
                // The URL path minus its leading '/' is both the counter key and the file name
                // under Folder, so "/list.xml" maps to "list.xml".
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                lock(requests)
                    requests[path] = RequestsFor(path) + 1;
                string file = Path.Combine(Folder, path);
                if(File.Exists(file)) {
                    byte[] data = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                } else
                    context.Response.StatusCode = 404;
                // Returns null because the response body, or the 404 status, is set on the context
                // directly.
                return null;
            });
            Url = server.Url;
        }

        public int RequestsFor(string path)
        {
            lock(requests)
                return requests.TryGetValue(path, out int n) ? n : 0;
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
