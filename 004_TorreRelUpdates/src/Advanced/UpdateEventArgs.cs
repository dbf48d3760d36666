/*
 * Builds the result of one update check from the parsed updates. The constructor first picks, as
 * LatestVersion, the highest-versioned update whose OS, minimum OS version and processor width
 * match the running machine. It then gathers every matching update newer than
 * Updates.CurrentApplicationVersion. When there are two or more, it sorts them by version and
 * gives the latest update a merge of all their downloads. Installing only the latest update then
 * also brings the files from skipped versions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TorreRel.Updates.Advanced
{
    /// <summary>
    /// Provides the results of a check for updates
    /// </summary>
    public class UpdateEventArgs : EventArgs
    {
        private Update newUpdate;
        private Update[] allUpdates;

        /// <summary>
        /// Gets the latest version
        /// </summary>
        public Update LatestVersion
        {
            get { return newUpdate; }
        }

        /// <summary>
        /// Gets the contents of the last downloaded Updates XML file
        /// </summary>
        public string UpdatesXMLFile
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a list of all updates available
        /// </summary>
        public Update[] Updates
        {
            get { return allUpdates; }
        }

        /// <summary>
        /// Is the specified OS Valid on the current machine
        /// </summary>
        /// <param name="OStype">The OS to check</param>
        /// <returns>True if the given OS type is the currently running OS</returns>
        private bool IsValidOS(OS OStype)
        {
            // Any matches everywhere. Linux means Unix that is not macOS, and Mac accepts either
            // the MacOSX platform id or the OSX check. Inherit and any other value fall through to
            // false.
            if (OStype == OS.Any)
                return true;
            else if (OStype == OS.Win32)
                return Environment.OSVersion.Platform == PlatformID.Win32NT ||
                    Environment.OSVersion.Platform == PlatformID.Win32Windows;
            // The runtime on macOS reports the platform as Unix, so macOS is told apart by name.
            else if (OStype == OS.Linux)
                return Environment.OSVersion.Platform == PlatformID.Unix && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            else if (OStype == OS.Mac)
                return Environment.OSVersion.Platform == PlatformID.MacOSX || RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

            return false;
        }

        /// <summary>
        /// Is the specified platform valid on the current machine
        /// </summary>
        /// <param name="platform">The platform to check</param>
        /// <returns>True if the given platform type is the currently running platform</returns>
        private bool IsValidPlatform(Platform platform)
        {
            // Decides by pointer width, 8 bytes for a 64-bit process and 4 for 32-bit, so a 32-bit
            // process on a 64-bit OS matches only x86.
            if (platform == Platform.Any)
                return true;
            else if (platform == Platform.x64)
                return IntPtr.Size == 8;
            else if (platform == Platform.x86)
                return IntPtr.Size == 4;
            return false;
        }

        internal UpdateEventArgs(Update[] updates)
            : base()
        {
            allUpdates = updates;
            Update latestVersion = null;
            Version curResult = new Version(0, 0, 0, 0);
            foreach (Update ver in updates)
                if (ver.ApplicationVersion > curResult &&
                    IsValidOS(ver.SupportedOS) && ver.MinimumSupportedOSVersion <= Environment.OSVersion.Version &&
                    IsValidPlatform(ver.SupportedPlatform))
                {
                    latestVersion = ver;
                    curResult = ver.ApplicationVersion;
                }
            newUpdate = latestVersion;

            List<Update> possible = new List<Update>();
            // Unlike the pass above, this pass compares against the running application's version,
            // so it keeps only real upgrades.
            foreach (Update ver in updates)
                if (ver.ApplicationVersion > TorreRel.Updates.Advanced.Updates.CurrentApplicationVersion &&
                    IsValidOS(ver.SupportedOS) && ver.MinimumSupportedOSVersion <= Environment.OSVersion.Version &&
                    IsValidPlatform(ver.SupportedPlatform))
                    possible.Add(ver);
            // With zero or one upgrade, the download lists stay as parsed and no merge happens.
            if (possible.Count <= 1)
                return;

            Update[] possibleArr = possible.ToArray();
            // Bubble sort into ascending version order; n - 1 passes always suffice for n items.
            for (int pass = 1; pass < possibleArr.Length; pass++)
            for (int i = 0; i < possibleArr.Length - 1; i++)
                if (possibleArr[i].ApplicationVersion > possibleArr[i + 1].ApplicationVersion)
                {
                    Update temp = possibleArr[i];
                    possibleArr[i] = possibleArr[i + 1];
                    possibleArr[i + 1] = temp;
                }

            List<Download> availableDownloads = new List<Download>();
            // Walks from oldest to newest, so when two versions ship the same FileName the newer
            // one replaces the older entry. Example: 1.1 ships a.dll and b.dll, 1.2 ships a.dll;
            // the result holds 1.1's b.dll and 1.2's a.dll.
            for (int i = 0; i < possibleArr.Length; i++)
                for (int j = 0; j < possibleArr[i].Downloads.Count; j++)
                {
                    // The kept download is handed on in the list, so only the one it replaces is disposed.
                    Download dl = possibleArr[i].Downloads[j];
                    using (Download dl2 = downloadsContains(availableDownloads, dl.FileName))
                    {
                        if (dl2 != null)
                        {
                            availableDownloads.Remove(dl2);
                            availableDownloads.Add(dl);
                            continue;
                        }
                        availableDownloads.Add(dl);
                    }
                }
            // The highest matching version is also the last sorted upgrade, so the newest upgrade
            // receives the merged list through the internal setter.
            latestVersion.Downloads = availableDownloads;
            newUpdate = latestVersion;
        }

        internal UpdateEventArgs(Update[] updates, string updatesXML)
            : this(updates)
        {
            UpdatesXMLFile = updatesXML;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive FileName; it returns the first match or null.
        /// </summary>
        private static Download downloadsContains(List<Download> downloads, string fileName)
        {
            foreach (Download dl in downloads)
                if (dl.FileName == fileName)
                    return dl;
            return null;
        }
    }
}
