namespace TorreRel.Net.Web
{
    /// <summary>
    /// The target of a request: its path and its query text (without '?').
    /// </summary>
    public class URL
    {
        public URL(string path, string query)
        {
            Path = path;
            Query = query ?? "";
        }

        public string Path { get; private set; }
        public string Query { get; private set; }

        public override string ToString()
        {
            return Query.Length == 0 ? Path : Path + "?" + Query;
        }
    }
}
