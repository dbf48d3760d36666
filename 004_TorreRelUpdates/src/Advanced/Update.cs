/*
 * Holds one update from the update list: its version, the platform, OS and minimum OS version it
 * targets, its descriptive text, its downloads and the mirrors that serve them. The constructor
 * pushes the update's platform, OS and OS version down into any download left as Inherit or
 * 0.0.0.0. Downloads and UpdateSize expose only downloads whose IsSupported is true, and the
 * internal setter lets the result builder swap in a merged list. BestMirror pings every server,
 * keeps the fastest responder and reuses it on later reads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using TorreRel.Windows.Win7API.Net;
using System.Net.NetworkInformation;

namespace TorreRel.Updates.Advanced
{
    /// <summary>
    /// Defines an update
    /// </summary>
    public class Update
    {
        private Version version;
        private string name;
        private string description;
        private string changelog;
        /// <summary>
        /// Full list, unsupported downloads included; only the Downloads getter filters it.
        /// </summary>
        private List<Download> downloads;
        private List<Server> servers;
        /// <summary>
        /// Stays null until a ping succeeds; once set, BestMirror returns it without pinging again.
        /// </summary>
        private Server bestMirror = null;
        private string infoLink;

        /// <summary>
        /// Gets the Version at which this version updates to
        /// </summary>
        public Version ApplicationVersion
        {
            get { return version; }
        }

        /// <summary>
        /// The processor type that can support this update 
        /// </summary>
        public Platform SupportedPlatform { get; private set; }

        /// <summary>
        /// The OS that can support this update
        /// </summary>
        public OS SupportedOS { get; private set; }

        /// <summary>
        /// The minimum OS version that supports this update
        /// </summary>
        public Version MinimumSupportedOSVersion { get; private set; }

        /// <summary>
        /// Gets the name of the current update to obtain
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the description for this update
        /// </summary>
        public string Description
        {
            get { return description; }
        }

        /// <summary>
        /// Gets the change log between the update to this version
        /// and the last installed version
        /// </summary>
        public string ChangeLog
        {
            get { return changelog; }
        }

        /// <summary>
        /// Gets a list of all the downloads in this update
        /// </summary>
        public List<Download> Downloads
        {
            get
            {
                // A fresh list is built on every read, so changing the returned list never changes
                // this update; the internal setter is the only way to replace the stored
                // downloads.
                List<Download> supportedDownloads = new List<Download>();
                foreach (Download dl in downloads)
                    if (dl.IsSupported)
                        supportedDownloads.Add(dl);
                return supportedDownloads;
            }
            internal set { downloads = value; }
        }

        /// <summary>
        /// Gets a list of all the download servers in this update
        /// </summary>
        public List<Server> Servers
        {
            get { return servers; }
            internal set { servers = value; }
        }

        /// <summary>
        /// Gets the Quickest download server available
        /// </summary>
        public Server BestMirror
        {
            get
            {
                // When the reported OS major version is 6 or higher, the connection check runs
                // first on every read, and with no connection null is returned even if a mirror
                // was cached.
                if (Environment.OSVersion.Version.Major >= 6 && !NetworkListManager.IsConnectedToInternet)
                    return null;

                if (bestMirror == null)
                {
                    int bestRTT = int.MaxValue;

                    // Rounds repeat only while no server has answered. Timeouts cycle through
                    // Updates.PingTimeouts, so with the defaults round 0 waits 500 ms, round 1
                    // waits 1000 ms and round 2 waits 5000 ms.
                    for (int i = 0; i < Updates.MaxPingAttempts && bestRTT == int.MaxValue; i++)
                        foreach (Server server in servers)
                            try
                            {
                                // Only the first resolved address is pinged. A lookup or ping
                                // exception skips this server through the empty catch.
                                IPAddress ip = Dns.GetHostAddresses(getServerAddress(server.Address))[0];
                                if (ip != null)
                                {
                                    Ping ping = new Ping();
                                    PingReply pr = ping.Send(ip, Updates.PingTimeouts[i % Updates.PingTimeouts.Length]);
                                    ping.Dispose();
                                    // A failed or timed-out reply maps to int.MaxValue, which can
                                    // never beat bestRTT, so only successful replies pick a
                                    // mirror.
                                    int rtt = pr.Status == IPStatus.Success ? (int)pr.RoundtripTime : int.MaxValue;
                                    if (rtt < bestRTT)
                                    {
                                        bestRTT = (int)pr.RoundtripTime;
                                        bestMirror = server;
                                    }
                                }
                            }
                            catch { }
                }
                return bestMirror;
            }
        }

        private string getServerAddress(string server)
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
            else
                return server;
        }

        /// <summary>
        /// Gets a URL to a webpage with more information on this download
        /// </summary>
        public string InfoLink
        {
            get { return infoLink; }
        }

        /// <summary>
        /// Gets the total size of this update
        /// </summary>
        public long UpdateSize
        {
            get
            {
                long ret = 0;
                // Sums over the already filtered Downloads, so an update with no supported
                // download reports 0.
                foreach (Download dl in Downloads)
                    if (dl.IsSupported)
                        ret += dl.Size;

                return ret;
            }
        }

        internal Update(Version vers, Platform platform, OS operatingSystem, Version osVersion, string name, string description, string changelog,
            string info, Download[] downloads, Server[] servers)
        {
            this.downloads = new List<Download>();

            version = vers;
            this.name = name;
            this.description = description;
            this.changelog = changelog;
            this.downloads.AddRange(downloads);
            infoLink = info;

            this.SupportedPlatform = platform;
            this.SupportedOS = operatingSystem;
            this.MinimumSupportedOSVersion = osVersion;

            foreach (Download d in this.downloads)
            {
                if (d.Platform == Platform.Inherit)
                    d.Platform = SupportedPlatform;
                if (d.OperatingSystem == OS.Inherit)
                    d.OperatingSystem = SupportedOS;
                if (d.OSVersion == new Version(0, 0, 0, 0))
                    d.OSVersion = MinimumSupportedOSVersion;
            }

            // The arrays' elements go into new lists, so the caller may reuse its arrays
            // afterwards.
            this.servers = new List<Server>();
            this.servers.AddRange(servers);
        }
    }
}
