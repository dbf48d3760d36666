using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace TorreRel.Tests.UpdateLists
{
    /// <summary>
    /// Serves a folder over HTTP on 127.0.0.1 and counts the requests for each path.
    /// </summary>
    public sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "served-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public readonly Dictionary<string, int> Requests = new Dictionary<string, int>();

        public FileServer()
        {
            Directory.CreateDirectory(Folder);
            Url = "http://127.0.0.1:" + new Random().Next(20000, 40000) + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); } catch { return; }
            listener.BeginGetContext(Serve, null);
            string path = context.Request.Url.AbsolutePath.TrimStart('/');
            lock(Requests)
                Requests[path] = Requests.TryGetValue(path, out int n) ? n + 1 : 1;
            string file = Path.Combine(Folder, path);
            if(File.Exists(file)) {
                byte[] data = File.ReadAllBytes(file);
                context.Response.OutputStream.Write(data, 0, data.Length);
            } else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }

        public int RequestsFor(string path)
        {
            lock(Requests)
                return Requests.TryGetValue(path, out int n) ? n : 0;
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(Folder, true);
        }
    }
}
