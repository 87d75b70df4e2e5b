/*
 * Runs a parsed query over a Lucene index one segment at a time. The constructor sorts the query
 * parts into positive words, negative words, pathname filters and in: scopes. For each segment,
 * search narrows the matching documents word by word through occurrences. occurrences pairs up the
 * per-token postings that collect builds from the terms matchingTerms yields. Negative words then
 * drop documents, and pathname filters are checked on the stored path. Surviving files go to the
 * collector with their de-duplicated, sorted hits, while warnings gather in one set across all
 * calls.
 */
using System.Text;
using System.Text.RegularExpressions;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Lucene.Net.Util.Automaton;
using PelneLin;
using Index = PelneLin.Index;

namespace ESSQueryParsing
{
    /// <summary>
    /// A hit: its character offsets in the file and the line (1-based) it starts on.
    /// </summary>
    internal readonly record struct Hit(int start, int end, int line);

    /// <summary>
    /// A parsed query run against the index's postings: each word or phrase is looked up as
    /// tokens (with their case, wildcard and fuzzy variants) whose positions, offsets and
    /// payloads give the hits; filters are applied to the files' pathnames, in: to the hits.
    /// </summary>
    internal sealed class QueryMatcher
    {
        /// <summary>
        /// Caps how many distinct index terms one query token may expand to through case, wildcard
        /// or fuzzy matching; the rest are skipped with a warning.
        /// </summary>
        private const int MaxTermsPerToken = 10000;

        /// <summary>
        /// One posting of a token in a file: its token position, character offsets, and the line
        /// and kind decoded from the payload.
        /// </summary>
        private struct Occurrence
        {
            public int position, start, end, line;
            public byte kind;
        }

        private readonly ESSQueryParser _options;
        /// <summary>
        /// Each entry is one word or phrase as a token list, and a file must contain every entry.
        /// </summary>
        private readonly List<List<ESSQueryPartToken>> _positives = new List<List<ESSQueryPartToken>>();
        /// <summary>
        /// Any file holding one of these entries is dropped, whatever the entry's scope.
        /// </summary>
        private readonly List<List<ESSQueryPartToken>> _negatives = new List<List<ESSQueryPartToken>>();
        /// <summary>
        /// Every filter must pass: the test's result must differ from inverse, so an inverse filter
        /// passes where its test fails.
        /// </summary>
        private readonly List<(Func<string, bool> test, bool inverse)> _pathFilters = new List<(Func<string, bool>, bool)>();
        /// <summary>
        /// The kind is an index into SourceText.kindNames, and each token of a positive hit must
        /// satisfy every scope.
        /// </summary>
        private readonly List<(byte kind, bool inverse)> _scopes = new List<(byte, bool)>();
        /// <summary>
        /// A set, so a warning raised in several segments or for several tokens is reported once.
        /// </summary>
        private readonly HashSet<string> _warnings = new HashSet<string>();

        internal QueryMatcher(ESSQueryParser options, List<ESSQueryPart> parts, string parseWarning)
        {
            _options = options;
            if (parseWarning != "")
                _warnings.Add(parseWarning.Trim());
            foreach (ESSQueryPart part in parts)
            {
                // Words and negatives with no tokens are dropped, and filters read only their
                // first token's text.
                if (part.type == ESSQueryPartType.word && part.tokens.Count > 0)
                    _positives.Add(part.tokens);
                else if (part.type == ESSQueryPartType.negative && part.tokens.Count > 0)
                    _negatives.Add(part.tokens);
                else if (part.type == ESSQueryPartType.filter || part.type == ESSQueryPartType.filter_inverse)
                    addFilter(part.field, part.tokens[0].text, part.type == ESSQueryPartType.filter_inverse);
            }
            // With Phrase on, the words make one phrase.
            if (options.isPhrase && _positives.Count > 1)
            {
                // E.g. words a and "b c" become the one token list a b c, which occurrences then
                // matches as adjacent tokens, or in order on one line with Loose.
                var phrase = _positives.SelectMany(tokens => tokens).ToList();
                _positives.Clear();
                _positives.Add(phrase);
            }
        }

        internal string warning => string.Join(" ", _warnings);

        /// <summary>
        /// True for a query of filters alone: it lists files, not hits.
        /// </summary>
        internal bool ignoresPositions => _positives.Count == 0;

