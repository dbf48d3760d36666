/*
 * Either serves a few pages on the loopback address until Enter is pressed, or, when crash is the
 * first argument, sets up crash reporting and then throws so that a report is sent. The web host
 * serves a static home page, which is also the default page, plus a file download, a redirect, a
 * page guarded by user and password, and a page that echoes its request's arguments and data. With
 * six arguments the host uses TLS 1.2 with the certificate from the given PFX file and its
 * password.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TorreRel.Net.CrashReporting;
using TorreRel.Net.Web;

namespace WebExample
{
    /// <summary>
    /// Usage: WebExample.exe port file user password [certificate.pfx pfxPassword]
    ///        WebExample.exe crash serverUrl user password applicationName [logFolder]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // The crash mode needs at least five arguments; a log folder is the optional sixth.
            if(args.Length >= 5 && args[0] == "crash")
                return Crash(args);
            if(args.Length != 4 && args.Length != 6) {
                Console.WriteLine("Usage: WebExample.exe <port> <file> <user> <password> [<certificate.pfx> <pfx password>]");
                Console.WriteLine("       WebExample.exe crash <server URL> <user> <password> <application name> [<log folder>]");
                return 1;
            }
            int port = int.Parse(args[0]);
            string file = args[1];
            // Only the loopback address is bound, so the pages can be reached from this machine
            // only.
            WebHostAsync host = args.Length == 6
                ? new WebHostAsync(IPAddress.Loopback, port, SslProtocols.Tls12, new X509Certificate2(args[4], args[5]))
                : new WebHostAsync(IPAddress.Loopback, port);

            WebContent index = new WebContent("/index.html", "index.html", new MemoryStream(Encoding.UTF8.GetBytes("<h1>TorreRel</h1>")), "text/html", false);
            host.Pages.Add(index);
            host.DefaultPage = index;
            // The file is opened inside the handler, so each request to /file gets a stream of its
            // own.
            host.Pages.Add(new WebContentDynamic("/file", request => new DynamicContent {
                ContentStream = File.OpenRead(file), ContentMimeType = "application/octet-stream", FileName = Path.GetFileName(file), IsAttachment = true
            }));
            host.Pages.Add(new WebRedirect("/old", "/index.html"));
            WebContentDynamic secret = new WebContentDynamic("/secret", request => new DynamicContent {
                ContentStream = new MemoryStream(Encoding.UTF8.GetBytes("Hello " + request.Credentials.Username + "\n")), ContentMimeType = "text/plain"
            });
            secret.Users.Add(new MD5Credentials(args[2], args[3]));
            secret.Users.Add(new BasicCredentials(args[2], args[3]));
            host.Pages.Add(secret);
            host.Pages.Add(new WebContentDynamic("/form", request => {
                StringBuilder text = new StringBuilder();
                foreach(var field in request.Arguments)
                    text.Append(field.Key + "=" + field.Value + "\n");
                // Arguments are listed one key=value per line; a byte count is added only when the
                // request has Data.
                if(request.Data != null)
                    text.Append(request.Data.Length + " bytes of data\n");
                return new DynamicContent { ContentStream = new MemoryStream(Encoding.UTF8.GetBytes(text.ToString())), ContentMimeType = "text/plain" };
            }));
            host.InvalidPathRequested += url => Console.WriteLine("Invalid path: " + url);
            host.RequestReceived += request => Console.WriteLine(request.RequestType + " " + request.RequestURL);

            host.Start();
            Console.WriteLine("Listening on " + (args.Length == 6 ? "https" : "http") + "://127.0.0.1:" + port + "/ ; press Enter to stop");
            Console.ReadLine();
            host.Stop();
            return 0;
        }

        static int Crash(string[] args)
        {
            CrashManager.Server = args[1];
            CrashManager.Username = args[2];
            CrashManager.Password = args[3];
            CrashManager.ApplicationName = args[4];
            CrashManager.CrashLogFolder = args.Length > 5 ? args[5] : null;
            CrashManager.Referrer = "WebExample";
            CrashManager.Application = WebCrashReport.Applications.CrashTestDummy;
            // The handler is attached before the throw, so the unhandled exception reaches
            // CrashManager; Crash never returns normally.
            AppDomain.CurrentDomain.UnhandledException += CrashManager.OnUnhandledException;
            Console.WriteLine("Crashing on purpose");
            throw new InvalidOperationException("The example crashed on purpose");
        }
    }
}
