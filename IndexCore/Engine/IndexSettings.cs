using System.Xml.Serialization;

namespace PelneLin
{
    /// <summary>
    /// An index's own settings, kept in its settings.xml: its inclusion and exclusion patterns and
    /// whether the global ones apply to it too.
    /// </summary>
    public class IndexSettings
    {
        public string[] inclusions = { };
        public string[] exclusions = { };
        public bool ignoreGlobalInclusions;
        public bool ignoreGlobalExclusions;

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(IndexSettings));

        public void save(string pathname)
        {
            using (var writer = new StreamWriter(pathname))
                serializer.Serialize(writer, this);
        }

        /// <summary>
        /// Reads a settings.xml; a missing file gives the defaults.
        /// </summary>
        public static IndexSettings load(string pathname)
        {
            if (!File.Exists(pathname))
                return new IndexSettings();
            using (var reader = new StreamReader(pathname))
                return (IndexSettings)serializer.Deserialize(reader)!;
        }
    }
}
