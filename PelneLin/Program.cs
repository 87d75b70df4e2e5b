using System.Collections.Concurrent;
using ESSInterfaces;
using log4net;
using StreamJsonRpc;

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
        public static SynchronizationContext synchronizationContext = new UiThreadContext();
        public static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public static SearchController searchController = null!;
        public static SolutionState solutionState = null!;
        public static string currentSolutionPathname = "";
        public static CompositeIndex index = null!;

        /// <summary>
        /// Serves the client over standard input and output until it closes the connection.
        /// </summary>
        public static async Task Main()
        {
            Settings.Load();
            _log = CoreUtils.getLogger(typeof(Program));
            _log.Info("Starting.");
            JsonRpc rpc = Start(Console.OpenStandardOutput(), Console.OpenStandardInput());
            await rpc.Completion.ContinueWith(_ => { });
            _log.Info("The client closed the connection.");
        }

        /// <summary>
        /// Joins the program to a client over a JSON-RPC connection and starts listening.
        /// </summary>
        public static JsonRpc Start(Stream sendingStream, Stream receivingStream)
        {
            JsonRpc rpc = new JsonRpc(sendingStream, receivingStream);
            rpc.SynchronizationContext = synchronizationContext;
            RpcHost host = new RpcHost(rpc);
            Utils.SetHost(host);
            CoreUtils.indexHost = new RpcIndexHost();
            searchController = new SearchController(host.View, host.Ide, null);
            solutionState = new SolutionState();
            rpc.AddLocalRpcTarget(typeof(ISolutionEvents), SynchronizationProxy<ISolutionEvents>.Create(solutionState, semaphore), null);
            rpc.AddLocalRpcTarget(typeof(ISearchController), SynchronizationProxy<ISearchController>.Create(searchController, semaphore), null);
            rpc.AddLocalRpcTarget(typeof(ISearchQueries), SynchronizationProxy<ISearchQueries>.Create(searchController, semaphore), null);
            rpc.AddLocalRpcTarget(typeof(IResultsList), SynchronizationProxy<IResultsList>.Create(searchController, semaphore), null);
            host.RegisterDialogTargets();
            rpc.StartListening();
            return rpc;
        }

        /// <summary>
        /// Runs what is posted to it one item at a time, in order, on a thread of its own.
        /// </summary>
        private sealed class UiThreadContext : SynchronizationContext
        {
            private readonly BlockingCollection<(SendOrPostCallback, object?)> queue = new();

            public UiThreadContext()
            {
                Thread thread = new Thread(() =>
                {
                    SetSynchronizationContext(this);
                    foreach ((SendOrPostCallback callback, object? state) in queue.GetConsumingEnumerable())
                    {
                        callback(state);
                    }
                })
                {
                    IsBackground = true,
                    Name = "UI",
                };
                thread.Start();
            }

            public override void Post(SendOrPostCallback d, object? state)
            {
                queue.Add((d, state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
