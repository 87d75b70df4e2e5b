namespace PelneLin
{
    /// <summary>
    /// An index folder that is not an index or cannot be opened; the message says why.
    /// </summary>
    public class ESSIndexException : Exception
    {
        public ESSIndexException(string message)
            : base(message)
        {
        }

        public ESSIndexException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown by a search that was cancelled.
    /// </summary>
    public class CancelSearchException : Exception
    {
    }
}
