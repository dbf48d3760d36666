using System.Xml.Schema;

namespace TorreRel.Updates
{
    /// <summary>
    /// The schemas embedded in this assembly.
    /// </summary>
    internal static class Schemas
    {
        /// <summary>
        /// The schema of an update list (target namespace TorreRel.Updates.Advanced).
        /// </summary>
        public static XmlSchema AdvancedUpdates
        {
            get
            {
                using(var stream = typeof(Schemas).Assembly.GetManifestResourceStream("TorreRel.Updates.Schemas.AdvancedUpdates.xsd"))
                    return XmlSchema.Read(stream, null);
            }
        }
    }
}
