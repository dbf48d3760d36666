using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using TorreRel.Security;

namespace TorreRel.Updates.Advanced
{
    /// <summary>
    /// Describes one downloadable file: where it comes from, its checksum, the relative paths it is
    /// written to, and which OS, pointer size and minimum OS version it suits.
    /// </summary>
    public class Download : IDisposable
    {
        #region Constructors
        internal Download()
        {
            this.RelativeDownloadPaths = new List<string>();
        }
        #endregion

        #region Public Properties
        public string URL { get; private set; }
        public string MD5SUM { get; private set; }
        public List<string> RelativeDownloadPaths { get; private set; }
        public int Size { get; private set; }
        public OS OperatingSystem { get; internal set; }
        public Platform Platform { get; internal set; }
        public Version OSVersion { get; internal set; }
        #endregion

        #region Private Fields
        String forceFileName = "";
        #endregion

        #region File Name
        /// <summary>
        /// Gets the Filename based off the current URL.
        /// </summary>
        public string FileName
        {
            get
            {
                // A forced file name wins over anything taken from the URL.
                if (!string.IsNullOrEmpty(forceFileName))
                    return forceFileName;
                for (int x = this.URL.Length - 1; x >= 0; x--) //begin searching for a '/' character from the last to first in the string.
                {
                    if (this.URL[x] == '/') //if and when found, return the characters that follow '/' until the end of the string.
                        return this.URL.Substring(x + 1);
                }
                return this.URL;
            }
        }

        #endregion

        #region Internal Constructors

        /// <summary>
        /// Initializes a new download.
        /// </summary>
        /// <param name="url">The URL of the file to download.</param>
        /// <param name="md5">The MD5 checksum.</param>
        /// <param name="path">The path on the system to write the download to.</param>
        internal Download(String url, String md5, String path, string forcedFileName, int size, Platform platform, OS os, Version osVersion)
        {
            this.RelativeDownloadPaths = new List<string>();
            this.URL = url;
            this.MD5SUM = md5;
            // The path field holds several targets separated by '|', so "bin|/lib" becomes two
            // entries; an empty path still gives one empty entry.
            this.RelativeDownloadPaths.AddRange(path.Split('|')); //allows multiple download paths
            this.forceFileName = forcedFileName;
            this.Size = size;
            this.Platform = platform;
            this.OperatingSystem = os;
            this.OSVersion = osVersion;

            // Every entry is normalised before use so that none starts with a slash.
            for (int x = 0; x < this.RelativeDownloadPaths.Count; x++)
                validatePath(x);
        }
        internal Download(String url, String md5, String path, int size)
        {
            this.RelativeDownloadPaths = new List<string>();
            this.URL = url;
            this.MD5SUM = md5;
            this.RelativeDownloadPaths.AddRange(path.Split('|'));//allows multiple download paths
            this.Size = size;
            this.Platform = Advanced.Platform.Inherit;
            this.OperatingSystem = OS.Inherit;
            this.OSVersion = new Version(0, 0, 0, 0);
            for (int x = 0; x < this.RelativeDownloadPaths.Count; x++)
                validatePath(x);
        }

        /// <summary>
        /// Strips leading slashes one at a time, so "//a/b" becomes "a/b"; a lone "/" is kept
        /// because it stands for the root, and "//" ends up as "/".
        /// </summary>
        private void validatePath(int index)
        {
            if (this.RelativeDownloadPaths[index] != "/" && this.RelativeDownloadPaths[index].StartsWith("/"))
            {
                this.RelativeDownloadPaths[index] = this.RelativeDownloadPaths[index].Remove(0, 1);
                this.validatePath(index);               
            }
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Only Any, Win32, Linux and Mac are matched; any other value, Inherit included, is
        /// reported as not valid here.
        /// </summary>
        private bool IsValidOS(OS OStype)
        {
            switch (OStype)
            {
                case OS.Any:
                    return true;                  
                case OS.Win32:
                    return (Environment.OSVersion.Platform == System.PlatformID.Win32NT || Environment.OSVersion.Platform == System.PlatformID.Win32Windows);                 
                case OS.Linux:
                    // The runtime on macOS reports the platform as Unix, so macOS is told apart by name.
                    return (Environment.OSVersion.Platform == System.PlatformID.Unix && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX));                    
                default:
                    // Every OS value not handled above falls through here, so it is true only for
                    // Mac running on macOS.
                    return (OStype == OS.Mac && (Environment.OSVersion.Platform == System.PlatformID.MacOSX || RuntimeInformation.IsOSPlatform(OSPlatform.OSX)));                
            }
        }

        /// <summary>
        /// Decides by pointer size of the running process, so a 32-bit process on a 64-bit OS
        /// counts as x86.
        /// </summary>
        private bool IsValidPlatform(Platform platform)
        {
            switch (platform)
            {
                case Advanced.Platform.Any:
                    return true;                   
                case Advanced.Platform.x64: //32-bit OS will report a 4 ptr size, while a 64-bit OS will report 8           
                    return (IntPtr.Size == 8);                   
                default:
                    return (platform == Advanced.Platform.x86 && IntPtr.Size == 4);
            }
        }

        public bool IsSupported
        {
            get
            {
                return (IsValidOS(this.OperatingSystem) && IsValidPlatform(this.Platform) && (Environment.OSVersion.Version >= this.OSVersion || this.OSVersion == new Version(0, 0, 0, 0)));
            }
        }  
      
        #endregion

        public void Dispose()
        {
        }
    }
}
