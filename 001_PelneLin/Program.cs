using log4net;

namespace PelneLin
{
    /// <summary>
    /// The back end's start and the state the whole program shares.
    /// </summary>
    internal static class Program
    {
        public static ILog _log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// "vs" for the Visual Studio extension, another kind (e.g. "vscode") for other IDEs.
        /// </summary>
        public static string clientKind = "";

        /// <summary>
        /// The single "UI thread": incoming calls, timer ticks and their continuations run on it in
        /// order, under the semaphore.
        /// </summary>
        public static SynchronizationContext synchronizationContext = new SynchronizationContext();
        public static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public static string currentSolutionPathname = "";
    }
}
