using ESSQueryParsing;
namespace PelneLin
{
    /// <summary>
    /// The rows of a search: one per hit, or with workLikeGrep one per line with that line's hits
    /// as its subresults, or one per file for a query of filters alone (isIgnoringPositions).
    /// Rows are sorted by file in the requested order, then by where they stand in the file.
    /// </summary>
    public class ESSHitCollector
    {
        /// <summary>
        /// Collecting stops after this many hits.
        /// </summary>
        private const int MaxHits = 1000000;

        /// <summary>
        /// A file with hits: the index it came from, its pathname as shown (prefix mapping
        /// applied) and as indexed, and its stamp when indexed.
        /// </summary>
        internal sealed class FileEntry
        {
            public Index index = null!;
            public string path = "", indexPath = "", stamp = "";
            public int rank;
        }

        internal sealed class Row
        {
            public FileEntry file = null!;
            public Hit[] hits = Array.Empty<Hit>();
        }

        private readonly List<Row> _rows = new List<Row>();
        private readonly List<FileEntry> _files = new List<FileEntry>();
        private readonly string _queryText;
        private readonly bool _workLikeGrep, _ignoringPositions;
        private readonly ResultsSortOrder _sortOrder;
        private int _totalHits;

        internal ESSHitCollector(string queryText, bool workLikeGrep, bool ignoringPositions, ResultsSortOrder sortOrder)
        {
            _queryText = queryText;
            _workLikeGrep = workLikeGrep;
            _ignoringPositions = ignoringPositions;
            _sortOrder = sortOrder;
        }

        internal bool isFull => _totalHits >= MaxHits;

        /// <summary>
        /// Adds a file and its hits (sorted by offset; null when ignoring positions).
        /// </summary>
        internal void add(Index index, string indexPath, string stamp, List<Hit>? hits)
        {
            var file = new FileEntry { index = index, path = index.applyPrefixMapping(indexPath), indexPath = indexPath, stamp = stamp };
            _files.Add(file);
            if (hits == null)
            {
                _rows.Add(new Row { file = file });
                _totalHits++;
                return;
            }
            hits = hits.Take(MaxHits - _totalHits).ToList();
            _totalHits += hits.Count;
            if (_workLikeGrep)
                _rows.AddRange(hits.GroupBy(h => h.line).Select(g => new Row { file = file, hits = g.ToArray() }));
            else
                _rows.AddRange(hits.Select(h => new Row { file = file, hits = new[] { h } }));
        }

        /// <summary>
        /// Sorts the files by the sort order's column (folder, file name or extension, then the
        /// others), and the rows by file, then offset.
        /// </summary>
        internal void sort()
        {
            Func<FileEntry, string>[] keys = _sortOrder switch
            {
                ResultsSortOrder.ALPHABETICAL_BY_FILENAME or ResultsSortOrder.REVERSE_ALPHABETICAL_BY_FILENAME => new Func<FileEntry, string>[] { f => Path.GetFileName(f.path), f => Path.GetDirectoryName(f.path) ?? "" },
                ResultsSortOrder.ALPHABETICAL_BY_EXTENSION or ResultsSortOrder.REVERSE_ALPHABETICAL_BY_EXTENSION => new Func<FileEntry, string>[] { f => Path.GetExtension(f.path), f => Path.GetFileName(f.path), f => Path.GetDirectoryName(f.path) ?? "" },
                _ => new Func<FileEntry, string>[] { f => Path.GetDirectoryName(f.path) ?? "", f => Path.GetFileName(f.path) },
            };
            bool reverse = _sortOrder == ResultsSortOrder.REVERSE_ALPHABETICAL_BY_PATH || _sortOrder == ResultsSortOrder.REVERSE_ALPHABETICAL_BY_FILENAME || _sortOrder == ResultsSortOrder.REVERSE_ALPHABETICAL_BY_EXTENSION;
            var sorted = _files.Select((file, order) => (file, order, keys: keys.Select(k => k(file)).ToArray())).ToList();
            sorted.Sort((a, b) =>
            {
                for (int k = 0; k < keys.Length; k++)
                {
                    int c = StringComparer.CurrentCultureIgnoreCase.Compare(a.keys[k], b.keys[k]);
                    if (c != 0)
                        return reverse ? -c : c;
                }
                return a.order.CompareTo(b.order);
            });
            for (int i = 0; i < sorted.Count; i++)
                sorted[i].file.rank = i;
            var rows = _rows.OrderBy(r => r.file.rank).ThenBy(r => r.hits.Length == 0 ? 0 : r.hits[0].start).ToList();
            _rows.Clear();
            _rows.AddRange(rows);
        }

        internal Row row(int itemIndex)
        {
            return _rows[itemIndex];
        }

        /// <summary>
        /// The number of hits, or of files when ignoring positions.
        /// </summary>
        public int totalHitCount()
        {
            return _totalHits;
        }

        public bool isIgnoringPositions()
        {
            return _ignoringPositions;
        }

        /// <summary>
        /// The number of files with hits.
        /// </summary>
        public int numDocs()
        {
            return Enumerable.Range(0, _rows.Count).Count(isFirstForFile);
        }

        public bool isWorkLikeGrep()
        {
            return _workLikeGrep;
        }

        public int length()
        {
            return _rows.Count;
        }

        /// <summary>
        /// The row's file, as the results show it.
        /// </summary>
        public string path(int itemIndex)
        {
            return _rows[itemIndex].file.path;
        }

        public string queryText()
        {
            return _queryText;
        }

        public ResultsSortOrder sortOrder()
        {
            return _sortOrder;
        }

        public bool isFirstForFolder(int itemIndex)
        {
            return itemIndex == 0 || Path.GetDirectoryName(path(itemIndex)) != Path.GetDirectoryName(path(itemIndex - 1));
        }

        public bool isFirstForFile(int itemIndex)
        {
            return itemIndex == 0 || _rows[itemIndex].file != _rows[itemIndex - 1].file;
        }

        internal bool isFirstForLine(int itemIndex)
        {
            return isFirstForFile(itemIndex) || _rows[itemIndex].hits.FirstOrDefault().line != _rows[itemIndex - 1].hits.FirstOrDefault().line;
        }

        /// <summary>
        /// The offsets of the row's hits (its subresults).
        /// </summary>
        public List<int> positions(int itemIndex)
        {
            return _rows[itemIndex].hits.Select(h => h.start).ToList();
        }

        /// <summary>
        /// Removes a row, or all the rows of its file, or of its folder.
        /// </summary>
        public void delete(int itemIndex, bool wholeFile, bool wholeFolder)
        {
            Row target = _rows[itemIndex];
            string? folder = Path.GetDirectoryName(target.file.path);
            Predicate<Row> doomed = wholeFolder ? r => Path.GetDirectoryName(r.file.path) == folder
                : wholeFile ? r => r.file == target.file
                : r => r == target;
            _totalHits -= _rows.Where(r => doomed(r)).Sum(r => Math.Max(1, r.hits.Length));
            _rows.RemoveAll(doomed);
        }

        /// <summary>
        /// The index the row's file came from.
        /// </summary>
        public Index index(int itemIndex)
        {
            return _rows[itemIndex].file.index;
        }
    }
}
