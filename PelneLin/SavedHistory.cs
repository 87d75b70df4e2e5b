/*
 * Defines the JSON shapes used to persist search tabs, together with the live per-tab state they
 * convert to and from. SavedHistory holds the current tab index and a list of SavedSearchContext
 * records. SearchContext is built from a saved record and converts back, copying query text,
 * selection, option flags, sort order and lock state. Unknown JSON members are carried through
 * both conversions, so a save after a load writes them back.
 */
using Newtonsoft.Json.Linq;

namespace PelneLin
{
    public class SavedHistory
    {
        public int currentTab;
        public List<SavedSearchContext> history;
        /// <summary>
        /// Newtonsoft collects JSON properties with no matching field here and writes them out
        /// again on serialisation.
        /// </summary>
        [Newtonsoft.Json.JsonExtensionData]
        public IDictionary<string, JToken>? unknownMembers;
    }

    public class SearchContext
    {
        /// <summary>
        /// Can't use List<Lucene.Net.Index.Term>, as serializing/deserializing a term doesn't restore its compareTo.
        /// Can't get compareTo by using a custom version of Term, as so many parts of the Lucene library only until Term.
        /// </summary>
        public List<string> history = new List<string>();
        public string label = "";
        public string query = "";
        public string resultsQuery = "";
        public int id;
        public int numForwards = 0;
        public int querySelectionStart;
        public int querySelectionLength;
        /// <summary>
        /// Option flags and sort order start from the current global Settings when a context is
        /// made without a saved record.
        /// </summary>
        public bool isCase = Settings.isCaseSensitive;
        public bool isPhrase = Settings.isPhrase;
        public bool isLoose = Settings.isLoose;
        public bool isFuzzy = Settings.isFuzzy;
        public ResultsSortOrder sortDirection = Settings.sortOrder;
        public bool isLocked = false;
        public string numHitsText = "";
        public string warningMessage = "";
        public bool isRunning = false;
        public ESSHitCollector? hits;	// Can be null if persistent search
        public ResultsListState? resultListState;
        public int resultsTopIndex;             // Scroll offset of results list
        public int resultsSelectedIndex = -1;   // The selected row in the Results list, or -1
        public IDictionary<string, JToken>? savedUnknownMembers;

        /// <summary>
        /// Counter shared by newId: the first call gives 1, and each later call gives the next
        /// value.
        /// </summary>
        private static int nextAutoId = 1;

        public SearchContext(SavedSearchContext context)
        {
            history = context.history;
            numForwards = context.numForwards;
            label = context.label;
            query = context.query;
            // A record lacking resultsQuery falls back to query, and then to an empty string if
            // both are null.
            resultsQuery = context.resultsQuery ?? context.query ?? "";
            querySelectionStart = context.querySelectionStart;
            querySelectionLength = context.querySelectionLength;
            isCase = context.isCase;
            isPhrase = context.isPhrase;
            isLoose = context.isLoose;
            isFuzzy = context.isFuzzy;
            sortDirection = context.sortDirection;
            isLocked = context.isLocked;
            savedUnknownMembers = context.unknownMembers;
            // A restored context always gets a fresh id, because the saved record has no id field.
            newId();
        }

        /// <summary>
        /// Takes the given id and does not advance the shared counter.
        /// </summary>
        public SearchContext(int id_)
        {
            id = id_;
        }

        public void newId()
        {
            id = nextAutoId++;
        }

        public SearchContext()
        {
            newId();
        }
    }

    public class SavedSearchContext
    {
        /// <summary>
        /// Can't use List<Lucene.Net.Index.Term>, as serializing/deserializing a term doesn't restore its compareTo.
        /// </summary>
        public List<string> history = new List<string>();
        public string label = "";
        public string? query;
        public string? resultsQuery;
        public int numForwards = 0;
        public int querySelectionStart;
        public int querySelectionLength;
        public bool isCase;
        public bool isPhrase;
        public bool isLoose;
        public bool isFuzzy;
        public ResultsSortOrder sortDirection;
        public bool isLocked;
        [Newtonsoft.Json.JsonExtensionData]
        public IDictionary<string, JToken>? unknownMembers;

        public SavedSearchContext()
        {
        }

        public SavedSearchContext(SearchContext context)
        {
            // Keeps only the newest 100 history entries: 250 entries take GetRange(150, 100), and
            // 40 entries take GetRange(0, 40).
            history = context.history.GetRange(Math.Max(0, context.history.Count - 100), Math.Min(context.history.Count, 100));
            // numForwards is capped, so 150 is saved as 99.
            numForwards = Math.Min(context.numForwards, 99);
            label = context.label;
            query = context.query;
            resultsQuery = context.resultsQuery;
            querySelectionStart = context.querySelectionStart;
            querySelectionLength = context.querySelectionLength;
            isCase = context.isCase;
            isPhrase = context.isPhrase;
            isLoose = context.isLoose;
            isFuzzy = context.isFuzzy;
            sortDirection = context.sortDirection;
            isLocked = context.isLocked;
            unknownMembers = context.savedUnknownMembers;
        }
    }
}
