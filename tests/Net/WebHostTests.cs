/*
 * Exercises WebHostAsync end to end over raw TCP on a loopback port chosen for each test instance.
 * Each test calls Host, which registers a fixed set of static, dynamic and redirect pages and
 * starts listening. Requests are then written as literal HTTP text through Request or Get, and the
 * whole reply is read until the host closes the connection and parsed by Parse into a Reply. Tests
 * change host settings, users and event handlers between requests, and Dispose stops the host so
 * the port is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using TorreRel.Net.Web;
using Xunit;

namespace TorreRel.Tests.Net
{
    public class WebHostTests : IDisposable
    {
        private readonly int port;
        private WebHostAsync host;
        /// <summary>
        /// These are 1000 test bytes whose values repeat every 251 bytes, so slices taken at
        /// different offsets differ and range tests can tell them apart.
        /// </summary>
        private readonly byte[] file = Enumerable.Range(0, 1000).Select(i => (byte)(i % 251)).ToArray();

        public WebHostTests()
        {
            // The port is picked once in the constructor; xUnit builds a new instance for each
            // test, so each test gets its own port.
            port = FreePort();
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port, and stopping the listener
            // frees it so the host can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public void Dispose()
        {
            // host is still null when a test fails before calling Host.
            if(host != null)
                host.Stop();
        }

        private WebHostAsync Host(X509Certificate certificate = null)
        {
            // With a certificate the host serves over TLS 1.2; without one it serves plain HTTP.
            host = certificate == null ? new WebHostAsync(IPAddress.Loopback, port) : new WebHostAsync(IPAddress.Loopback, port, SslProtocols.Tls12, certificate);
            WebContent index = new WebContent("/index.html", "index.html", new MemoryStream(Encoding.UTF8.GetBytes("<p>index</p>")), "text/html", false);
            host.Pages.Add(index);
            host.DefaultPage = index;
            // This page is registered without a leading slash and in mixed case;
            // PagesAreFoundByPath requests it as /docs/guide.TXT and expects it to be found while
            // paths are case-insensitive.
            host.Pages.Add(new WebContent("docs/Guide.txt", "guide.txt", new MemoryStream(Encoding.UTF8.GetBytes("guide")), "text/plain", true));
            // Each request gets a new MemoryStream over the shared array, and the result is marked
            // as an attachment named f.bin.
            host.Pages.Add(new WebContentDynamic("/file", r => new DynamicContent { ContentStream = new MemoryStream(file), ContentMimeType = "application/octet-stream", FileName = "f.bin", IsAttachment = true }));
            // These handlers cover the failure paths that DynamicContentAndRanges checks. A null
            // result or a result without a stream gives 404, an ErrorMessage is sent as the body,
            // and an exception gives 500.
            host.Pages.Add(new WebContentDynamic("/null", r => null));
            host.Pages.Add(new WebContentDynamic("/nostream", r => new DynamicContent()));
            host.Pages.Add(new WebContentDynamic("/error", r => new DynamicContent { ErrorMessage = "custom error", ContentMimeType = "text/plain" }));
            host.Pages.Add(new WebContentDynamic("/throws", r => { throw new IOException(); }));
            host.Pages.Add(new WebRedirect("/old", "/index.html"));
            host.Pages.Add(new WebContentDynamic("/agent", r => new DynamicContent { ContentStream = new MemoryStream(Encoding.UTF8.GetBytes(r.Client.UserAgent ?? "none")), ContentMimeType = "text/plain" }));
            // Echo writes the parsed request as five '|'-separated fields: query and form
            // arguments as key=value, POST keys, raw data as text, IsAuthenticated, and the
            // credential's user name. For example, an authenticated GET from ann with no body
            // yields '|||True|ann'.
            host.Pages.Add(new WebContentDynamic("/echo", r => new DynamicContent {
                ContentMimeType = "text/plain",
                ContentStream = new MemoryStream(Encoding.UTF8.GetBytes(string.Join("&", r.Arguments.Select(a => a.Key + "=" + a.Value)) + "|" + string.Join("&", r.POST.Select(a => a.Key)) + "|" + (r.Data == null ? "" : Encoding.UTF8.GetString(r.Data))
                    + "|" + r.IsAuthenticated + "|" + (r.Credentials == null ? "" : r.Credentials.Username)))
            }));
            // Start returning false means the host could not listen, so the test fails here rather
            // than at its first request.
            Assert.True(host.Start());
            return host;
        }

        private class Reply
        {
            public int Status;
            public WebPropertyList Headers = new WebPropertyList();
            public string Body = "";
        }

        /// <summary>
        /// This reads until the peer closes, so every request relies on the host closing the
        /// connection after its reply; the ReceiveTimeout set in Request bounds the wait.
        /// </summary>
        private static string ReadToEnd(Stream stream)
        {
            MemoryStream all = new MemoryStream();
            stream.CopyTo(all);
            return Encoding.UTF8.GetString(all.ToArray());
        }

        /// <summary>
        /// Parses a raw reply: the status from the first line, headers up to the blank line, then
        /// either an empty body when Content-Length is 0 or a chunked body. For example,
        /// 'a\r\n0123456789\r\n0\r\n\r\n' reads the hex length 10, appends ten characters, checks
        /// the CRLF after them, then meets the zero-length chunk and stops.
        /// </summary>
        private static Reply Parse(string text)
        {
            // An empty reply means the host closed without answering, which the tests assert as
            // null.
            if(text.Length == 0)
                return null;
            Reply reply = new Reply();
            int split = text.IndexOf("\r\n\r\n");
            string[] lines = text.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.None);
            reply.Status = int.Parse(lines[0].Split(' ')[1]);
            foreach(string line in lines.Skip(1))
                reply.Headers.Add(line.Substring(0, line.IndexOf(':')), line.Substring(line.IndexOf(':') + 1).Trim());
            string rest = text.Substring(split + 4);
            if(reply.Headers["Content-Length"] == "0")
                return reply;
            Assert.Equal("chunked", reply.Headers["Transfer-Encoding"]);
            while(true) {
                int lineEnd = rest.IndexOf("\r\n");
                int length = Convert.ToInt32(rest.Substring(0, lineEnd), 16);
                if(length == 0)
                    break;
                reply.Body += rest.Substring(lineEnd + 2, length);
                Assert.Equal("\r\n", rest.Substring(lineEnd + 2 + length, 2));
                // Skips the size line's CRLF, the chunk data and its trailing CRLF, which is why
                // the cut is 4 + length past the line end.
                rest = rest.Substring(lineEnd + 4 + length);
            }
            return reply;
        }

        /// <summary>
        /// wrap lets a test place a stream such as SslStream over the socket before anything is
        /// written.
        /// </summary>
        private Reply Request(string request, Func<Stream, Stream> wrap = null)
        {
            using(TcpClient client = new TcpClient("127.0.0.1", port)) {
                client.ReceiveTimeout = 10000;
                Stream stream = client.GetStream();
                if(wrap != null)
                    stream = wrap(stream);
                byte[] data = Encoding.UTF8.GetBytes(request);
                stream.Write(data, 0, data.Length);
                return Parse(ReadToEnd(stream));
            }
        }

        private Reply Get(string path, string headers = "")
        {
            // Each extra header must end with CRLF, and the final CRLF ends the header block.
            return Request("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers + "\r\n");
        }

        private static string Text(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }

        [Fact]
        public void PagesAreFoundByPath()
        {
            Host();
            Assert.Equal("<p>index</p>", Get("/").Body);
            Reply guide = Get("/docs/guide.TXT");
            Assert.Equal(200, guide.Status);
            Assert.Equal("guide", guide.Body);
            Assert.Equal("text/plain", guide.Headers["Content-Type"]);
            Assert.Equal("attachment;filename=guide.txt", guide.Headers["Content-disposition"]);
            Assert.Equal("<p>index</p>", Get("/index.html").Body);
            // Asking twice checks that the same page can be served again after its stream has been
            // read once.
            Assert.Equal("<p>index</p>", Get("/index.html").Body);
            Assert.Equal("Agent/2.0", Get("/agent", "User-Agent: Agent/2.0\r\n").Body);
            // Without a User-Agent header, r.Client.UserAgent is null and the handler answers
            // 'none'.
            Assert.Equal("none", Get("/agent").Body);
            // The setting takes effect for later requests on the running host: the exact case
            // still matches, and a different case gives 404.
            host.CaseSensitivePaths = true;
            Assert.Equal("guide", Get("/docs/Guide.txt").Body);
            Assert.Equal(404, Get("/docs/guide.TXT").Status);
        }

        [Fact]
        public void DynamicContentAndRanges()
        {
            Host();
            Reply whole = Get("/file");
            Assert.Equal(Text(file), whole.Body);
            Assert.Equal("application/octet-stream", whole.Headers["Content-Type"]);
            Assert.Equal("attachment;filename=f.bin", whole.Headers["Content-disposition"]);

            // The range 10-19 is inclusive, so ten bytes come back with status 206 and a
            // Content-Range that gives the total of 1000.
            Reply part = Get("/file", "Range: bytes=10-19\r\n");
            Assert.Equal(206, part.Status);
            Assert.Equal(Text(file.Skip(10).Take(10).ToArray()), part.Body);
            Assert.Equal("bytes 10-19/1000", part.Headers["Content-Range"]);
            // An open end runs to the last byte, 999.
            Assert.Equal("bytes 990-999/1000", Get("/file", "Range: bytes=990-\r\n").Headers["Content-Range"]);
            // The suffix range -5 means the last five bytes, 995 to 999.
            Reply suffix = Get("/file", "Range: bytes=-5\r\n");
            Assert.Equal(Text(file.Skip(995).ToArray()), suffix.Body);
            // An end of 1000 lies past the last index, 999, so the range is refused with 416.
            Assert.Equal(416, Get("/file", "Range: bytes=900-1000\r\n").Status);
            // A Range given as a query argument rather than a header is ignored, and the whole
            // file is sent.
            Assert.Equal(Text(file), Get("/file?Range=bytes=0-1").Body);

            Assert.Equal(404, Get("/null").Status);
            Assert.Equal(404, Get("/nostream").Status);
            Assert.Equal("custom error", Get("/error").Body);
            Assert.Equal(500, Get("/throws").Status);
            Reply redirect = Get("/old");
            Assert.Equal(301, redirect.Status);
            Assert.Equal("/index.html", redirect.Headers["Location"]);

            bool failed = false;
            // ResponseFailed is raised on a host thread, which is why SpinUntil waits up to five
            // seconds below.
            host.ResponseFailed += r => failed = true;
            // The handler closes the client's stream itself, so sending the reply fails and the
            // client reads nothing.
            host.Pages.Add(new WebContentDynamic("/gone", r => { r.Client.ClientStream.Close(); return new DynamicContent { ContentStream = new MemoryStream(file) }; }));
            Assert.Null(Get("/gone"));
            Assert.True(SpinWait.SpinUntil(() => failed, 5000));

            MemoryStream written = new MemoryStream();
            written.Write(file, 0, 10);
            // Data returns the bytes written to the stream even though its position is already at
            // the end.
            Assert.Equal(file.Take(10), new WebPacket(null, written).Data);
        }

        [Fact]
        public void LoginsAreAskedForAndChecked()
        {
            Host();
            // The host-wide user signs in through the MD5 Credentials header, while the echo
            // page's own user uses Basic Authorization.
            MD5Credentials md5 = new MD5Credentials("ann", "pw1");
            host.Users.Add(md5);
            WebPathBase echo = host.Pages["/echo"];
            echo.Users.Add(new BasicCredentials("bob", "pw2"));

            Reply denied = Get("/echo");
            Assert.Equal(401, denied.Status);
            Assert.StartsWith("Basic", denied.Headers["WWW-Authenticate"]);
            // Host users apply to every page, so index.html also refuses an anonymous request.
            Assert.Equal(401, Get("/index.html").Status);
            Assert.Equal(401, Get("/echo", "Credentials: " + new MD5Credentials("ann", "wrong").HeaderValue + "\r\n").Status);
            Assert.Equal(401, Get("/echo", "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("bob:wrong")) + "\r\n").Status);

            // A host user is accepted even on a page that has its own user list.
            Assert.Equal("|||True|ann", Get("/echo", "Credentials: " + md5.HeaderValue + "\r\n").Body);
            Assert.Equal("|||True|bob", Get("/echo", "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("bob:pw2")) + "\r\n").Body);
            Assert.Equal("<p>index</p>", Get("/index.html", "Credentials: " + md5.HeaderValue + "\r\n").Body);
            // Clearing the page's own list leaves the host users in force, so ann still gets in.
            host.Pages["/index.html"].Users = null;
            Assert.Equal("<p>index</p>", Get("/index.html", "Credentials: " + md5.HeaderValue + "\r\n").Body);
            // With no host users, the echo page's own list still guards it, so an anonymous
            // request is refused.
            host.Users = null;
            Assert.Equal(401, Get("/echo").Status);
        }

        [Fact]
        public void FormsAndDataArePosted()
        {
            Host();
            // The query argument q=1 is merged with the form fields into Arguments, and '+' in the
            // form body is read as a space.
            string form = "POST /echo?q=1 HTTP/1.1\r\nHost: x\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: 17\r\n";
            // No users are configured in this test, so IsAuthenticated is True and the user name
            // is empty.
            Assert.Equal("q=1&a=1&b=two words|a&b||True|", Request(form + "\r\na=1&b=two+words").Body);
            // A non-form body sent without Content-Length is still read into Data as raw bytes.
            Assert.Equal("||raw bytes|True|", Request("POST /echo HTTP/1.1\r\nContent-Type: application/octet-stream\r\n\r\nraw bytes").Body);
            Assert.Equal(404, Request("POST /missing HTTP/1.1\r\nContent-Type: application/octet-stream\r\n\r\nraw bytes").Status);
            // An Expect value other than 100-continue is answered with 417.
            Assert.Equal(417, Request(form + "Expect: later\r\n\r\n").Status);

            Assert.Equal("q=1&a=1&b=two words|a&b||True|", AfterContinue(form, "a=1&b=two+words").Body);
            // Raw data sent after 100 Continue is kept as the request's data.
            Assert.Equal("||raw bytes|True|", AfterContinue("POST /echo HTTP/1.1\r\nContent-Type: application/octet-stream\r\nContent-Length: 9\r\n", "raw bytes").Body);
        }

        /// <summary>
        /// Sends the headers with Expect: 100-continue, waits for 100 Continue, then sends the body.
        /// </summary>
        private Reply AfterContinue(string headers, string body)
        {
            using(TcpClient client = new TcpClient("127.0.0.1", port)) {
                client.ReceiveTimeout = 10000;
                NetworkStream stream = client.GetStream();
                byte[] data = Encoding.UTF8.GetBytes(headers + "Expect: 100-continue\r\n\r\n");
                stream.Write(data, 0, data.Length);
                // 25 bytes is exactly the length of 'HTTP/1.1 100 Continue\r\n\r\n'. Read may
                // return fewer, so the loop keeps reading until the buffer is full.
                byte[] buffer = new byte[25];
                int read = 0;
                while(read < buffer.Length)
                    read += stream.Read(buffer, read, buffer.Length - read);
                Assert.Equal("HTTP/1.1 100 Continue\r\n\r\n", Encoding.UTF8.GetString(buffer));
                data = Encoding.UTF8.GetBytes(body);
                stream.Write(data, 0, data.Length);
                return Parse(ReadToEnd(stream));
            }
        }

        [Fact]
        public void StoppedHostsStartAgain()
        {
            // A program's process, unlike the test host's, ends on an exception in the accept callback.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestProgram.exe"), "restart " + port + " " + FreePort()) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using(Process program = Process.Start(info)) {
                Assert.Equal("started", program.StandardOutput.ReadLine());
                Assert.Equal("restarted", Get("/").Body);
                program.StandardInput.WriteLine();
                Assert.True(program.WaitForExit(10000));
                Assert.Equal(0, program.ExitCode);
            }
        }

        [Fact]
        public void HttpsEventsAndStop()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string pfx = Path.Combine(folder, "host.pfx");
            // Builds a one-day self-signed certificate for localhost with openssl and packs it
            // with its key into a password-protected PKCS#12 file.
            Process.Start(new ProcessStartInfo("sh", "-c \"openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 1 -keyout key.pem -out cert.pem && openssl pkcs12 -export -in cert.pem -inkey key.pem -out host.pfx -passout pass:pw -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1\"") { WorkingDirectory = folder, UseShellExecute = false }).WaitForExit();
            Host(new X509Certificate2(pfx, "pw"));
            // The folder can be removed once X509Certificate2 has loaded the certificate from it.
            Directory.Delete(folder, true);

            List<string> events = new List<string>();
            ManualResetEvent disconnected = new ManualResetEvent(false);
            host.ClientConnected += c => events.Add("connected");
            host.DataReceived += d => events.Add("received");
            host.RequestReceived += r => events.Add("request " + r.RequestURL.Path);
            host.DataSent += d => events.Add("sent");
            host.ResponseSent += r => events.Add("response " + r.HeaderCode.Code);
            host.ClientDisconnected += c => { events.Add("disconnected"); disconnected.Set(); };
            host.InvalidPathRequested += u => events.Add("invalid " + u.Path);
            host.MalformedRequest += (text, c) => events.Add("malformed " + text);

            Func<Stream, Stream> tls = s => {
                // The callback accepts any server certificate, because the test certificate is
                // self-signed.
                SslStream ssl = new SslStream(s, false, (o, c, ch, e) => true);
                ssl.AuthenticateAsClient("localhost");
                return ssl;
            };
            Assert.Equal("<p>index</p>", Request("GET / HTTP/1.1\r\n\r\n", tls).Body);
            // Events are raised on host threads, so the list is compared only after the disconnect
            // event has been seen.
            Assert.True(disconnected.WaitOne(5000));
            // One request to / yields one data-received event and three data-sent events before
            // the response and the disconnect.
            Assert.Equal(new[] { "connected", "received", "request /", "sent", "sent", "sent", "response 200", "disconnected" }, events);

            events.Clear();
            Assert.Equal(404, Request("GET /missing HTTP/1.1\r\n\r\n", tls).Status);
            // A line that is not an HTTP request gets no reply, so Parse returns null, and
            // MalformedRequest receives the raw text.
            Assert.Null(Request("HELLO\r\n\r\n", tls));
            Assert.Contains("invalid /missing", events);
            Assert.Contains("malformed HELLO\r\n\r\n", events);

            // The host closes a client's connection before it takes the client off its list.
            for(int i = 0; i < 50 && host.ConnectedClients.Count > 0; i++)
                Thread.Sleep(100);
            // A client that connects and sends nothing keeps one entry in ConnectedClients until
            // Stop.
            TcpClient waiting = new TcpClient("127.0.0.1", port);
            for(int i = 0; i < 50 && host.ConnectedClients.Count == 0; i++)
                Thread.Sleep(100);
            Assert.Single(host.ConnectedClients);
            host.Stop();
            Assert.False(host.Listening);
            Assert.Empty(host.ConnectedClients);
            // Read returning 0 shows that Stop closed the waiting client's connection, and the
            // refused connect shows the port is no longer being listened on.
            Assert.Equal(0, waiting.GetStream().Read(new byte[1], 0, 1));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }
    }
}
