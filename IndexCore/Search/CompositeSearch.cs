using ESSQueryParsing;
using Lucene.Net.Index;
using Lucene.Net.Util;

namespace PelneLin
{
    /// <summary>
    /// Searching and suggestions over every index of the composite.
    /// </summary>
    public partial class CompositeIndex
    {
        private const int MaxSuggestions = 20;

        private volatile int _cancelGeneration;

        /// <summary>
        /// The readers the suggest thread keeps between requests, by index.
        /// </summary>
        private readonly Dictionary<Index, DirectoryReader> _suggestReaders = new Dictionary<Index, DirectoryReader>();

        /// <summary>
        /// Cancels the searches running now, whichever tab they are for; they throw
        /// CancelSearchException.
        /// </summary>
        public void cancelSearch(int toTab)
        {
            Interlocked.Increment(ref _cancelGeneration);
        }

        /// <summary>
        /// Runs a query over every index. The rows are sorted in sortOrder; queryWarning says
        /// what could not run as typed. After a million hits collecting stops, and recordsFound
        /// gives the count beside the rows; when memory runs out the result is null and
        /// recordsFound the count so far.
        /// </summary>
        public ESSHitCollector? compositeSearch(int tab, string query, string currentPath, bool workLikeGrep, ResultsSortOrder sortOrder, ESSQueryParser parser, ref string queryWarning, ref int recordsFound)
        {
            int generation = _cancelGeneration;
            Func<bool> cancelled = () => generation != _cancelGeneration;
            QueryMatcher matcher = parser.matcher(query);
            var hits = new ESSHitCollector(query, workLikeGrep, matcher.ignoresPositions, sortOrder);
            try
            {
                foreach (Index index in openIndexes())
                {
                    if (!hits.isFull)
                        matcher.search(index, hits, cancelled);
                }
                if (cancelled())
                    throw new CancelSearchException();
                hits.sort();
            }
            catch (OutOfMemoryException)
            {
                queryWarning = matcher.warning;
                recordsFound = Math.Max(1, hits.totalHitCount());
                return null;
            }
            queryWarning = matcher.warning;
            if (hits.isFull)
                recordsFound = hits.totalHitCount();
            return hits;
        }

        /// <summary>
        /// The index terms that begin with the request's key (ignoring case) in its field: words,
        /// or file names for file, folders for dir, extensions for ext; as "&lt;count&gt;
        /// &lt;term&gt;" with the number of files having it, most frequent first. A set interrupt
        /// ends it early with what it has.
        /// </summary>
        public List<string> buildSuggestions(SuggestRequest request, ManualResetEvent interrupt)
        {
            string? field = request.suggestField switch
            {
                "" => Index.F_TEXT,
                "file" => Index.F_NAME,
                "dir" => Index.F_DIR,
                "ext" => Index.F_EXT,
                _ => null,
            };
            string key = request.suggestKey.Split('*')[0];
            if (field == Index.F_EXT && !key.StartsWith("."))
                key = "." + key;
            var counts = new Dictionary<string, int>();
            if (field != null && key != "")
            {
                lock (_suggestReaders)
                {
                    foreach (Index index in openIndexes())
                    {
                        DirectoryReader? reader = suggestReader(index);
                        foreach (AtomicReaderContext leaf in reader?.Leaves ?? new List<AtomicReaderContext>())
                        {
                            if (!addTerms(leaf.AtomicReader.GetTerms(field), key, counts, interrupt))
                                break;
                        }
                    }
                }
            }
            return counts.OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal).Take(MaxSuggestions).Select(c => c.Value + " " + c.Key).ToList();
        }

        /// <summary>
        /// Counts the terms beginning with key; false when interrupted.
        /// </summary>
        private static bool addTerms(Terms? terms, string key, Dictionary<string, int> counts, ManualResetEvent interrupt)
        {
            if (terms == null)
                return true;
            TermsEnum e = terms.GetEnumerator();
            int seen = 0;
            // Terms are sorted case-sensitively: look where each case of the first letter starts.
            foreach (string first in new[] { key.Substring(0, 1).ToUpperInvariant(), key.Substring(0, 1).ToLowerInvariant() }.Distinct())
            {
                if (e.SeekCeil(new BytesRef(first)) == TermsEnum.SeekStatus.END)
                    continue;
                do
                {
                    if ((++seen & 1023) == 0 && interrupt.WaitOne(0))
                        return false;
                    string term = e.Term.Utf8ToString();
                    if (!term.StartsWith(first, StringComparison.Ordinal))
                        break;
                    if (term.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                        counts[term] = counts.GetValueOrDefault(term) + e.DocFreq;
                }
                while (e.MoveNext());
            }
            return true;
        }

        /// <summary>
        /// The reader the suggest thread keeps for an index, renewed when the index has a newer
        /// one.
        /// </summary>
        private DirectoryReader? suggestReader(Index index)
        {
            DirectoryReader? current = index.acquireReader();
            if (_suggestReaders.TryGetValue(index, out DirectoryReader? kept))
            {
                if (kept == current)
                {
                    current?.DecRef();
                    return kept;
                }
                kept.DecRef();
                _suggestReaders.Remove(index);
            }
            if (current != null)
                _suggestReaders[index] = current;
            return current;
        }

        /// <summary>
        /// Lets go of the readers the suggest thread keeps (after it has been idle, or stops).
        /// </summary>
        public void closeSuggestThreadReader()
        {
            lock (_suggestReaders)
            {
                foreach (DirectoryReader reader in _suggestReaders.Values)
                    reader.DecRef();
                _suggestReaders.Clear();
            }
        }
    }
}
