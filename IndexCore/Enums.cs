namespace PelneLin
{
    /// <summary>
    /// The status shown on the search page. The declared order ranks importance: across indexes
    /// the highest value is shown.
    /// </summary>
    public enum SearchFormStatusText
    {
        UNINITIALIZED,
        READY,
        RESULTS_RECEIVED,
        UPDATING_SEARCH_TAB,
        UPDATING,
        SCANNING,
    }

    /// <summary>
    /// Saved as a number in the history files: new values go at the end.
    /// </summary>
    public enum ResultsSortOrder
    {
        ALPHABETICAL_BY_PATH,
        REVERSE_ALPHABETICAL_BY_PATH,
        ALPHABETICAL_BY_FILENAME,
        REVERSE_ALPHABETICAL_BY_FILENAME,
        ALPHABETICAL_BY_EXTENSION,
        REVERSE_ALPHABETICAL_BY_EXTENSION,
    }

    /// <summary>
    /// A part of a query: a word or phrase to find, one to leave out, or a filter.
    /// </summary>
    public enum ESSQueryPartType
    {
        word,
        negative,
        filter,
        filter_inverse,
    }

    public enum HitFont
    {
        HARDCODED,
    }

    /// <summary>
    /// How a workspace with no index is offered one.
    /// </summary>
    public enum OnStartup
    {
        PromptTray,
        Notification,
    }

    /// <summary>
    /// What an operation refused by the emergency stop tells the user: nothing in particular, that
    /// the operation was not done, or that it may not have been.
    /// </summary>
    public enum OnWarning
    {
        unattributed,
        OPERATION_NO,
        OPERATION_MAYBE,
    }

    /// <summary>
    /// When an index takes its writer: None as it opens, BACKGROUNDED on the indexer thread after
    /// opening, INDEX_DONT_USE_WRITER never (searchable, not updated).
    /// </summary>
    public enum WriterMode
    {
        None,
        BACKGROUNDED,
        INDEX_DONT_USE_WRITER,
    }

    /// <summary>
    /// The state of the results list. A class rather than an enum so that a saved history entry
    /// can hold none (null).
    /// </summary>
    public sealed class ResultsListState
    {
        public static readonly ResultsListState BLANK = new ResultsListState("BLANK");
        public static readonly ResultsListState NO_INDEX = new ResultsListState("NO_INDEX");
        public static readonly ResultsListState NO_QUERY = new ResultsListState("NO_QUERY");
        public static readonly ResultsListState NO_QUERY_JUST_FILTERS = new ResultsListState("NO_QUERY_JUST_FILTERS");
        public static readonly ResultsListState OUT_OF_MEMORY = new ResultsListState("OUT_OF_MEMORY");
        public static readonly ResultsListState NO_HITS = new ResultsListState("NO_HITS");
        public static readonly ResultsListState RESULTS = new ResultsListState("RESULTS");

        private readonly string _name;

        private ResultsListState(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