        private void addFilter(string field, string value, bool inverse)
        {
            if (value == "")
            {
                _warnings.Add(field + ": without a value was left out.");
                return;
            }
            if (field == "in")
            {
                // Matched case-insensitively against SourceText.kindNames; the index found becomes
                // the kind compared with each occurrence's payload kind.
                int kind = Array.IndexOf(SourceText.kindNames, value.ToLowerInvariant());
                if (kind < 0)
                    _warnings.Add("in: takes code, comment or string; in:" + value + " was left out.");
                else
                    _scopes.Add(((byte)kind, inverse));
                return;
            }
            Regex re;
            Func<string, string?> partOf;
            if (field == "dir")
            {
                // A folder, or a run of folders, anywhere on the file's path.
                var pattern = new StringBuilder(@"(^|[\\/])");
                // Trailing separators are trimmed so that dir:src\ and dir:src match alike; * and
                // ? never cross a separator, and either separator matches both.
                foreach (char c in value.TrimEnd('\\', '/'))
                    pattern.Append(c == '*' ? @"[^\\/]*" : c == '?' ? @"[^\\/]" : c == '\\' || c == '/' ? @"[\\/]" : Regex.Escape(c.ToString()));
                re = new Regex(pattern + @"([\\/]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // Tested against the folder part alone, so the file name never satisfies dir:.
                partOf = Path.GetDirectoryName;
            }
            else
            {
                // ext:cs and ext:.cs both become .cs, to compare with Path.GetExtension, whose
                // result keeps the dot.
                if (field == "ext" && !value.StartsWith("."))
                    value = "." + value;
                re = Index.wildcardRegex(new[] { value });
                partOf = field == "ext" ? Path.GetExtension : Path.GetFileName;
            }
            // A null part, such as a pathname with no folder, is tested as an empty string.
            _pathFilters.Add((pathname => re.IsMatch(partOf(pathname) ?? ""), inverse));
        }

        /// <summary>
        /// Adds the index's matching files and hits to the collector.
        /// </summary>
        internal void search(Index index, ESSHitCollector hits, Func<bool> cancelled)
        {
            // A null reader yields no results; otherwise the reader's reference is held until
            // DecRef in finally, even when CancelSearchException is thrown.
            DirectoryReader? reader = index.acquireReader();
            if (reader == null)
                return;
            try
            {
                // Document numbers are per segment, so each leaf is searched on its own; once the
                // collector is full, the remaining segments are skipped.
                foreach (AtomicReaderContext leaf in reader.Leaves)
                {
                    searchSegment(index, leaf.AtomicReader, hits, cancelled);
                    if (hits.isFull)
                        return;
                }
            }
            finally
            {
                reader.DecRef();
            }
        }

        private void searchSegment(Index index, AtomicReader reader, ESSHitCollector hits, Func<bool> cancelled)
        {
            IBits? live = reader.LiveDocs;
            // A segment with no text field has no hits for any word, but it can still list files
            // for a filter-only query.
            Terms? terms = reader.GetTerms(Index.F_TEXT);
            // The files that have every word so far, with the hits of those words.
            Dictionary<int, List<Hit>>? found = null;
            foreach (List<ESSQueryPartToken> part in _positives)
            {
                if (terms == null)
                    return;
                // Each later word is looked up only in the files that held all earlier words, so
                // partHits' keys are a subset of found's and found[doc] below always exists.
                Dictionary<int, List<Hit>> partHits = occurrences(part, terms, live, found?.Keys.ToHashSet(), scoped: true, cancelled);
                if (found != null)
                {
                    // Earlier words' hits are appended to the same file's list, so each surviving
                    // file carries the hits of every word.
                    foreach (var (doc, list) in partHits)
                        list.AddRange(found[doc]);
                }
                found = partHits;
                if (found.Count == 0)
                    return;
            }
            // With no positive words, every live document is a candidate, in document order.
            IEnumerable<int> docs = found != null ? found.Keys.OrderBy(d => d) : Enumerable.Range(0, reader.MaxDoc).Where(d => live == null || live.Get(d));
            var excluded = new HashSet<int>();
            if (terms != null)
            {
                // Negatives ignore in: scopes and are looked up only in the files the positives
                // kept.
                foreach (List<ESSQueryPartToken> part in _negatives)
                    excluded.UnionWith(occurrences(part, terms, live, found?.Keys.ToHashSet(), scoped: false, cancelled).Keys);
            }
            var fields = new HashSet<string> { Index.F_PATH, Index.F_STAMP };
            int count = 0;
            foreach (int doc in docs)
            {
                // Checks for cancellation once every 256 documents: a count of 256 masks to 0.
                if ((++count & 255) == 0 && cancelled())
                    throw new CancelSearchException();
                if (excluded.Contains(doc))
                    continue;
                Document document = reader.Document(doc, fields);
                string pathname = document.Get(Index.F_PATH);
                if (_pathFilters.All(f => f.test(pathname) != f.inverse))
                {
                    // For a filter-only query the hit list is null; otherwise, equal hits (same
                    // start, end and line) are merged and the rest are sorted by start, then end.
                    hits.add(index, pathname, document.Get(Index.F_STAMP), found?[doc].Distinct().OrderBy(h => h.start).ThenBy(h => h.end).ToList());
                    if (hits.isFull)
                        return;
                }
            }
        }

        /// <summary>
        /// The hits of a word or phrase per file (only among restrict when given): its tokens in
        /// order, next to each other, or with Loose anywhere after each other on the same line.
        /// </summary>
        private Dictionary<int, List<Hit>> occurrences(List<ESSQueryPartToken> tokens, Terms terms, IBits? live, HashSet<int>? restrict, bool scoped, Func<bool> cancelled)
        {
            // Each token is looked up only in the files that held the previous token, so a later
            // dictionary never holds a file that an earlier one lacks.
            var perToken = new List<Dictionary<int, List<Occurrence>>>();
            foreach (ESSQueryPartToken token in tokens)
                perToken.Add(collect(token, terms, live, perToken.Count == 0 ? restrict : perToken[perToken.Count - 1].Keys.ToHashSet(), cancelled));
            var result = new Dictionary<int, List<Hit>>();
            foreach (var (doc, firsts) in perToken[0])
            {
                if (!perToken.All(p => p.ContainsKey(doc)))
                    continue;
                var list = new List<Hit>();
                foreach (Occurrence first in firsts)
                {
                    Occurrence last = first;
                    bool ok = inScope(first, scoped);
                    for (int t = 1; ok && t < perToken.Count; t++)
                    {
                        List<Occurrence> candidates = perToken[t][doc];
                        // Occurrence lists are sorted by position, so a binary search finds the
                        // first candidate after the last matched token.
                        int i = firstAtOrAfter(candidates, last.position + 1);
                        // Only that first candidate is tried: without Loose it must sit at the
                        // very next position, and with Loose it must share the first token's line.
                        // E.g. after position 4, with candidates at 7 and 9, exact matching fails,
                        // and Loose takes 7 only if 7 is on the first token's line.
                        ok = i < candidates.Count && (_options.isLoose ? candidates[i].line == first.line : candidates[i].position == last.position + 1) && inScope(candidates[i], scoped);
                        if (ok)
                            last = candidates[i];
                    }
                    if (ok)
                        list.Add(new Hit(first.start, last.end, first.line));
                }
                if (list.Count > 0)
                    result[doc] = list;
            }
            return result;
        }

        /// <summary>
        /// A lower bound: returns the index of the first occurrence at or after position, or Count
        /// when there is none. E.g. positions 2, 5, 7 with position 6 give 2.
        /// </summary>
        private static int firstAtOrAfter(List<Occurrence> occurrences, int position)
        {
            int low = 0, high = occurrences.Count;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (occurrences[mid].position < position)
                    low = mid + 1;
                else
                    high = mid;
            }
            return low;
        }

