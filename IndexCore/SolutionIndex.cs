namespace PelneLin
{
    /// <summary>
    /// An index as a workspace uses it: where it is, whether it is opened read-only, and the
    /// mapping of its paths (a pathname beginning with indexPrefix is shown with resultsPrefix
    /// instead).
    /// </summary>
    public class SolutionIndex
    {
        public string indexPathname;
        public bool isReadOnly;
        public string indexPrefix;
        public string resultsPrefix;

        public SolutionIndex(string indexPathname, bool isReadOnly, string indexPrefix, string resultsPrefix)
        {
            this.indexPathname = indexPathname;
            this.isReadOnly = isReadOnly;
            this.indexPrefix = indexPrefix;
            this.resultsPrefix = resultsPrefix;
        }
    }

    /// <summary>
    /// A secondary index opened for a workspace.
    /// </summary>
    public class SecondaryIndexEntry
    {
        public string solutionPathname;
        public SolutionIndex properties;

        public SecondaryIndexEntry(string solutionPathname, string indexPathname, bool isReadOnly, string indexPrefix, string resultsPrefix)
        {
            this.solutionPathname = solutionPathname;
            properties = new SolutionIndex(indexPathname, isReadOnly, indexPrefix, resultsPrefix);
        }
    }

    /// <summary>
    /// The PelneLin.autocreate file beside a workspace (JSON): where its index goes and its
    /// patterns.
    /// </summary>
    public class AutocreateSettings
    {
        public string? indexLocation;
        public List<string>? includeList;
        public List<string>? excludeList;
        public bool ignoreGlobalInclusions;
        public bool ignoreGlobalExclusions;
    }

    /// <summary>
    /// What the suggest thread is asked for: the key typed so far, the field it is for (empty for
    /// words) and where the token stands in the query.
    /// </summary>
    public class SuggestRequest
    {
        public string suggestKey = "";
        public string suggestField = "";
        public int suggestTokenStart;
        public int suggestTokenLength;
    }
}
