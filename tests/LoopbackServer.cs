/*
 * Serves HTTP on a random local port until disposed, handing each request to a caller-supplied
 * function and writing back the text it returns.
 */
using System;
using System.Net;
using System.Text;

namespace TorreRel.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 for the tests: each request goes to the handler, whose text is
    /// the answer.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<HttpListenerContext, string> handler;
        public readonly string Url;

        public LoopbackServer(string path, Func<HttpListenerContext, string> handler)
        {
            this.handler = handler;
            // The port is drawn from 20000 to 49999, and path must end in a slash for HttpListener
            // to accept the prefix.
            Url = "http://127.0.0.1:" + new Random().Next(20000, 50000) + path;
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            // After Close, EndGetContext throws; returning here ends the accept loop.
            try { context = listener.EndGetContext(result); } catch { return; }
            // The next request is awaited before this one is handled, so a slow handler does not
            // hold up others.
            listener.BeginGetContext(Serve, null);
            string answer = handler(context);
            // A null answer sends an empty body; the response is closed either way.
            if(answer != null) {
                byte[] data = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
