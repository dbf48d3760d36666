// Stand-in for the crash-report server that WebCrashReport posts to, which cannot be had here:
// it listens on a port of this machine, checks the Credentials header against the user and
// password it was started with, keeps the fields of each report it accepts in a file of its own,
// and answers 1 for a kept report and 0 for a refused one.
using System;
using System.IO;
using System.Net;
using System.Text;
using TorreRel.Net.Web;

namespace CrashReportServer
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: CrashReportServer.exe <port> <user> <password> <report folder>");
                return 1;
            }
            MD5Credentials credentials = new MD5Credentials(args[1], args[2]);
            Directory.CreateDirectory(args[3]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            int count = 0;
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer = "0";
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                if (context.Request.HttpMethod == "POST" && credentials.IsValid(context.Request.Headers[MD5Credentials.HeaderField]))
                {
                    StringBuilder report = new StringBuilder();
                    report.AppendLine("referer: " + context.Request.Headers["Referer"]);
                    foreach (string pair in body.Split('&'))
                    {
                        string[] field = pair.Split(new char[] { '=' }, 2);
                        if (field.Length == 2)
                            report.AppendLine(Decode(field[0]) + ": " + Decode(field[1]).Replace('\0', '\n'));
                    }
                    string file = Path.Combine(args[3], "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + (++count) + ".txt");
                    File.WriteAllText(file, report.ToString());
                    Console.WriteLine("Kept " + file);
                    answer = "1";
                }
                else
                {
                    context.Response.StatusCode = 401;
                    Console.WriteLine("Refused a report from " + context.Request.RemoteEndPoint);
                }
                byte[] data = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}
