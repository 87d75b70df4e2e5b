using ESSQueryParsing;
using System.Text.RegularExpressions;

namespace PelneLin
{
    /// <summary>
    /// One part of a query as typed: a word or "phrase" (word), one to leave out (-, negative),
    /// or a filter field:value (filter, or filter_inverse with -). text is the part as typed
    /// and startChar where it starts in the trimmed query; field is the filter's field, "" for
    /// words.
    /// </summary>
    public class ESSQueryPart
    {
        public ESSQueryPartType type;
        public string text = "";
        public int startChar;
        public string field = "";
        public List<ESSQueryPartToken> tokens = new List<ESSQueryPartToken>();
    }

    /// <summary>
    /// A token of a part, as typed (a star is a wildcard, \* a plain star), startChar from the
    /// part's start; a filter has one, its value without quotes.
    /// </summary>
    public class ESSQueryPartToken
    {
        public string text = "";
        public int startChar;

        internal bool isWildcard()
        {
            return text.Contains('*') && !text.StartsWith("\\");
        }

        /// <summary>
        /// The token's text with escapes taken out (for a token without wildcards).
        /// </summary>
        internal string literal()
        {
            return text.StartsWith("\\") && text.Length == 2 ? text.Substring(1) : text;
        }
    }

    /// <summary>
    /// Splits query text into parts and tokens, with the search options the query runs with.
    /// </summary>
    public class ESSQueryParser
    {
        internal readonly bool isPhrase, isCaseSensitive, isLoose, isFuzzy;
        private static readonly Regex filterRE = new Regex(@"\G(file|dir|ext|in):", RegexOptions.IgnoreCase);

        public ESSQueryParser(bool isPhrase, bool isCaseSensitive, bool isLoose, bool isFuzzy)
        {
            this.isPhrase = isPhrase;
            this.isCaseSensitive = isCaseSensitive;
            this.isLoose = isLoose;
            this.isFuzzy = isFuzzy;
        }

        public static bool containsFilter(string query)
        {
            string warning = "";
            return split(query, ref warning).Any(p => p.type == ESSQueryPartType.filter || p.type == ESSQueryPartType.filter_inverse);
        }

        /// <summary>
        /// Fills queryParts with the parts of text (trimmed); hasWords tells whether there are
        /// words or phrases to find, hasFilters whether there are filters, and warning why a part
        /// could not be taken as typed ("" when all could). Word parts get defaultField as their
        /// field. The object parameters are unused: the only caller passes null for them.
        /// </summary>
        public void parse(object? unused1, object? unused2, string text, string defaultField, object? unused5, object? unused6, object? unused7, object? unused8, List<ESSQueryPart> queryParts, ref bool hasWords, ref bool hasFilters, ref string warning)
        {
            warning = "";
            queryParts.AddRange(split(text, ref warning));
            foreach (ESSQueryPart part in queryParts.Where(p => p.type == ESSQueryPartType.word || p.type == ESSQueryPartType.negative))
                part.field = defaultField;
            hasWords = queryParts.Any(p => p.type == ESSQueryPartType.word);
            hasFilters = queryParts.Any(p => p.type == ESSQueryPartType.filter || p.type == ESSQueryPartType.filter_inverse);
        }

        private static List<ESSQueryPart> split(string text, ref string warning)
        {
            var parts = new List<ESSQueryPart>();
            text = text.Trim();
            int i = 0;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    i++;
                    continue;
                }
                var part = new ESSQueryPart { startChar = i };
                char sign = text[i] == '-' || text[i] == '+' ? text[i] : '\0';
                if (sign != '\0' && i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]))
                    i++;
                else
                    sign = '\0';
                Match filter = filterRE.Match(text, i);
                if (filter.Success)
                {
                    part.type = sign == '-' ? ESSQueryPartType.filter_inverse : ESSQueryPartType.filter;
                    part.field = filter.Groups[1].Value.ToLowerInvariant();
                    i += filter.Length;
                    bool quoted = i < text.Length && text[i] == '"';
                    int valueStart = quoted ? i + 1 : i;
                    i = endOfValue(text, i, ref warning);
                    int valueEnd = quoted && i > valueStart && text[i - 1] == '"' ? i - 1 : i;
                    part.tokens.Add(new ESSQueryPartToken { text = text.Substring(valueStart, Math.Max(0, valueEnd - valueStart)), startChar = valueStart - part.startChar });
                }
                else
                {
                    part.type = sign == '-' ? ESSQueryPartType.negative : ESSQueryPartType.word;
                    int start = i;
                    i = endOfValue(text, i, ref warning);
                    part.tokens = tokenize(text.Substring(start, i - start), start - part.startChar);
                }
                part.text = text.Substring(part.startChar, i - part.startChar);
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>
        /// Where a value starting at i ends: after its closing quote when quoted (the end of the
        /// text when the quote is not closed), else at the next space.
        /// </summary>
        private static int endOfValue(string text, int i, ref string warning)
        {
            if (i < text.Length && text[i] == '"')
            {
                int close = text.IndexOf('"', i + 1);
                if (close >= 0)
                    return close + 1;
                warning += "A quote isn't closed; it is taken to end at the end of the query. ";
                return text.Length;
            }
            while (i < text.Length && !char.IsWhiteSpace(text[i]))
                i++;
            return i;
        }

        /// <summary>
        /// The tokens of a word or phrase: runs of letters, digits, underscores and stars, and
        /// each other character on its own (\* and \\ give a plain star or backslash).
        /// </summary>
        internal static List<ESSQueryPartToken> tokenize(string text, int offset)
        {
            var tokens = new List<ESSQueryPartToken>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                int start = i;
                if (char.IsWhiteSpace(c) || c == '"')
                {
                    i++;
                    continue;
                }
                if (c == '\\' && i + 1 < text.Length && (text[i + 1] == '*' || text[i + 1] == '\\'))
                    i += 2;
                else if (SourceText.isTokenChar(c) || c == '*')
                {
                    while (i < text.Length && (SourceText.isTokenChar(text[i]) || text[i] == '*'))
                        i++;
                }
                else
                    i++;
                tokens.Add(new ESSQueryPartToken { text = text.Substring(start, i - start), startChar = start + offset });
            }
            return tokens;
        }

        /// <summary>
        /// The query ready to run; its warning tells what could not be taken as typed.
        /// </summary>
        internal QueryMatcher matcher(string query)
        {
            var queryParts = new List<ESSQueryPart>();
            bool hasWords = false, hasFilters = false;
            string parseWarning = "";
            parse(null, null, query, "", null, null, null, null, queryParts, ref hasWords, ref hasFilters, ref parseWarning);
            return new QueryMatcher(this, queryParts, parseWarning);
        }
    }
}
