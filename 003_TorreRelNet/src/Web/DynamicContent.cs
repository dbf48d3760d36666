using System.IO;

namespace TorreRel.Net.Web
{
    /// <summary>
    /// What a WebContentDynamic handler returns: the content and how to send it, or an error
    /// message to send in its place.
    /// </summary>
    public class DynamicContent
    {
        public Stream ContentStream { get; set; }
        public string ContentMimeType { get; set; }
        public string FileName { get; set; }
        public bool IsAttachment { get; set; }
        public string ErrorMessage { get; set; }
    }
}
