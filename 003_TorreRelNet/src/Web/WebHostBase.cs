/*
 * Holds the listening socket, page list, user list and TLS settings of an HTTP host, and leaves
 * starting, stopping and sending responses to a derived class. Derived classes pass the raw
 * request text to the parsing helpers, which pull out the protocol, target, version, headers and
 * url-encoded fields. They call the On methods, which keep the list of connected clients and raise
 * the public events. The client list is shared across threads and is only touched under its own
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace TorreRel.Net.Web
{
    /// <summary>
    /// The parts of an HTTP host that do not depend on how it reads from its clients: its
    /// listener, pages, users and TLS settings, the parsing of requests, and its events.
    /// </summary>
    public abstract class WebHostBase
    {
        /// <summary>
        /// Guarded by locking on itself. ConnectedClients hands out copies, so callers can loop
        /// over them while clients come and go.
        /// </summary>
        private readonly List<WebClient> connectedClients = new List<WebClient>();

        protected WebHostBase(IPAddress address, int port)
        {
            HostListener = new TcpListener(address, port);
            Pages = new WebPageList();
            Users = new List<ILoginCredentials>();
        }

        protected WebHostBase(IPAddress address, int port, SslProtocols encryptionProtocol, X509Certificate hostCertificate)
            : this(address, port)
        {
            EncryptionProtocol = encryptionProtocol;
            ServerCertificate = hostCertificate;
            // Encryption is switched on only when a certificate is given. The protocol is stored
            // either way.
            EncryptedConnections = hostCertificate != null;
        }

        public TcpListener HostListener { get; protected set; }

        /// <summary>
        /// True from Start until Stop.
        /// </summary>
        public bool Listening { get; protected set; }

        /// <summary>
        /// A copy of the clients connected now.
        /// </summary>
        public List<WebClient> ConnectedClients
        {
            get { lock(connectedClients) return new List<WebClient>(connectedClients); }
        }

        public WebPageList Pages { get; set; }
        public WebPathBase DefaultPage { get; set; }
        public bool CaseSensitivePaths { get; set; }

        /// <summary>
        /// Users who may see every page; with none listed, only the pages' own users are asked for.
        /// </summary>
        public List<ILoginCredentials> Users { get; set; }

        public bool EncryptedConnections { get; set; }
        public X509Certificate ServerCertificate { get; set; }
        public bool RequireClientCertificate { get; set; }
        public SslProtocols EncryptionProtocol { get; set; }

        public abstract bool Start();
        public abstract bool Start(int port);
        public abstract bool Start(IPAddress address, int port);
        public abstract void Stop();
        protected abstract bool SendResponse(WebClient client, WebPathBase page, WebResponse response);

        #region Request parsing

        /// <summary>
        /// GET or POST by the request line; anything else is data following an earlier request.
        /// </summary>
        protected Protocol GetRequestProtocol(string request)
        {
            // The trailing space and the case matter, so "get /" or "GETX" counts as Data.
            if(request.StartsWith("GET "))
                return Protocol.GET;
            if(request.StartsWith("POST "))
                return Protocol.POST;
            return Protocol.Data;
        }

        private static string[] RequestLine(string request)
        {
            int end = request.IndexOf("\r\n");
            // With no CRLF, the whole text is the line. For "GET /a%20b?x=1 HTTP/1.1" the parts
            // are GET, /a%20b?x=1 and HTTP/1.1.
            return (end < 0 ? request : request.Substring(0, end)).Split(' ');
        }

        protected URL GetHTTPRequestURL(string request)
        {
            string[] line = RequestLine(request);
            // A request line with no target is treated as the root.
            string target = line.Length > 1 ? line[1] : "/";
            int query = target.IndexOf('?');
            if(query < 0)
                return new URL(Uri.UnescapeDataString(target), "");
            // Only the path is unescaped here, giving /a b and x=1 for the example above. The
            // query stays raw because ParseParameters decodes each field.
            return new URL(Uri.UnescapeDataString(target.Substring(0, query)), target.Substring(query + 1));
        }

        protected Version GetHTTPVersion(string request)
        {
            string[] line = RequestLine(request);
            Version version;
            // HTTP/1.1 gives 1.1. A missing or unparsable third part falls back to 1.0.
            if(line.Length > 2 && line[2].StartsWith("HTTP/") && Version.TryParse(line[2].Substring(5), out version))
                return version;
            return new Version(1, 0);
        }

        /// <summary>
        /// The header lines between the request line and the first empty line.
        /// </summary>
        protected WebPropertyList GetHTTPProperties(string request)
        {
            WebPropertyList properties = new WebPropertyList();
            string[] lines = request.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // Index 0 is the request line. The loop ends at the first empty line, so nothing in
            // the body is read as a header.
            for(int i = 1; i < lines.Length && lines[i].Length > 0; i++) {
                int colon = lines[i].IndexOf(':');
                // Lines with no colon, or with a colon first, are skipped. Splitting at the first
                // colon keeps Host: example:8080 as one value, and a repeated name keeps its last
                // value.
                if(colon > 0)
                    properties.Add(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
            }
            return properties;
        }

        protected WebPropertyList GetQueryParameters(URL url)
        {
            return ParseParameters(url.Query);
        }

        /// <summary>
        /// The url-encoded fields of the request's body, or of the whole text when it holds no
        /// headers (a body that follows its request).
        /// </summary>
        protected WebPropertyList GetContentParameters(string request)
        {
            int body = request.IndexOf("\r\n\r\n");
            // The 4 skips the blank line's CRLF pair.
            return ParseParameters(body < 0 ? request : request.Substring(body + 4));
        }

        /// <summary>
        /// The bytes after the request's headers.
        /// </summary>
        protected byte[] GetContentData(byte[] requestData)
        {
            // Unlike GetContentParameters, no separator here means no content, not the whole data.
            for(int i = 0; i + 3 < requestData.Length; i++)
                if(requestData[i] == '\r' && requestData[i + 1] == '\n' && requestData[i + 2] == '\r' && requestData[i + 3] == '\n') {
                    byte[] data = new byte[requestData.Length - i - 4];
                    Array.Copy(requestData, i + 4, data, 0, data.Length);
                    return data;
                }
            return new byte[0];
        }

        private static WebPropertyList ParseParameters(string text)
        {
            WebPropertyList parameters = new WebPropertyList();
            foreach(string pair in text.Split('&')) {
                if(pair.Length == 0)
                    continue;
                string[] parts = pair.Split(new char[] { '=' }, 2);
                // "a=1&b&&c=x+y%21" gives a=1, b empty and c "x y!". Empty pairs are dropped, and
                // a repeated name keeps its last value.
                parameters.Add(Decode(parts[0]), parts.Length > 1 ? Decode(parts[1]) : "");
            }
            return parameters;
        }

        private static string Decode(string text)
        {
            // Plus becomes a space before unescaping, so an encoded %2B still ends up as a literal
            // plus.
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        #endregion

        #region Events

        public event ClientEventHandler ClientConnected;
        public event ClientEventHandler ClientDisconnected;
        public event DataEventHandler DataReceived;
        public event DataEventHandler DataSent;
        public event RequestRecievedEventHandler RequestReceived;
        public event ResponseSentEventHandler ResponseSent;
        public event ResponseFailedEventHandler ResponseFailed;
        public event InvalidPathRequestedEventHanlder InvalidPathRequested;
        public event MalformedRequestEventHandler MalformedRequest;

        protected virtual void OnClientConnected(WebClient client)
        {
            // The client is listed before the handlers run, so they already find it in
            // ConnectedClients.
            lock(connectedClients)
                connectedClients.Add(client);
            if(ClientConnected != null)
                ClientConnected(client);
        }

        /// <summary>
        /// Closes the client's connection and forgets it.
        /// </summary>
        protected virtual void OnClientDisconnected(WebClient client)
        {
            // Removing under the lock lets only the first call for a client close it and raise
            // ClientDisconnected. Later calls return at once.
            lock(connectedClients)
                if(!connectedClients.Remove(client))
                    return;
            // Errors while closing are swallowed, so the client is still reported as disconnected.
            try {
                client.ClientStream.Close();
                client.ClientSocket.Close();
            } catch { }
            if(ClientDisconnected != null)
                ClientDisconnected(client);
        }

        protected virtual void OnDataRecieved(byte[] data)
        {
            if(DataReceived != null)
                DataReceived(data);
        }

        /// <summary>
        /// Unlike the other raisers, this one can also be called from other types in the same
        /// assembly.
        /// </summary>
        protected internal virtual void OnDataSent(byte[] data)
        {
            if(DataSent != null)
                DataSent(data);
        }

        protected virtual void OnRequestRecieved(WebRequest request)
        {
            if(RequestReceived != null)
                RequestReceived(request);
        }

        protected virtual void OnResponseSent(WebResponse response)
        {
            if(ResponseSent != null)
                ResponseSent(response);
        }

        protected virtual void OnResponseFailed(WebResponse response)
        {
            if(ResponseFailed != null)
                ResponseFailed(response);
        }

        protected virtual void OnInvalidPathRequested(URL path)
        {
            if(InvalidPathRequested != null)
                InvalidPathRequested(path);
        }

        protected virtual void OnMalformedRequest(string request, WebClient client)
        {
            if(MalformedRequest != null)
                MalformedRequest(request, client);
        }

        #endregion
    }
}