        private bool inScope(Occurrence occurrence, bool scoped)
        {
            // Always true when scoped is false. Otherwise each scope must hold: the kinds must be
            // equal for a plain in: and differ for an inverse one, so two plain in: scopes with
            // different kinds admit nothing.
            return !scoped || _scopes.All(s => (occurrence.kind == s.kind) != s.inverse);
        }

        /// <summary>
        /// Every occurrence of a query token per file, sorted by position.
        /// </summary>
        private Dictionary<int, List<Occurrence>> collect(ESSQueryPartToken token, Terms terms, IBits? live, HashSet<int>? restrict, Func<bool> cancelled)
        {
            var result = new Dictionary<int, List<Occurrence>>();
            DocsAndPositionsEnum? postings = null;
            int numTerms = 0;
            // The yielded TermsEnum may be the same object each time, so its postings are read
            // before the loop moves on.
            foreach (TermsEnum term in matchingTerms(token, terms))
            {
                if (++numTerms > MaxTermsPerToken)
                {
                    _warnings.Add(token.text + " matches too many different tokens; only the first " + MaxTermsPerToken.ToString("n0") + " were searched.");
                    break;
                }
                // The previous postings enumerator is passed in for reuse, and deleted documents
                // are skipped through live.
                postings = term.DocsAndPositions(live, postings, DocsAndPositionsFlags.OFFSETS | DocsAndPositionsFlags.PAYLOADS);
                int doc;
                while ((doc = postings.NextDoc()) != DocIdSetIterator.NO_MORE_DOCS)
                {
                    if (restrict != null && !restrict.Contains(doc))
                        continue;
                    if (!result.TryGetValue(doc, out List<Occurrence>? list))
                        result[doc] = list = new List<Occurrence>();
                    for (int k = postings.Freq; k > 0; k--)
                    {
                        int position = postings.NextPosition();
                        SourceText.decodePayload(postings.GetPayload(), out int line, out byte kind);
                        list.Add(new Occurrence { position = position, start = postings.StartOffset, end = postings.EndOffset, line = line, kind = kind });
                    }
                }
                // Checked once per term, so each term's postings are always read whole.
                if (cancelled())
                    throw new CancelSearchException();
            }
            // A single term's positions already come in increasing order; terms merged from
            // several need a sort for firstAtOrAfter.
            if (numTerms > 1)
            {
                foreach (List<Occurrence> list in result.Values)
                    list.Sort((a, b) => a.position.CompareTo(b.position));
            }
            return result;
        }

