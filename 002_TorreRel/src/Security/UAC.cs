using System;
using System.IO;

namespace TorreRel.Security
{
    public static class UAC
    {
        /// <summary>
        /// Whether this process can create and delete a file in the folder.
        /// </summary>
        public static bool CanWrite(string path)
        {
            string probe = Path.Combine(path, Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using(File.Create(probe)) { }
                File.Delete(probe);
                return true;
            } catch(UnauthorizedAccessException) {
                return false;
            } catch(IOException) {
                return false;
            }
        }
    }
}
