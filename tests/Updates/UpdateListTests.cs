/*
 * Tests for parsing, merging, fetching and downloading XML update lists through the static Updates
 * API. Each test builds list XML with the string helpers below and either parses it directly with
 * ProcessXML or serves it from a local FileServer. Asynchronous work is driven by Fetch and
 * Download, which subscribe to the static events, start the operation through OffTestContext and
 * block until a success or failure event fires. The constructor and Dispose reset the shared
 * static settings and the temporary target folder around every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using TorreRel.Updates.Advanced;
using Xunit;

namespace TorreRel.Tests.UpdateLists
{
    using Updates = TorreRel.Updates.Advanced.Updates;

    /// <summary>
    /// xUnit runs tests in the same collection one at a time, which these tests need because
    /// Updates keeps settings, events and LastResult in static state.
    /// </summary>
    [Collection("Updates")]
    public class UpdateListTests : IDisposable
    {
        /// <summary>
        /// Serves files placed under its Folder at its Url and counts the requests for each
        /// relative path, which the download tests assert on.
        /// </summary>
        private readonly FileServer server = new FileServer();
        /// <summary>
        /// A fresh, uniquely named folder for each test instance, deleted in Dispose together with
        /// anything written into it.
        /// </summary>
        private readonly string target = Path.Combine(Path.GetTempPath(), "target-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Resets the static settings before every test: no local file locations, and a zero cache
        /// expiry so a cached list is reused only where a test raises the period itself.
        /// </summary>
        public UpdateListTests()
        {
            Updates.CurrentApplicationVersion = new Version(1, 0);
            Updates.FileLocations = new System.Collections.Generic.List<string>();
            Updates.CacheExpiryPeriod = TimeSpan.Zero;
        }

        public void Dispose()
        {
            server.Dispose();
            if(Directory.Exists(target))
                Directory.Delete(target, true);
        }

        /// <summary>
        /// Starts an update check or download with no synchronization context, so its result
        /// arrives on the thread pool and not through xUnit's workers while the test waits for it.
        /// </summary>
        internal static void OffTestContext(Action start)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try {
                start();
            } finally {
                // Restored in finally so the test thread gets its context back even when start
                // throws.
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        /// <summary>
        /// Base64 of the MD5 digest of the UTF-8 bytes, the form the md5sum attributes use, so a
        /// served file with exactly this text passes the check.
        /// </summary>
        internal static string Md5(string text)
        {
            return Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The Info element becomes each update's InfoLink, as the first test asserts.
        /// </summary>
        internal static string List(params string[] updates)
        {
            return "<?xml version=\"1.0\"?><Updates xmlns=\"TorreRel.Updates.Advanced\"><Info>http://127.0.0.1/info</Info>" + string.Concat(updates) + "</Updates>";
        }

        /// <summary>
        /// The defaults of os and platform Any with osversion 0.0 mean the update is not filtered
        /// out by platform, and Name and ChangeLog contain the version so a test can tell which
        /// update was picked.
        /// </summary>
        internal static string UpdateElement(string version, string downloads, string os = "Any", string platform = "Any", string osversion = "0.0")
        {
            return "<Update version=\"" + version + "\" platform=\"" + platform + "\" os=\"" + os + "\" osversion=\"" + osversion + "\"><Name>App " + version + "</Name><Description>d</Description><ChangeLog>Changes in " + version + "</ChangeLog><Downloads>" + downloads + "</Downloads></Update>";
        }

        /// <summary>
        /// extra is raw attribute text placed before the closing slash, used for filename, os and
        /// platform.
        /// </summary>
        internal static string DownloadElement(string url, string md5, string path, int size = 10, string extra = "")
        {
            return "<Download url=\"" + url + "\" md5sum=\"" + md5 + "\" path=\"" + path + "\" size=\"" + size + "\" " + extra + "/>";
        }

        /// <summary>
        /// With downloadpath files, a Download with url app.exe is requested from the server as
        /// files/app.exe.
        /// </summary>
        private string ServerElement()
        {
            return "<Server name=\"local\" address=\"" + server.Url + "\" downloadpath=\"files\"/>";
        }

        [Fact]
        public void ListsAreReadValidatedAndMerged()
        {
            // 3.0 is Mac-only, 2.5 needs OS version 99.0, and 2.4 names the pointer width this
            // process does not have (IntPtr.Size 8 means 64-bit), so none of them may become the
            // latest.
            string xml = List(
                UpdateElement("2.0", ServerElement() + DownloadElement("a.dll", "A2", "bin", 200) + DownloadElement("c.txt", "C", "docs", 1) + DownloadElement("c2.txt", "C", "/", 1, "filename=\"c.txt\"")
                    + DownloadElement("w.exe", "W", "/", 5, "os=\"Win32\"") + DownloadElement("x86.dll", "X", "/", 5, "platform=\"" + (IntPtr.Size == 8 ? "x86" : "x64") + "\"")),
                UpdateElement("1.7", DownloadElement("b.dll", "B", "bin", 20)),
                UpdateElement("1.5", DownloadElement("a.dll", "A1", "bin", 100) + DownloadElement("b.dll", "B0", "bin", 30)),
                UpdateElement("3.0", "", "Mac"),
                UpdateElement("2.5", "", "Any", "Any", "99.0"),
                UpdateElement("2.4", "", "Any", IntPtr.Size == 8 ? "x86" : "x64"));
            UpdateEventArgs args = Updates.ProcessXML(xml);
            // All six updates are parsed even though three of them cannot be the latest.
            Assert.Equal(6, args.Updates.Length);
            Assert.Same(args, Updates.LastResult);
            Update latest = args.LatestVersion;
            Assert.Equal(new Version(2, 0), latest.ApplicationVersion);
            Assert.Equal("App 2.0", latest.Name);
            Assert.Equal("Changes in 2.0", latest.ChangeLog);
            Assert.Equal("http://127.0.0.1/info", latest.InfoLink);
            Assert.Equal(server.Url, latest.Servers.Single().Address);
            Assert.Equal("files", latest.Servers.Single().DownloadsDirectory);
            // Newer entries replace older ones for the same file: A2 from 2.0 replaces A1 from
            // 1.5, and B from 1.7 replaces B0. The two C entries (c2.txt renamed to c.txt) merge
            // into one download, and w.exe and x86.dll are expected to be left out.
            Assert.Equal(new[] { "A2", "B", "C" }, latest.Downloads.Select(d => d.MD5SUM).OrderBy(m => m));
            Assert.Equal(new[] { "docs", "/" }, latest.Downloads.Single(d => d.MD5SUM == "C").RelativeDownloadPaths);
            // 200 for A2 + 20 for B + 1 for C, counted once despite its two paths, gives 221.
            Assert.Equal(221, latest.UpdateSize);

            // Rejects non-XML text, an Update with no children, and a version that is not numeric,
            // all as XmlException.
            Assert.Throws<XmlException>(() => Updates.ProcessXML("this is not XML"));
            Assert.Throws<XmlException>(() => Updates.ProcessXML(List("<Update version=\"2.0\"/>")));
            Assert.Throws<XmlException>(() => Updates.ProcessXML(List(UpdateElement("two", ""))));
        }

        /// <summary>
        /// Both handlers are attached before the check starts so a fast result cannot be missed,
        /// and they are removed in finally because the events are static and would otherwise fire
        /// into later tests. On failure it returns null and passes the exception out.
        /// </summary>
        private UpdateEventArgs Fetch(bool useCached, out Exception failure)
        {
            UpdateEventArgs result = null;
            Exception error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            EventHandler<UpdateEventArgs> available = (o, e) => { result = e; done.Set(); };
            UpdateFailedEventHandler failed = (u, e) => { error = e; done.Set(); };
            Updates.UpdateListAvailable += available;
            Updates.UpdateListDownloadFailed += failed;
            try {
                OffTestContext(() => Updates.GetUpdates(useCached));
                // Bounds the wait at 30 seconds, so a hung check fails the test instead of
                // blocking it.
                Assert.True(done.WaitOne(30000));
            } finally {
                Updates.UpdateListAvailable -= available;
                Updates.UpdateListDownloadFailed -= failed;
            }
            failure = error;
            return result;
        }

        [Fact]
        public void ListsAreFetchedFromTheUpdateServers()
        {
            Exception failure;
            File.WriteAllText(Path.Combine(server.Folder, "updates.xml"), List(UpdateElement("2.0", "")));
            Updates.UpdateServers = new System.Collections.Generic.List<string> { server.Url + "updates.xml" };
            // UpdateURL reports the first configured server.
            Assert.Equal(server.Url + "updates.xml", Updates.UpdateURL);
            Assert.Equal(new Version(2, 0), Fetch(false, out failure).LatestVersion.ApplicationVersion);

            File.WriteAllText(Path.Combine(server.Folder, "updates.xml"), List(UpdateElement("3.0", "")));
            // With a one-hour expiry, a cached check returns the earlier 2.0 list even though the
            // file now says 3.0, and the server has still seen one request. A non-cached check
            // then reads 3.0.
            Updates.CacheExpiryPeriod = TimeSpan.FromHours(1);
            Assert.Equal(new Version(2, 0), Fetch(true, out failure).LatestVersion.ApplicationVersion);
            Assert.Equal(1, server.RequestsFor("updates.xml"));
            Assert.Equal(new Version(3, 0), Fetch(false, out failure).LatestVersion.ApplicationVersion);

            // A third check reaches the server only when the first two gave their connections back.
            File.WriteAllText(Path.Combine(server.Folder, "updates.xml"), List("<Update/>"));
            // The served Update has no version or children, so only the failure event fires and it
            // carries an XmlException.
            Assert.Null(Fetch(false, out failure));
            Assert.IsType<XmlException>(failure);

            // A missing file on the server only has to produce some failure, and its type is not
            // checked.
            Updates.UpdateServers = new System.Collections.Generic.List<string> { server.Url + "missing.xml" };
            Assert.Null(Fetch(false, out failure));
            Assert.NotNull(failure);

            Updates.UpdateServers = new System.Collections.Generic.List<string>();
            Assert.Null(Updates.UpdateURL);
            Assert.Null(Fetch(false, out failure));
            // An empty server list makes UpdateURL null and fails with this exact message.
            Assert.Equal("No update servers available", failure.Message);
        }

        private Exception Download(Update update, string suffix)
        {
            Exception error = null;
            bool downloaded = false;
            ManualResetEvent done = new ManualResetEvent(false);
            // Counts as success only when the event reports the same Update instance that was
            // requested.
            UpdateDownloadedEventHandler ok = u => { downloaded = u == update; done.Set(); };
            UpdateFailedEventHandler failed = (u, e) => { error = e; done.Set(); };
            Updates.UpdateDownloaded += ok;
            Updates.UpdateDownloadFailed += failed;
            try {
                // The suffix goes before the extension, so app.exe is saved as app_new.exe.
                OffTestContext(() => Updates.DownloadUpdates(update, target, suffix));
                Assert.True(done.WaitOne(30000));
            } finally {
                Updates.UpdateDownloaded -= ok;
                Updates.UpdateDownloadFailed -= failed;
            }
            Assert.True(downloaded || error != null);
            return error;
        }

        [Fact]
        public void UpdatesAreDownloadedFromTheBestMirror()
        {
            Directory.CreateDirectory(Path.Combine(server.Folder, "files"));
            File.WriteAllText(Path.Combine(server.Folder, "files", "app.exe"), "new program");
            File.WriteAllText(Path.Combine(server.Folder, "files", "lib.dll"), "new library");
            // The path bin/x86|lib lists two destinations, so lib.dll is written to both folders.
            Update update = Updates.ProcessXML(List(UpdateElement("2.0", ServerElement() + DownloadElement("app.exe", Md5("new program"), "/") + DownloadElement("lib.dll", Md5("new library"), "bin/x86|lib")))).LatestVersion;
            Assert.Equal(server.Url, update.BestMirror.Address);

            Assert.Null(Download(update, "_new"));
            Assert.Equal("new program", File.ReadAllText(Path.Combine(target, "app_new.exe")));
            Assert.Equal("new library", File.ReadAllText(Path.Combine(target, "bin", "x86", "lib_new.dll")));
            Assert.Equal("new library", File.ReadAllText(Path.Combine(target, "lib", "lib_new.dll")));
            // The first download needs one request per file, even for lib.dll, which has two
            // destinations.
            Assert.Equal(1, server.RequestsFor("files/app.exe"));

            File.Delete(Path.Combine(target, "lib", "lib_new.dll"));
            // After one copy is deleted, downloading again does not raise the request counts above
            // one.
            Assert.Null(Download(update, "_new"));
            Assert.Equal(1, server.RequestsFor("files/app.exe"));
            Assert.Equal(1, server.RequestsFor("files/lib.dll"));

            // Both copies are overwritten with the wrong content, and the next download must bring
            // back the library content in lib.
            File.WriteAllText(Path.Combine(target, "bin", "x86", "lib_new.dll"), "old library");
            File.WriteAllText(Path.Combine(target, "lib", "lib_new.dll"), "old library");
            Assert.Null(Download(update, "_new"));
            Assert.Equal("new library", File.ReadAllText(Path.Combine(target, "lib", "lib_new.dll")));
        }

        [Fact]
        public void LocalCopiesAreUsedAndBadDownloadsFail()
        {
            // The local copies live inside target, so Dispose removes them as well.
            string copies = Path.Combine(target, "copies");
            Directory.CreateDirectory(Path.Combine(copies, "out"));
            File.WriteAllText(Path.Combine(copies, "out", "local.dat"), "local data");
            // A file whose checksum matches at FileLocations plus its relative path
            // (copies/out/local.dat) is used, and the server is never asked for it.
            Updates.FileLocations = new System.Collections.Generic.List<string> { copies };
            Update local = Updates.ProcessXML(List(UpdateElement("2.0", ServerElement() + DownloadElement("local.dat", Md5("local data"), "out")))).LatestVersion;
            Assert.Null(Download(local, ""));
            Assert.Equal("local data", File.ReadAllText(Path.Combine(target, "out", "local.dat")));
            Assert.Equal(0, server.RequestsFor("files/local.dat"));

            Directory.CreateDirectory(Path.Combine(server.Folder, "files"));
            File.WriteAllText(Path.Combine(server.Folder, "files", "bad.dll"), "tampered");
            // The server holds "tampered" while the list expects the checksum of "original". The
            // test expects three requests, then an ApplicationException, and no file left in
            // target.
            Update bad = Updates.ProcessXML(List(UpdateElement("2.0", ServerElement() + DownloadElement("bad.dll", Md5("original"), "/")))).LatestVersion;
            Assert.IsType<ApplicationException>(Download(bad, ""));
            Assert.Equal(3, server.RequestsFor("files/bad.dll"));
            Assert.False(File.Exists(Path.Combine(target, "bad.dll")));

            // A path that climbs out of target must fail with InvalidDataException and create
            // nothing beside it.
            Update outside = Updates.ProcessXML(List(UpdateElement("2.0", ServerElement() + DownloadElement("bad.dll", Md5("tampered"), "../escape")))).LatestVersion;
            Assert.IsType<InvalidDataException>(Download(outside, ""));
            Assert.False(Directory.Exists(Path.Combine(target, "..", "escape")));
        }
    }
}