        /// <summary>
        /// The index's terms a query token matches, one after another on the same enumerator:
        /// the token itself, in any case unless Case is on, with stars matching any run of
        /// characters, and with Fuzzy tokens a small edit distance away.
        /// </summary>
        private IEnumerable<TermsEnum> matchingTerms(ESSQueryPartToken token, Terms terms)
        {
            string literal = token.literal();
            bool wildcard = token.isWildcard();
            // Fuzzy matching needs at least three characters, a token character first, and no
            // wildcard.
            bool fuzzy = _options.isFuzzy && !wildcard && literal.Length >= 3 && SourceText.isTokenChar(literal[0]);
            // With Case on, or with no character that changes case (e.g. 123), a single exact seek
            // finds the only possible term.
            if (!wildcard && !fuzzy && (_options.isCaseSensitive || literal.ToLowerInvariant() == literal.ToUpperInvariant()))
            {
                TermsEnum exact = terms.GetEnumerator();
                if (exact.SeekExact(new BytesRef(literal)))
                    yield return exact;
                yield break;
            }
            string word = _options.isCaseSensitive ? literal : literal.ToLowerInvariant();
            // Fuzzy matching walks every term in the field and keeps those isNear accepts;
            // otherwise an automaton built from the token enumerates only the matching terms.
            TermsEnum e = fuzzy ? terms.GetEnumerator() : new CompiledAutomaton(automaton(token)).GetTermsEnum(terms);
            while (e.MoveNext())
            {
                // word is lower-cased unless Case is on, and isNear lower-cases each term the same
                // way.
                if (!fuzzy || isNear(e.Term.Utf8ToString(), word))
                    yield return e;
            }
        }

        private Automaton automaton(ESSQueryPartToken token)
        {
            var pieces = new List<Automaton>();
            string text = token.text;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A backslash makes the next character literal, so \* matches a star; a trailing
                // backslash is itself literal.
                if (c == '\\' && i + 1 < text.Length)
                    c = text[++i];
                else if (c == '*')
                {
                    pieces.Add(BasicAutomata.MakeAnyString());
                    continue;
                }
                // Without Case, each character accepts both its lower and upper forms; e.g. a
                // becomes a|A.
                pieces.Add(_options.isCaseSensitive ? BasicAutomata.MakeChar(c) : BasicOperations.Union(BasicAutomata.MakeChar(char.ToLowerInvariant(c)), BasicAutomata.MakeChar(char.ToUpperInvariant(c))));
            }
            return BasicOperations.Concatenate(pieces);
        }

        /// <summary>
        /// True when term is within one edit of word (two for words over five characters).
        /// </summary>
        private bool isNear(string term, string word)
        {
            if (!_options.isCaseSensitive)
                term = term.ToLowerInvariant();
            // E.g. word color allows 1 edit, so colour matches, while colours differs in length by
            // 2 and is rejected at once.
            int maxEdits = word.Length <= 5 ? 1 : 2;
            if (Math.Abs(term.Length - word.Length) > maxEdits)
                return false;
            // Two rows of the edit-distance table; previous starts as 0..n, the cost of building
            // each prefix of word from nothing.
            int[] previous = Enumerable.Range(0, word.Length + 1).ToArray(), current = new int[word.Length + 1];
            for (int i = 1; i <= term.Length; i++)
            {
                current[0] = i;
                int rowMin = i;
                for (int j = 1; j <= word.Length; j++)
                {
                    current[j] = Math.Min(Math.Min(previous[j], current[j - 1]) + 1, previous[j - 1] + (term[i - 1] == word[j - 1] ? 0 : 1));
                    rowMin = Math.Min(rowMin, current[j]);
                }
                // A row's smallest value never falls in later rows, so once it exceeds maxEdits,
                // the final distance must too.
                if (rowMin > maxEdits)
                    return false;
                (previous, current) = (current, previous);
            }
            return previous[word.Length] <= maxEdits;
        }
    }
}
