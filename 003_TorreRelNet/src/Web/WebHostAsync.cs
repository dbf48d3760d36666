using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace TorreRel.Net.Web
{
    public class WebHostAsync : WebHostBase
    {
        public WebHostAsync(int port) : this(IPAddress.Any, port)
        {
        }

        public WebHostAsync(IPAddress address, int port) : base(address, port)
        {
        }

        public WebHostAsync(IPEndPoint listeningEndPoint)
            : this(listeningEndPoint.Address, listeningEndPoint.Port)
        {
        }

        public WebHostAsync(IPEndPoint listeningEndPoint, SslProtocols encryptionProtocol, X509Certificate hostCertificate)
            : this(listeningEndPoint.Address, listeningEndPoint.Port, encryptionProtocol, hostCertificate)
        {
        }

        public WebHostAsync(IPAddress address, int port, SslProtocols encryptionProtocol, X509Certificate hostCertificate)
            : base(address, port, encryptionProtocol, hostCertificate)
        {
        }
        
        /// <summary>
        /// Returns false without touching the listener when it is already listening, and returns
        /// true once the first accept is pending.
        /// </summary>
        public override bool Start()
        {
            if (Listening)
                return false;

            HostListener.Start();
            Listening = true;
            HostListener.BeginAcceptTcpClient(OnClientConnecting, HostListener.Server);

            return true;
        }

        public override bool Start(int port)
        {
            if (Listening)
                return false;

            // This replaces the listener from the constructor with one bound to all interfaces on
            // the given port.
            HostListener = new TcpListener(new IPEndPoint(IPAddress.Any, port));
            HostListener.Start();
            Listening = true;
            HostListener.BeginAcceptTcpClient(OnClientConnecting, HostListener.Server);

            return true;
        }

        public override bool Start(IPAddress address, int port)
        {
            if (Listening)
                return false;

            HostListener = new TcpListener(new IPEndPoint(address, port));
            HostListener.Start();
            Listening = true;
            HostListener.BeginAcceptTcpClient(OnClientConnecting, HostListener.Server);

            return true;
        }

        public override void Stop()
        {
            if (!Listening)
                return;

            Listening = false;
            HostListener.Stop();
            // Each call must shrink ConnectedClients, since this loop only ends when the list is
            // empty; index 0 of one copy is the next client to drop, as a client may leave on
            // its own between two copies.
            List<WebClient> clients;
            while ((clients = ConnectedClients).Count > 0)
                OnClientDisconnected(clients[0]);
        }

        protected override bool SendResponse(WebClient client, WebPathBase page, WebResponse response)
        {
            return page.SendResponse(client.ClientStream, response);
        }

        private void OnClientConnecting(IAsyncResult result)
        {
            if (!result.IsCompleted)
                return;

            // Stop can run while an accept is pending, and Start can follow before its callback
            // runs. EndAcceptTcpClient must not be called for the socket of a stopped listener.
            if (HostListener == null || !Listening || result.AsyncState != HostListener.Server)
                return;

            try
            {
                TcpClient connectedClient = HostListener.EndAcceptTcpClient(result);
                Stream clientStream;

                if(EncryptedConnections)
                    clientStream = new SslStream(connectedClient.GetStream());
                else
                    clientStream = connectedClient.GetStream();

                WebClient client = new WebClient(Guid.NewGuid(), connectedClient, clientStream);
                OnClientConnected(client);
            
                // TLS connections must finish the handshake before anything is read, so the first read
                // is started from OnServerAuthenticated instead of here.
                if (EncryptedConnections)
                    (clientStream as SslStream).BeginAuthenticateAsServer(ServerCertificate, RequireClientCertificate, EncryptionProtocol, false, OnServerAuthenticated, client);
                else
                    clientStream.BeginRead(client.ReadBuffer, 0, client.ReadBuffer.Length, OnClientReadReady, client);
            }
            catch
            {
                // A failed accept loses only that client; once Stop has closed the listener, no
                // further accept is started.
                if (!Listening)
                    return;
            }

            // Now we start listening for the next client
            HostListener.BeginAcceptTcpClient(OnClientConnecting, HostListener.Server);
        }

        private void OnServerAuthenticated(IAsyncResult result)
        {
            if (!result.IsCompleted)
                return;

            WebClient client = result.AsyncState as WebClient;

            try
            {
                (client.ClientStream as SslStream).EndAuthenticateAsServer(result);

                client.ClientStream.BeginRead(client.ReadBuffer, 0, client.ReadBuffer.Length, OnClientReadReady, client);
            }
            catch
            {
                // A failed handshake leaves the stream unusable, so the client is dropped without
                // reading.
                OnClientDisconnected(client);
            }
        }

        private void OnClientReadReady(IAsyncResult result)
        {
            if (!result.IsCompleted)
                return;

            WebClient client = result.AsyncState as WebClient;

            try
            {
                int bytesRead = client.ClientStream.EndRead(result);
                // The read buffer is fixed-size and reused, so the received bytes are copied into
                // an exact-length array. For example, 312 bytes read into a larger buffer give a
                // 312-byte requestData.
                byte[] requestData = new byte[bytesRead];
                Array.Copy(client.ReadBuffer, requestData, bytesRead);
                OnDataRecieved(requestData);

                string request = Encoding.UTF8.GetString(requestData);

                Protocol requestProtocol = GetRequestProtocol(request);
                bool keepClient = false;

                if (requestProtocol == Protocol.GET)
                    keepClient = OnGETRequest(client, request);

                if (requestProtocol == Protocol.POST)
                    keepClient = OnPOSTRequest(client, request, requestData);

                if (requestProtocol == Protocol.Data)
                    keepClient = OnDataRequest(client, request, requestData);

                // Only the first bytesRead bytes were filled by this read, so only they are
                // cleared before the buffer is reused for the next read on this client.
                Array.Clear(client.ReadBuffer, 0, bytesRead);

                if (keepClient)
                {
                    client.ClientStream.BeginRead(client.ReadBuffer, 0, client.ReadBuffer.Length, OnClientReadReady, client);
                }
                else
                {
                    client.ClientStream.Close();
                    client.ClientSocket.Close();
                    OnClientDisconnected(client);
                }
                
            }
            catch
            {
                // Any failure while reading or answering, including a closed remote end, drops the
                // client instead of letting the exception escape the callback thread.
                OnClientDisconnected(client);
            }
        }

        private bool OnGETRequest(WebClient client, string request)
        {
            URL requestUrl = GetHTTPRequestURL(request);
            WebPathBase requestedPage = null;

            // An empty path and "/" both map to the default page.
            if (requestUrl.Path == "/" || requestUrl.Path == "")
                requestedPage = DefaultPage;
            else
                requestedPage = Pages[requestUrl.Path, CaseSensitivePaths];

            // An unknown path is answered by a page without content, which gives 404.
            if (requestedPage == null)
            {
                OnInvalidPathRequested(requestUrl);
                requestedPage = new WebContentDynamic(requestUrl.Path, r => null);
            }

            WebRequest webRequest = new WebRequest(this, requestedPage, requestUrl, GetRequestProtocol(request), GetHTTPVersion(request), GetHTTPProperties(request), GetQueryParameters(requestUrl), new WebPropertyList(), client);
            client.LastRequest = webRequest;
            client.UserAgent = webRequest.UserAgent;

            OnRequestRecieved(webRequest);
            WebResponse response = requestedPage.PreUserRequestHandler(webRequest);

            if (!SendResponse(client, requestedPage, response))
                OnResponseFailed(response);
            else
                OnResponseSent(response);

            // Keep-Alives need special attention
            if (response.HeaderCode.KeepAlive)
                return true; // We don't dissconnect the client. We don't care about other properties in this case.

            // Header values are compared without regard to case.
            if (webRequest.HTTPProperties["Connection"] != null && webRequest.HTTPProperties["Connection"].Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase))
                return true;

            // No keep-alives
            return false;
        }

        private bool OnPOSTRequest(WebClient client, string request, byte[] requestData)
        {
            URL requestUrl = GetHTTPRequestURL(request);
            WebPathBase requestedPage = null;

            if (requestUrl.Path == "/" || requestUrl.Path == "")
                requestedPage = DefaultPage;
            else
                requestedPage = Pages[requestUrl.Path, CaseSensitivePaths];

            // An unknown path is answered by a page without content, which gives 404.
            if (requestedPage == null)
            {
                OnInvalidPathRequested(requestUrl);
                requestedPage = new WebContentDynamic(requestUrl.Path, r => null);
            }

            WebRequest webRequest = null;
            WebPropertyList webProperties = GetHTTPProperties(request);

            // Url-encoded forms with Expect: 100-continue wait for their body. Without Expect, the
            // fields are read from the body that came with the request; any other Expect value is
            // answered by the page with 417.
            if (webProperties["Content-Type"] != null && webProperties["Content-Type"] == "application/x-www-form-urlencoded")
            {
                if (webProperties["Expect"] == null)
                {
                    webRequest = new WebRequest(this, requestedPage, requestUrl, GetRequestProtocol(request), GetHTTPVersion(request), webProperties, GetQueryParameters(requestUrl), GetContentParameters(request), client);
                }
                else
                {
                    webRequest = new WebRequest(this, requestedPage, requestUrl, Protocol.POST, GetHTTPVersion(request), webProperties, GetQueryParameters(requestUrl), GetContentParameters(request), client);
                    // The form body has not arrived yet, so this request is kept in LastRequest
                    // and finished by OnDataRequest when the next read on this client arrives.
                    client.AwaitingData = webProperties["Expect"] == "100-continue"; // This forces us to wait for another request, which will contain the data from the client
                }
            }
            else // Everything else besides Request Parameters is a binary blob
            {
                // Any other content type takes the whole received buffer as its content data in
                // this one read; with Expect: 100-continue and no data yet, the page answers 100
                // and the data is kept by OnDataRequest from the next read.
                webRequest = new WebRequest(this, requestedPage, requestUrl, GetRequestProtocol(request), GetHTTPVersion(request), webProperties, GetQueryParameters(requestUrl), GetContentData(requestData), client);
                client.AwaitingData = webProperties["Expect"] == "100-continue" && webRequest.Data.Length == 0;
            }

            client.LastRequest = webRequest;
            client.UserAgent = webRequest.UserAgent;

            OnRequestRecieved(webRequest);
            WebResponse response = requestedPage.PreUserRequestHandler(webRequest);

            if (!SendResponse(client, requestedPage, response))
                OnResponseFailed(response);
            else
                OnResponseSent(response);

            // Keep-Alives need special attention
            if (response.HeaderCode.KeepAlive)
                return true; // We don't dissconnect the client. We don't care about other properties in this case.

            if (webRequest.HTTPProperties["Connection"] != null && webRequest.HTTPProperties["Connection"].Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase))
                return true;

            // No keep-alives
            return false;
        }

        /// <summary>
        /// Completes the POST held in LastRequest with the body that arrived in this read. If no
        /// body is awaited, the data is reported as malformed and the connection is closed.
        /// </summary>
        private bool OnDataRequest(WebClient client, string request, byte[] requestData)
        {
            if(client.AwaitingData)
            {
                client.AwaitingData = false;

                WebRequest updated = client.LastRequest;

                // Form bodies are parsed into content parameters, and any other content type is
                // kept as raw bytes.
                if (updated.HTTPProperties["Content-Type"] != null && updated.HTTPProperties["Content-Type"] == "application/x-www-form-urlencoded")
                    updated.UpdateArguments(null, GetContentParameters(request));
                else
                    updated.UpdateData(requestData);

                // Expect is removed so the completed request no longer reports that its body is
                // still pending.
                updated.HTTPProperties.Remove("Expect");

                OnRequestRecieved(updated);
                WebResponse response = updated.RequestedPage.PreUserRequestHandler(updated);

                if (!SendResponse(client, updated.RequestedPage, response))
                    OnResponseFailed(response);
                else
                    OnResponseSent(response);

                // AwaitingData is already cleared at the top of this branch, so a handler that
                // reads it sees false either way.
                client.AwaitingData = false;

                // Keep-Alives need special attention
                if (response.HeaderCode.KeepAlive)
                    return true; // We don't dissconnect the client. We don't care about other properties in this case.

                if (updated.HTTPProperties["Connection"] != null && updated.HTTPProperties["Connection"].Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase))
                    return true;

                // No keep-alives
                return false;
            }
            else
            {
                OnMalformedRequest(request, client);
                return false;
            }
        }
    }
}
