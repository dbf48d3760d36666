/*
 * Static entry point for checking, fetching and installing updates. GetUpdates runs on a
 * BackgroundWorker: it pings UpdateServers to choose the fastest list URL and downloads or reuses
 * the cached XML. It then hands that XML to ProcessXML, which validates it against the schema,
 * builds Update objects and stores the UpdateEventArgs in LastResult before UpdateListAvailable or
 * UpdateListDownloadFailed fires. DownloadUpdates takes one Update, asks it for its fastest mirror
 * and writes each supported file under a root directory. It reuses MD5-matching copies from
 * FileLocations and retries network downloads. All configuration and results live in static state
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using TorreRel.Security;
using System.Security.Cryptography;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using TorreRel.Windows.Win7API.Net;

namespace TorreRel.Updates.Advanced
{
    /// <summary>
    /// Provides application update functionality
    /// </summary>
    public static class Updates
    {
        #region Variables

        /// <summary>
        /// Number of ping rounds used by UpdateURL and Update.BestMirror; rounds stop early once
        /// any server answers.
        /// </summary>
        private static int maxPingAttempts = 3;
        /// <summary>
        /// Per-round timeouts in milliseconds. Round i uses entry i % length, so a fourth round
        /// wraps back to 500.
        /// </summary>
        private static int[] pingTimeouts = new int[] { 500, 1000, 5000 };
        private static Version currentAppVersion = new Version(0, 0, 0, 0);
        /// <summary>
        /// Null until ProcessXML has succeeded once; the LastResult getter throws while it is null.
        /// </summary>
        private static UpdateEventArgs lastResult = null;

        private static List<String> updateServers = new List<String>();
        private static List<String> fileLocations = new List<string>();
        /// <summary>
        /// Backing delegate shared by UpdateListAvailable and the private m_newUpdate event, so
        /// handlers added through either are invoked together.
        /// </summary>
        private static EventHandler<UpdateEventArgs> newUpdateHandlers = null;
        /// <summary>
        /// Backing delegate shared by UpdateDownloaded and the private m_updateDownloaded event.
        /// </summary>
        private static UpdateDownloadedEventHandler updateDownloadedHandlers = null;

        #endregion Variables

        #region Public static properties

        /// <summary>
        /// Gets or Sets the max ping attempts required to calibrate the best update server
        /// </summary>
        public static int MaxPingAttempts
        {
            get { return maxPingAttempts; }
            set
            {
                // With zero rounds no ping would run and UpdateURL would always return null, so
                // values below 1 are rejected.
                if (value > 0)
                    maxPingAttempts = value;
                else
                    throw new ArgumentOutOfRangeException("value", "The given value must be greater than 0");
            }
        }

        /// <summary>
        /// Gets or Sets the different timeouts to use with each ping attempt
        /// </summary>
        /// <remarks>Each attempt will use the next timeout in the sequence</remarks>
        public static int[] PingTimeouts
        {
            get { return pingTimeouts; }
            set
            {
                // Only null is rejected. The array reference is stored as given, so later changes
                // to its elements by the caller take effect.
                if (value == null)
                    throw new ArgumentNullException("value");
                else
                    pingTimeouts = value;
            }
        }

        /// <summary>
        /// Gets or sets the version of the current executing assembly
        /// </summary>
        /// <remarks>Defaults to 0,0,0,0</remarks>
        public static Version CurrentApplicationVersion
        {
            get { return currentAppVersion; }
            set { currentAppVersion = value; }
        }

        /// <summary>
        /// Gets the best URL to download updates from based on latency
        /// </summary>
        public static string UpdateURL
        {
            get
            {
                // When the reported OS major version is 6 or higher and no connection exists, null
                // is returned at once, without any DNS lookup or ping.
                if (Environment.OSVersion.Version.Major >= 6 && !NetworkListManager.IsConnectedToInternet)
                    return null;

                int bestRTT = int.MaxValue;
                string bestMirror = null;

                // Same selection as Update.BestMirror, but over the URL strings in UpdateServers
                // and without caching, so every read pings again.
                for (int i = 0; i < MaxPingAttempts && bestRTT == int.MaxValue; i++)
                    foreach (string server in updateServers)
                        try
                        {
                            string address = getServerAddress(server);
                            // Only the first resolved address is tried. A lookup or ping exception
                            // drops this server for the round through the empty catch.
                            IPAddress ip = Dns.GetHostAddresses(address)[0];
                            if (ip != null)
                            {
                                PingReply pr = new Ping().Send(ip, PingTimeouts[i % PingTimeouts.Length]);
                                // Non-success replies count as int.MaxValue and can never be
                                // chosen. Example: servers answering in 40 ms and 15 ms, with a
                                // third timing out, yield the 15 ms server's URL.
                                int rtt = pr.Status == IPStatus.Success ? (int)pr.RoundtripTime : int.MaxValue;
                                if (rtt < bestRTT)
                                {
                                    bestRTT = (int)pr.RoundtripTime;
                                    bestMirror = server;
                                }
                            }
                        }
                        catch { }

                // Returns the URL as configured, not the bare host that was pinged; null when no
                // server answered in any round.
                return bestMirror;
            }
        }

        /// <summary>
        /// Gets the last result
        /// </summary>
        public static UpdateEventArgs LastResult
        {
            get
            {
                // Throws until ProcessXML has completed once. A later failed parse throws before
                // assigning, so the previous result stays in place.
                if (lastResult == null)
                    throw new InvalidOperationException("Call GetUpdates and wait for UpdateListAvailable before attempting to access this value");

                return lastResult;
            }
            private set
            {
                lastResult = value;
            }
        }

        /// <summary>
        /// Same host extraction as in Update: scheme, path and a trailing port are removed, a
        /// bracketed IPv6 literal keeps its inner colons, and strings without "://" are returned
        /// unchanged.
        /// </summary>
        private static string getServerAddress(string server)
        {
            if (server.IndexOf("://") != -1)
            {
                string address = server.Remove(0, server.IndexOf("://") + 3);
                if (address.IndexOf("/") != -1)
                    address = address.Remove(address.IndexOf("/"));
                if (address.LastIndexOf(':') > address.LastIndexOf(']'))
                    address = address.Remove(address.LastIndexOf(':'));
                return address;
            }
            return server;
        }
        #endregion Public static properties

        #region Public static properties

        /// <summary>
        /// Gets or sets the list of update server locations
        /// </summary>
        public static List<String> UpdateServers
        {
            // Returns the live list, so adding to it changes which servers UpdateURL pings on the
            // next read.
            get { return updateServers; }
            set { updateServers = value; }
        }

        /// <summary>
        /// Gets or sets the list of locations where pre-downloaded installation files may be stored
        /// </summary>
        public static List<String> FileLocations
        {
            // DownloadUpdates searches these in order for files that already match their MD5 sum.
            get { return fileLocations; }
            set { fileLocations = value; }
        }
        #endregion Public static properties

        #region Events

        private static event EventHandler<UpdateEventArgs> m_newUpdate
        {
            add { newUpdateHandlers += value; }
            remove { newUpdateHandlers -= value; }
        }
        /// <summary>
        /// The event that fires when a new update has been checked for.
        /// Even fires when no new updates are found. 
        /// Fires under the context of the UI thread
        /// An event handler is not needed for this to function correctly.
        /// </summary>
        public static event EventHandler<UpdateEventArgs> UpdateListAvailable
        {
            add { newUpdateHandlers += value; }
            remove { newUpdateHandlers -= value; }
        }

        private static event UpdateDownloadedEventHandler m_updateDownloaded
        {
            add { updateDownloadedHandlers += value; }
            remove { updateDownloadedHandlers -= value; }
        }
        /// <summary>
        /// The event that fires once the update has been finished downloading and installing.
        /// Fires under the context of the UI thread.
        /// An event handler is not needed for this to function correctly.
        /// </summary>
        public static event UpdateDownloadedEventHandler UpdateDownloaded
        {
            add { updateDownloadedHandlers += value; }
            remove { updateDownloadedHandlers -= value; }
        }

        /// <summary>
        /// Gets the contents of the last update XML downloaded
        /// </summary>
        public static string LastUpdateXML
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the time when the last check for updates was done
        /// </summary>
        public static DateTime LastUpdateCheck
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the time before the last Update check is considered invalid
        /// </summary>
        public static TimeSpan CacheExpiryPeriod
        {
            // Zero, the default, disables expiry. Otherwise a cached list older than this period
            // is fetched again even when GetUpdates(true) is called.
            get;
            set;
        }

        /// <summary>
        /// The event that fires if there was an update downloads failure.
        /// </summary>
        public static event UpdateFailedEventHandler UpdateDownloadFailed;

        /// <summary>
        /// The event that fires if there was a problem checking for updates.
        /// </summary>
        public static event UpdateFailedEventHandler UpdateListDownloadFailed;

        #endregion Events

        #region Public static methods

        /// <summary>
        /// Asynchronously fires UpdateListAvailable once an update list has been downloaded and parsed.
        /// </summary>
        /// <param name="useCached">True to use the last downloaded update list, rather than download them again.
        /// Useful to check if updates are available without performing time consuming operations like
        /// MD5 sum calculations again.</param>
        public static void GetUpdates(bool useCached)
        {
            // Each call creates its own worker, so overlapping calls run side by side and share
            // LastUpdateXML, LastUpdateCheck and LastResult.
            BackgroundWorker bw = new BackgroundWorker();

            DoWorkEventHandler doWork = (o, e) =>
            {
                // The server ping runs before the cache test, so with no reachable server even a
                // cached check ends as a failure.
                string url = UpdateURL;

                if (string.IsNullOrEmpty(url))
                {
                    // A string result is neither UpdateEventArgs nor Exception, so the completion
                    // handler reports it as an Exception carrying this text.
                    e.Result = "No update servers available";
                    return;
                }

                // Fetches fresh XML when nothing is cached, when useCached is false, or when a
                // non-zero CacheExpiryPeriod has passed. Example: expiry of one hour, last check
                // at 10:00, now 11:30, so the list is downloaded again.
                if (string.IsNullOrEmpty(LastUpdateXML) || !(bool)e.Argument || (CacheExpiryPeriod.TotalSeconds != 0 && LastUpdateCheck.Add(CacheExpiryPeriod) < DateTime.Now))
                {
                    HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                    StreamReader streamRead = null;
                    try
                    {
                        WebResponse response = req.GetResponse();
                        if (response != null)
                            streamRead = new StreamReader(response.GetResponseStream());
                        else
                        {
                            // A false result reaches UpdateListDownloadFailed as an Exception
                            // whose message is "False".
                            e.Result = false;
                            return;
                        }
                    }
                    catch
                    {
                        e.Result = false;
                        return;
                    }
                    string xmlString = streamRead != null ? streamRead.ReadToEnd() : null;
                    // Closing the reader closes the response, which gives its connection back for
                    // the next check.
                    if (streamRead != null)
                        streamRead.Close();
                    // LastUpdateCheck moves only after a response was read, so a failed fetch does
                    // not restart the expiry period.
                    LastUpdateCheck = DateTime.Now;
                    // A null body keeps the previously cached XML.
                    LastUpdateXML = xmlString ?? LastUpdateXML;
                }

                try
                {
                    // Parse and validation errors become the result instead of being thrown, so
                    // they reach UpdateListDownloadFailed through the second branch below.
                    e.Result = ProcessXML(LastUpdateXML);
                }
                catch (Exception ex)
                {
                    e.Result = ex;
                }
            };
            bw.DoWork += doWork;

            RunWorkerCompletedEventHandler workCompleted = (o, e) =>
            {
                // A parsed result goes to UpdateListAvailable. An exception returned as the result
                // goes to UpdateListDownloadFailed unchanged. Errors thrown by the work, and the
                // string or false results, are handled by the last branch.
                if (e.Error == null && e.Result is UpdateEventArgs)
                {
                    UpdateEventArgs result = (UpdateEventArgs)e.Result;
                    // With no handler attached nothing is raised, but LastResult still holds the
                    // outcome.
                    if (newUpdateHandlers != null)
                        newUpdateHandlers(null, result);
                }
                else if (e.Error == null && e.Result is Exception)
                {
                    if (UpdateListDownloadFailed != null)
                    {
                        Exception exception = e.Result as Exception;
                        exception = exception ?? new Exception(e.Cancelled ? "Unknown Error occured while updating" : e.Result.ToString());
                        UpdateListDownloadFailed(null, exception);
                    }
                }
                else
                {
                    if (UpdateListDownloadFailed != null)
                    {
                        Exception exception = e.Error;
                        exception = exception ?? new Exception(e.Cancelled ? "Unknown Error occured while updating" : e.Result.ToString());
                        UpdateListDownloadFailed(null, exception);
                    }
                }
            };
            bw.RunWorkerCompleted += workCompleted;

            // useCached travels as the worker argument and is read back in DoWork as e.Argument.
            bw.RunWorkerAsync(useCached);
        }

        /// <summary>
        /// Asynchronously fires UpdateListAvailable once an update list has been downloaded and parsed.
        /// </summary>
        public static void GetUpdates()
        {
            // Always downloads a fresh list.
            GetUpdates(false);
        }

        /// <summary>
        /// Processes the Update XML file downloaded from the web
        /// </summary>
        /// <returns></returns>
        public static UpdateEventArgs ProcessXML()
        {
            List<Update> availableUpdates = new List<Update>();
            XmlDocument xml = new XmlDocument();
            try
            {
                // Parses the cached string, so ProcessXML(string) or an earlier GetUpdates must
                // have filled it first.
                xml.LoadXml(LastUpdateXML);
            }
            catch (XmlException)
            {
                // Clearing the cache forces the next GetUpdates to download again instead of
                // reusing the broken text.
                LastUpdateXML = null;
                throw new XmlException("The Updates file that was downloaded was not valid XML");
            }

            xml.Schemas.Add(Schemas.AdvancedUpdates);
            // Any validation event that carries an exception aborts the parse with an
            // XmlException.
            ValidationEventHandler validationHandler = (o, e) =>
            {
                if (e.Exception != null)
                    throw new XmlException("The Updates file that was downloaded did not validate against the Updates schema");
            };
            xml.Validate(validationHandler);

            XmlNamespaceManager nsManager = new XmlNamespaceManager(xml.NameTable);
            // The prefix s exists only for the XPath queries below and maps to the
            // TorreRel.Updates.Advanced namespace.
            nsManager.AddNamespace("s", "TorreRel.Updates.Advanced");

            XmlNode root = xml.SelectSingleNode("s:Updates", nsManager);
            XmlNodeList nodes = root.SelectNodes("s:Update", nsManager);

            foreach (XmlNode node in nodes)
            {
                XmlNode curNode;
                string name = "", desc = "", changelog = "", info = "";
                List<Download> downloads = new List<Download>();
                List<Server> servers = new List<Server>();

                // Name, Description and ChangeLog are optional and default to empty strings.
                curNode = node.SelectSingleNode("s:Name", nsManager);
                if (curNode != null)
                    name = curNode.InnerText;
                curNode = node.SelectSingleNode("s:Description", nsManager);
                if (curNode != null)
                    desc = curNode.InnerText;
                curNode = node.SelectSingleNode("s:ChangeLog", nsManager);
                if (curNode != null)
                    changelog = curNode.InnerText;
                curNode = node.SelectSingleNode("s:Downloads", nsManager);
                if (curNode != null)
                {
                    XmlNodeList downloadServerNodes = curNode.SelectNodes("s:Server", nsManager);
                    foreach (XmlNode downloadServer in downloadServerNodes)
                    {
                        // A Server needs name and address; downloadpath is optional. An entry
                        // missing a required attribute throws inside the try and is skipped
                        // without notice.
                        try
                        {
                            string srvDownloadsPath = null;
                            if (downloadServer.Attributes["downloadpath"] != null)
                                srvDownloadsPath = downloadServer.Attributes["downloadpath"].Value;
                            servers.Add(new Server(downloadServer.Attributes["name"].Value, downloadServer.Attributes["address"].Value, srvDownloadsPath));
                        }
                        catch { }
                    }

                    XmlNodeList downloadNodes = curNode.SelectNodes("s:Download", nsManager);
                    foreach (XmlNode download in downloadNodes)
                    {
                        try
                        {
                            // A missing attribute leaves Inherit for the Update constructor to
                            // fill. Platform text other than Any or x64 becomes x86, and os text
                            // other than Win32, Linux or Mac becomes Any.
                            Platform platform = Platform.Inherit;
                            if (download.Attributes["platform"] != null)
                                platform = (download.Attributes["platform"].Value == "Any" ? Platform.Any :
                                    (download.Attributes["platform"].Value == "x64" ? Platform.x64 : Platform.x86));
                            OS os = OS.Inherit;
                            if (download.Attributes["os"] != null)
                                os = (download.Attributes["os"].Value == "Win32" ? OS.Win32 :
                                    (download.Attributes["os"].Value == "Linux" ? OS.Linux : (download.Attributes["os"].Value == "Mac" ? OS.Mac :
                                    OS.Any)));
                            Version version = new Version(0, 0, 0, 0);
                            if (download.Attributes["osversion"] != null)
                                version = new Version(download.Attributes["osversion"].Value);
                            string localFileName = null;
                            if (download.Attributes["filename"] != null)
                                localFileName = download.Attributes["filename"].Value;

                            // An empty size counts as 0. A size that does not fit an Int32, or a
                            // missing url, md5sum, path or size attribute, causes the catch to
                            // skip this download.
                            string fileSize = download.Attributes["size"].Value;
                            if (fileSize == "")
                                fileSize = "0";

                            downloads.Add(new Download(download.Attributes["url"].Value,
                                download.Attributes["md5sum"].Value, download.Attributes["path"].Value,
                                localFileName, Convert.ToInt32(fileSize),
                                platform, os, version));
                        }
                        catch { }
                    }
                }
                // Info is read from under the root Updates element, not from this Update node, so
                // every update receives the same link.
                curNode = root.SelectSingleNode("s:Info", nsManager);
                if (curNode != null)
                    info = curNode.InnerText;

                // Downloads with equal MD5 sums are merged: the first one kept gains the others'
                // RelativeDownloadPaths, so the file is fetched once and copied to each path.
                List<Download> tempDownloads = new List<Download>();
                foreach (Download dl in downloads)
                {
                    bool isNew = true;
                    foreach (Download tempDL in tempDownloads)
                        if (tempDL.MD5SUM == dl.MD5SUM)
                        {
                            tempDL.RelativeDownloadPaths.AddRange(dl.RelativeDownloadPaths);
                            isNew = false;
                        }
                    if (isNew)
                        tempDownloads.Add(dl);
                }

                // No null checks or catch guard the version, platform, os and osversion
                // attributes, so an Update node lacking one of them aborts the whole ProcessXML
                // call.
                Update update = new Update(new Version(node.Attributes["version"].Value),
                    (node.Attributes["platform"].Value == "Any" ? Platform.Any : node.Attributes["platform"].Value == "x64" ? Platform.x64 : Platform.x86),
                    (node.Attributes["os"].Value == "Win32" ? OS.Win32 : (node.Attributes["os"].Value == "Linux" ? OS.Linux : (node.Attributes["os"].Value == "Mac" ? OS.Mac : OS.Any))),
                    new Version(node.Attributes["osversion"].Value),
                    name, desc, changelog, info, tempDownloads.ToArray(), servers.ToArray());

                availableUpdates.Add(update);
            }

            // The result keeps the XML it came from, and it is stored in LastResult before being
            // returned.
            LastResult = new UpdateEventArgs(availableUpdates.ToArray(), LastUpdateXML);
            return LastResult;
        }

        /// <summary>
        /// Processes the given XML file
        /// </summary>
        /// <param name="xml">The update xml to process</param>
        /// <returns></returns>
        public static UpdateEventArgs ProcessXML(string xml)
        {
            // Replaces the cache with the given text first, so a later GetUpdates(true) can reuse
            // it.
            LastUpdateXML = xml;
            return ProcessXML();
        }

        /// <summary>
        /// Downloads the given update to the specified directory
        /// </summary>
        /// <param name="update">The update to download</param>
        /// <param name="rootDirectory">The base directory the update should be downloaded to</param>
        public static void DownloadUpdates(Update update, string rootDirectory, string suffix = "")
        {
            // Cancellation is checked before each file and before each download attempt.
            BackgroundWorker bwDownload = new BackgroundWorker();
            bwDownload.WorkerSupportsCancellation = true;
            DoWorkEventHandler doWork = (o, e) =>
            {
                Update u = (Update)e.Argument;
                MD5CryptoServiceProvider md5sum = new MD5CryptoServiceProvider();
                WebClient wc = new WebClient();

                // Reads BestMirror from the update that was passed in. With no answering mirror
                // the worker throws, and UpdateDownloadFailed is raised.
                Server server = update.BestMirror;
                if (server == null)
                    throw new Exception("No mirror was available to download the updates from");

                // Downloads yields only supported files, in list order.
                foreach (Download dl in u.Downloads)
                {
                    if (bwDownload.CancellationPending)
                        return;

                    string fileName = dl.FileName, extension = "";
                    // Splits at the last dot so the suffix goes before the extension: "setup.exe"
                    // with suffix "_2" becomes "setup_2.exe". A name without a dot gets the suffix
                    // at its end.
                    for (int i = dl.FileName.Length - 1; i >= 0; i--)
                        if (dl.FileName[i] == '.')
                        {
                            fileName = dl.FileName.Substring(0, i);
                            extension = dl.FileName.Substring(i);
                            break;
                        }
                    fileName += suffix;

                    string downloadDirectory;
                    // The first relative path decides where the file goes. "/" means the root
                    // itself. Other paths are put in backslash form, stripped of leading
                    // backslashes and checked by CombineWithin to stay inside rootDirectory.
                    if (dl.RelativeDownloadPaths[0] == "/")
                        downloadDirectory = rootDirectory;
                    else
                        downloadDirectory = CombineWithin(rootDirectory,
                            dl.RelativeDownloadPaths[0].Replace('/', '\\').TrimStart('\\'));
                    string targetFile = CombineWithin(downloadDirectory, fileName + extension);

                    if (!System.IO.Directory.Exists(downloadDirectory))
                        System.IO.Directory.CreateDirectory(downloadDirectory);

                    // Tries each pre-downloaded location in order, and the first copy whose MD5
                    // matches is copied over the target. The loop also stops when that copy fails,
                    // so later locations are not tried.
                    foreach (string fileLocation in FileLocations)
                    {
                        string location = fileLocation;
                        if (dl.RelativeDownloadPaths[0] != "/")
                            location = System.IO.Path.Combine(fileLocation, dl.RelativeDownloadPaths[0].Replace('/', '\\'));

                        if (!ShouldDownloadFile(dl, System.IO.Path.Combine(location, fileName + extension), md5sum))
                            try
                            {
                                File.Copy(System.IO.Path.Combine(location, fileName + extension), targetFile, true);
                                break;
                            }
                            catch { break; }
                    }

                    // Checked again after the local search, so a file that is already present, or
                    // was just copied, with a matching MD5 is not downloaded.
                    if (ShouldDownloadFile(dl, targetFile, md5sum))
                    {
                        int attempts = 0;
                        Exception lastException = null;
                        // Up to three tries per file; an MD5 mismatch and a thrown exception each
                        // use one try.
                        while (attempts < 3)
                            try
                            {
                                if (bwDownload.CancellationPending)
                                    return;

                                string url = server.Address;
                                url += (server.Address.EndsWith("/") ? "" : "/");
                                url += (!string.IsNullOrEmpty(server.DownloadsDirectory) ? "/" + server.DownloadsDirectory + "/" : "");
                                url += dl.URL;

                                byte[] data = wc.DownloadData(url);
                                // The expected sum is the Base64 form of the MD5 hash; an empty
                                // sum skips verification.
                                if (dl.MD5SUM != "" && dl.MD5SUM != Convert.ToBase64String(md5sum.ComputeHash(data)))
                                {
                                    attempts++;
                                    continue;
                                }
                                using (FileStream fStream = new FileStream(targetFile, FileMode.Create, FileAccess.Write))
                                    fStream.Write(data, 0, data.Length);
                                // The remaining relative paths receive copies of the freshly
                                // written file, each kept inside rootDirectory by CombineWithin.
                                // These copies are made only after a network download, not when
                                // the file was found or copied earlier.
                                if (dl.RelativeDownloadPaths.Count > 0)
                                    for (int i = 1; i < dl.RelativeDownloadPaths.Count; i++)
                                    {
                                        string extraDownloadDirectory;
                                        if (dl.RelativeDownloadPaths[i] == "/")
                                            extraDownloadDirectory = rootDirectory;
                                        else
                                            extraDownloadDirectory = CombineWithin(rootDirectory,
                                                dl.RelativeDownloadPaths[i].Replace('/', '\\').TrimStart('\\'));
                                        string extraTargetFile = CombineWithin(extraDownloadDirectory, fileName + extension);
                                        if (!System.IO.Directory.Exists(extraDownloadDirectory))
                                            System.IO.Directory.CreateDirectory(extraDownloadDirectory);
                                        File.Copy(targetFile, extraTargetFile, true);
                                    }
                                break;
                            }
                            catch (Exception ex)
                            {
                                lastException = ex;
                                attempts++;
                            }
                        // After three tries with no exception, every try was an MD5 mismatch, and
                        // an ApplicationException says so. Otherwise the last exception thrown is
                        // rethrown, even if later tries only mismatched.
                        if (attempts == 3 && lastException == null)
                            throw new ApplicationException("Downloading of the file '" + dl.FileName +
                                "' failed due to an invalid MD5 Sum.\nThis likely indicates a problem with the files on the server or with the update file");
                        else if (attempts == 3)
                            throw lastException;
                    }
                }
            };
            bwDownload.DoWork += doWork;

            RunWorkerCompletedEventHandler workCompleted = (o, e) =>
            {
                // Any exception from the worker goes to UpdateDownloadFailed with the update as
                // sender; otherwise UpdateDownloaded receives the update.
                if (e.Error != null)
                {
                    if (UpdateDownloadFailed != null)
                        UpdateDownloadFailed(update, e.Error);
                }
                else if (updateDownloadedHandlers != null)
                {
                    updateDownloadedHandlers(update);
                }
            };
            bwDownload.RunWorkerCompleted += workCompleted;

            bwDownload.RunWorkerAsync(update);
        }

        /// <summary>
        /// Combines a relative path with a base and refuses any result that resolves outside it.
        /// Both are made absolute and compared case-insensitively with a trailing separator. So
        /// C:\App with ..\Other resolves to C:\Other\ and throws, and C:\Application cannot pass as
        /// inside C:\App. The unresolved combined path is returned.
        /// </summary>
        private static string CombineWithin(string baseDirectory, string relativePath)
        {
            string combined = System.IO.Path.Combine(baseDirectory, relativePath);
            char separator = System.IO.Path.DirectorySeparatorChar;
            string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory).TrimEnd(separator) + separator;
            string fullPath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
            if (!(fullPath.TrimEnd(separator) + separator).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The path '" + relativePath + "' lies outside of the directory '" + baseDirectory + "'");
            return combined;
        }

        /// <summary>
        /// Returns true unless the file exists and its Base64 MD5 equals a non-empty expected sum.
        /// With no sum given, files are always fetched again. The whole file is read into memory to
        /// hash it.
        /// </summary>
        private static bool ShouldDownloadFile(Download dl, string targetFile, MD5CryptoServiceProvider md5sum)
        {
            if (File.Exists(targetFile))
            {
                FileStream inStream = new FileStream(targetFile, FileMode.Open, System.IO.FileAccess.Read);
                byte[] data = new byte[inStream.Length];
                inStream.Read(data, 0, data.Length);
                inStream.Close();
                if (dl.MD5SUM != "" && dl.MD5SUM == Convert.ToBase64String(md5sum.ComputeHash(data)))
                {
                    return false;
                }
            }

            return true;
        }

        #endregion Public static methods
    }
}
