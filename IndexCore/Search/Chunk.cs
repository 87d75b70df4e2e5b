using Newtonsoft.Json;

namespace PelneLin
{
    /// <summary>
    /// A file's text as the index read it, with where its lines start; kept between calls in a
    /// cache keyed by pathname and read again once the file changes.
    /// </summary>
    public class Chunk
    {
        private const int MaxCached = 64;

        internal readonly string text;
        internal readonly string stamp;
        private readonly List<int> _lineStarts = new List<int> { 0 };

        private Chunk(string text, string stamp)
        {
            this.text = text;
            this.stamp = stamp;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')))
                    _lineStarts.Add(i + 1);
            }
        }

        /// <summary>
        /// The file's chunk from the cache, or read now; null when the file is gone, unreadable
        /// or binary.
        /// </summary>
        internal static Chunk? get(string pathname, Dictionary<string, Chunk> cache)
        {
            var info = new FileInfo(pathname);
            if (!info.Exists)
                return null;
            string stamp = Index.stampOf(info);
            if (cache.TryGetValue(pathname, out Chunk? chunk) && chunk.stamp == stamp)
                return chunk;
            string? text;
            try
            {
                text = SourceText.read(pathname);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
            if (text == null)
                return null;
            if (cache.Count >= MaxCached)
                cache.Clear();
            return cache[pathname] = new Chunk(text, stamp);
        }

        internal int lineCount => _lineStarts.Count;

        /// <summary>
        /// The offset where a line (1-based) starts.
        /// </summary>
        internal int lineStart(int line)
        {
            return _lineStarts[line - 1];
        }

        /// <summary>
        /// A line's text (1-based) without its line break.
        /// </summary>
        internal string lineText(int line)
        {
            int start = _lineStarts[line - 1];
            int end = line < _lineStarts.Count ? _lineStarts[line] : text.Length;
            while (end > start && (text[end - 1] == '\n' || text[end - 1] == '\r'))
                end--;
            return text.Substring(start, end - start);
        }
    }

    /// <summary>
    /// The JSON of a result's snippet as the search page shows it: the lines
    /// ({"n": line number, "text": ...}), the hit's line and its start and end in that line's
    /// text; or a message instead of lines.
    /// </summary>
    public static class SnippetJson
    {
        public static string message(string text)
        {
            return JsonConvert.SerializeObject(new { lines = Array.Empty<object>(), hitLine = 0, hitStart = 0, hitEnd = 0, message = text });
        }

        internal static string lines(IEnumerable<(int n, string text)> lines, int hitLine, int hitStart, int hitEnd)
        {
            return JsonConvert.SerializeObject(new { lines = lines.Select(l => new { l.n, l.text }), hitLine, hitStart, hitEnd });
        }
    }

    /// <summary>
    /// The letters-or-digits test that index tokens and queries are made with.
    /// </summary>
    public static class IsLetterOrDigitNET4
    {
        public static bool IsLetterOrDigit(char c)
        {
            return char.IsLetterOrDigit(c);
        }
    }
}
