namespace PelneLin
{
    public static class Constants
    {
        /// <summary>
        /// The product's name, the title of its message boxes.
        /// </summary>
        public const string ESS = "PelneLin";

        /// <summary>
        /// Ends a hit's text when the hit runs to the end of its line. Two characters long.
        /// </summary>
        public const string newlineMarker = " \u00b6";

        /// <summary>
        /// Seconds an idle reader is kept open before it is closed.
        /// </summary>
        public const int READER_TIMEOUT_READ_CHUNK = 30;
    }

    /// <summary>
    /// The columns of a result row (Result.columnValues).
    /// </summary>
    public static class Cols
    {
        public const int FOLDER = 0;
        public const int FILE = 1;
        public const int LINE = 2;
        public const int HIT = 3;
    }
}
