namespace PelneLin
{
    /// <summary>
    /// The indexer's queue of pathnames to (re)index or remove, each queued once. Safe to use from
    /// any thread; the indexer thread waits on it.
    /// </summary>
    public class JobQueue
    {
        /// <summary>
        /// NEXT puts a pathname at the front (the user is looking at it), LAST at the back.
        /// </summary>
        public enum EnqueueAt
        {
            NEXT,
            LAST,
        }

        private readonly LinkedList<string> _queue = new LinkedList<string>();
        private readonly Dictionary<string, LinkedListNode<string>> _queued = new Dictionary<string, LinkedListNode<string>>();

        public int Count
        {
            get { lock (_queue) return _queue.Count; }
        }

        public void Enqueue(string pathname, EnqueueAt at)
        {
            lock (_queue)
            {
                if (_queued.TryGetValue(pathname, out var node))
                {
                    if (at == EnqueueAt.LAST)
                        return;
                    _queue.Remove(node);
                }
                _queued[pathname] = at == EnqueueAt.NEXT ? _queue.AddFirst(pathname) : _queue.AddLast(pathname);
                Monitor.PulseAll(_queue);
            }
        }

        /// <summary>
        /// Takes the first pathname, waiting up to timeoutMs for one; null when none came.
        /// </summary>
        public string? Dequeue(int timeoutMs)
        {
            lock (_queue)
            {
                if (_queue.Count == 0)
                    Monitor.Wait(_queue, timeoutMs);
                if (_queue.Count == 0)
                    return null;
                string pathname = _queue.First!.Value;
                _queue.RemoveFirst();
                _queued.Remove(pathname);
                return pathname;
            }
        }

        /// <summary>
        /// Wakes a waiting Dequeue without queueing anything.
        /// </summary>
        public void Wake()
        {
            lock (_queue)
                Monitor.PulseAll(_queue);
        }
    }
}
