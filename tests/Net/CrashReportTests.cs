/*
 * Tests crash reporting end to end. A loopback HTTP endpoint at /report/ checks the Credentials
 * header, decodes the form-encoded body into a field collection and adds it to a shared list. The
 * tests either start example programs that crash on purpose or call WebCrashReport.SendCrashReport
 * directly, then inspect the crash log files and the recorded fields. Each test instance gets its
 * own server and temporary folder, and Dispose removes both.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TorreRel.Net.CrashReporting;
using TorreRel.Net.Web;
using Xunit;

namespace TorreRel.Tests.Net
{
    public class CrashReportTests : IDisposable
    {
        private readonly LoopbackServer server;
        private readonly string url;
        private readonly MD5Credentials credentials = new MD5Credentials("reporter", "s3cret");
        private readonly List<NameValueCollection> reports = new List<NameValueCollection>();
        /// <summary>
        /// Unique per test instance, so parallel runs never share log files; nothing creates it up
        /// front, so Dispose deletes it only if a crash wrote logs there.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "crash-" + Guid.NewGuid().ToString("N"));

        public CrashReportTests()
        {
            server = new LoopbackServer("/report/", context => {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // A rejected header stores nothing and answers "0"; the credentials test expects
                // SendCrashReport to return false in that case.
                if(!credentials.IsValid(context.Request.Headers["Credentials"]))
                    return "0";
                NameValueCollection fields = new NameValueCollection();
                // Keys and values are split on '&' and '='. '+' becomes a space before unescaping,
                // so "message=bad+argument" gives "bad argument" while an escaped "%2B" still
                // decodes to '+'.
                foreach(string pair in body.Split('&'))
                    fields.Add(Uri.UnescapeDataString(pair.Split('=')[0]), Uri.UnescapeDataString(pair.Split('=')[1].Replace('+', ' ')));
                // Stored as an ordinary field so the tests can check which program sent the
                // report.
                fields.Add("referer", context.Request.Headers["Referer"]);
                // The handler can run on a server thread while the test thread reads the list.
                lock(reports)
                    reports.Add(fields);
                return "1";
            });
            url = server.Url;
        }

        public void Dispose()
        {
            server.Dispose();
            if(Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        private int Crash(string password, string logFolder)
        {
            // Builds e.g. crash <url> reporter s3cret "Crash Test" "<folder>/logs". The quotes
            // keep the title and a path with spaces as single arguments; a null folder leaves the
            // argument out.
            return Run("WebExample.exe", "crash " + url + " reporter " + password + " \"Crash Test\"" + (logFolder == null ? "" : " \"" + logFolder + "\""));
        }

        internal static int Run(string program, string arguments)
        {
            // Resolves the program next to the test assembly. Standard error is redirected so the
            // crash output stays out of the test log.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), arguments) { UseShellExecute = false, RedirectStandardError = true };
            using(Process process = Process.Start(info)) {
                // Draining standard error before waiting stops the child from blocking on a full
                // pipe; the 60 second wait then fails the test instead of hanging.
                process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void ACrashIsLoggedAndReported()
        {
            string logs = Path.Combine(folder, "logs");
            // An unhandled crash must end the process with a non-zero exit code.
            Assert.NotEqual(0, Crash("s3cret", logs));
            // Exactly one log matching the pattern must exist after one crash.
            string log = File.ReadAllText(Directory.GetFiles(logs, "Crash - *.txt").Single());
            Assert.StartsWith("Crash Test Application Crash\nOS: " + Environment.OSVersion.VersionString, log);
            Assert.Contains("Exception Message\nThe example crashed on purpose\n", log);
            Assert.Contains("Exception Target Site\nWebExample.Program - Crash\n", log);
            Assert.Contains("at WebExample.Program.Main", log);

            NameValueCollection report = reports.Single();
            Assert.Equal("The example crashed on purpose", report["message"]);
            Assert.Equal("Crash", report["targetsite"]);
            Assert.Equal("WebExample", report["source"]);
            Assert.Contains("at WebExample.Program.Main", report["stacktrace"]);
            // The stack trace is sent with its line breaks removed, though it keeps the frames.
            Assert.DoesNotContain("\n", report["stacktrace"]);
            Assert.Equal(((int)WebCrashReport.Applications.CrashTestDummy).ToString(), report["applicationid"]);
            // Equals the pointer size, 4 or 8, which identifies a 32- or 64-bit process.
            Assert.Equal(IntPtr.Size.ToString(), report["platform"]);
            Assert.Equal(Environment.OSVersion.VersionString, report["osversion"]);
            Assert.Equal(Environment.Version.ToString(), report["netversion"]);
            Assert.Equal("1.0.0.0", report["applicationversion"]);
            Assert.True(Enum.IsDefined(typeof(PrivilegeLevels), int.Parse(report["userprivileges"])));
            Assert.True(DateTime.Now - DateTime.Parse(report["date"]) < TimeSpan.FromMinutes(2));
            Assert.Equal("WebExample", report["referer"]);

            Directory.Delete(logs, true);
            // A second crash with no log folder still sends a report but must not recreate the
            // deleted folder.
            Assert.NotEqual(0, Crash("s3cret", null));
            Assert.False(Directory.Exists(logs));
            Assert.Equal(2, reports.Count);

            // The report names the version of the program that crashed, not the library's.
            Assert.NotEqual(0, Run("TestProgram.exe", "crash " + url + " reporter s3cret"));
            Assert.Equal("3.2.1.0", reports.Last()["applicationversion"]);
        }

        [Fact]
        public void ReportsAreSentWithCredentials()
        {
            Exception ex;
            try { throw new ArgumentException("bad argument"); } catch(Exception e) { ex = e; }
            // The named NETKey application is expected to arrive as id "3", and a raw 42 arrives
            // unchanged.
            Assert.True(WebCrashReport.SendCrashReport(url, credentials, "tests", WebCrashReport.Applications.NETKey, ex));
            Assert.True(WebCrashReport.SendCrashReport(url, credentials, "tests", 42, ex));
            Assert.Equal(new[] { "3", "42" }, reports.Select(r => r["applicationid"]));
            Assert.Equal("bad argument", reports[1]["message"]);
            Assert.False(WebCrashReport.SendCrashReport(url, new MD5Credentials("reporter", "wrong"), "tests", 1, ex));
            Assert.Equal(2, reports.Count);

            // Port 0 lets the OS pick a free port. Stopping the listener leaves that port closed,
            // so the send must fail with false rather than throw.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int closedPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Assert.False(WebCrashReport.SendCrashReport("http://127.0.0.1:" + closedPort + "/", credentials, "tests", 1, ex));
        }

        [Fact]
        public void MD5CredentialsHeader()
        {
            // The header is "MD5 " followed by the Base64 of the MD5 hash of the ASCII text
            // "user:password".
            string expected = "MD5 " + Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("reporter:s3cret")));
            Assert.Equal(expected, credentials.HeaderValue);
            Assert.Equal("Credentials", credentials.FieldName);
            Assert.True(credentials.IsValid(expected));
            Assert.False(credentials.IsValid(expected + "x"));
            Assert.False(credentials.IsValid(new MD5Credentials("reporter", "other").HeaderValue));
            // Removing the "MD5 " prefix must make an otherwise correct hash fail, and so must a
            // null header.
            Assert.False(credentials.IsValid(expected.Substring(4)));
            Assert.False(credentials.IsValid(null));
        }
    }
}
