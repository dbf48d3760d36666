using System;
using System.Collections.Generic;
using System.IO;

namespace TorreRel.IO.FileHandling
{
    public static class FileManagement
    {
        /// <summary>
        /// The files in the folder, and in its subfolders when recursive.
        /// </summary>
        public static List<FileInfo> GetFiles(DirectoryInfo directory, bool recursive)
        {
            return new List<FileInfo>(directory.GetFiles("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
        }

        /// <summary>
        /// Copies the given files from one folder to another, keeping their paths below the folder.
        /// A file that lies outside the source folder is looked for there by its name. Files that
        /// are missing, already there without overwrite, or cannot be copied are skipped; the
        /// copies made are returned.
        /// </summary>
        public static List<FileInfo> CopyWithLog(DirectoryInfo from, DirectoryInfo to, bool overwrite, FileInfo[] files)
        {
            List<FileInfo> copied = new List<FileInfo>();
            string root = from.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (FileInfo file in files)
            {
                string relative = file.FullName.StartsWith(root) ? file.FullName.Substring(root.Length) : file.Name;
                FileInfo source = new FileInfo(Path.Combine(from.FullName, relative));
                FileInfo target = new FileInfo(Path.Combine(to.FullName, relative));
                if (!source.Exists || (target.Exists && !overwrite))
                    continue;
                try
                {
                    Directory.CreateDirectory(target.DirectoryName);
                    copied.Add(source.CopyTo(target.FullName, overwrite));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return copied;
        }
    }
}
