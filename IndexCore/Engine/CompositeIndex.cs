using ESSInterfaces;

namespace PelneLin
{
    /// <summary>
    /// The indexes a workspace searches: the primary one (number 0) and the secondary ones.
    /// The primary's slot is empty while it is being reopened.
    /// </summary>
    public partial class CompositeIndex
    {
        private readonly List<Index?> _indexes = new List<Index?>();

        public CompositeIndex(Index primaryIndex)
        {
            _indexes.Add(primaryIndex);
        }

        /// <summary>
        /// The open indexes, as a copy other threads can walk.
        /// </summary>
        private Index[] openIndexes()
        {
            lock (_indexes)
                return _indexes.Where(i => i != null).ToArray()!;
        }

        public Index? primaryIndex()
        {
            return _indexes[0];
        }

        public string primaryIndexPathname()
        {
            return indexPathname(0);
        }

        public string primaryIndexLucenePathname()
        {
            return Path.Combine(primaryIndexPathname(), "_index");
        }

        public int numIndexes()
        {
            return _indexes.Count;
        }

        /// <summary>
        /// The index's folder name.
        /// </summary>
        public string indexName(int indexNumber)
        {
            return Path.GetFileName(indexPathname(indexNumber));
        }

        public string indexPathname(int indexNumber)
        {
            return _indexes[indexNumber]?.primaryIndexPathname() ?? "";
        }

        public Index getIndex(int indexNumber)
        {
            return _indexes[indexNumber]!;
        }

        /// <summary>
        /// The number of the open index at indexPathname, or -1.
        /// </summary>
        public int findIndex(string indexPathname)
        {
            string key = CoreUtils.PathKey(indexPathname);
            for (int i = 0; i < _indexes.Count; i++)
            {
                if (_indexes[i] != null && CoreUtils.PathKey(_indexes[i]!.primaryIndexPathname()) == key)
                    return i;
            }
            return -1;
        }

        public void addIndex(Index index, bool isPrimary)
        {
            lock (_indexes)
            {
                if (isPrimary)
                    _indexes[0] = index;
                else
                    _indexes.Add(index);
            }
        }

        /// <summary>
        /// Stops and closes an index; the primary leaves its slot empty for the one reopened in
        /// its place, a secondary is removed.
        /// </summary>
        public void closeIndex(int indexNumber)
        {
            Index? index = _indexes[indexNumber];
            closeSuggestThreadReader();
            index?.closeSearcher();
            lock (_indexes)
            {
                if (indexNumber == 0)
                    _indexes[0] = null;
                else
                    _indexes.RemoveAt(indexNumber);
            }
        }

        /// <summary>
        /// Called every few seconds on the UI thread: read-only indexes try to take over their
        /// writer and follow other processes' changes.
        /// </summary>
        public void onIndexTimer()
        {
            foreach (Index index in openIndexes())
                index.onTimer();
        }

        public void setIndexStatusListener(IIndexStatusListener listener)
        {
            foreach (Index index in openIndexes())
                index.setListener(listener);
        }

        public void stopIndexing()
        {
            foreach (Index index in openIndexes())
                index.stopIndexing();
        }

        public void closeSearcher()
        {
            closeSuggestThreadReader();
            foreach (Index index in openIndexes())
                index.closeSearcher();
        }

        public bool isntYetBuilt()
        {
            return openIndexes().Any(i => i.isntYetBuilt());
        }

        /// <summary>
        /// The global inclusions or exclusions changed: every index rescans.
        /// </summary>
        public void onNewClusions()
        {
            foreach (Index index in openIndexes())
                index.ForceRefresh(false);
        }

        public bool allIndexesAreReadOnly()
        {
            return openIndexes().All(i => i.isReadOnly());
        }
    }
}
