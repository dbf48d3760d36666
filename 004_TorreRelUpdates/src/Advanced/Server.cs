namespace TorreRel.Updates.Advanced
{
    /// <summary>
    /// A mirror server: its name, the address the manifest is read from, and the directory download
    /// files are fetched from.
    /// </summary>
    public class Server
    {
        #region Constructors

        /// <summary>
        /// Constructs a new <see cref="Server"/>.
        /// </summary>
        /// <param name="name">The Name of the <see cref="Server"/></param>
        /// <param name="address">The Address to look for the <see cref="Manifest"/> on.</param>
        /// <param name="downloadsDirectory">The Directory to look for <see cref="Download"/> files on.</param>
        internal Server(string name, string address, string downloadsDirectory)
        {
            this.Name = name;
            this.Address = address;
            this.DownloadsDirectory = downloadsDirectory;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the Name of the <see cref="Server"/>
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Gets the Address of the <see cref="Server"/>
        /// </summary>
        public string Address { get; private set; }
        /// <summary>
        /// Gets the Downloads Directory for the <see cref="Server"/>
        /// </summary>
        public string DownloadsDirectory { get; private set; }

        #endregion

    }
}
