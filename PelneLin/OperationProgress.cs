namespace PelneLin
{
    /// <summary>
    /// A long operation's progress, shown by the client from Begin to End.
    /// </summary>
    public class OperationProgress : IDisposable
    {
        public OperationProgress(string title)
        {
            Utils.host.Progress.Begin(title);
        }

        /// <summary>
        /// fraction is the part done, 0 to 1.
        /// </summary>
        public void Report(double fraction, string message)
        {
            Utils.host.Progress.Report((int)Math.Round(fraction * 100), message);
        }

        public void Dispose()
        {
            Utils.host.Progress.End();
        }
    }
}
