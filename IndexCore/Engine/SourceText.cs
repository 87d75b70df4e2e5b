using System.Text;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Util;

namespace PelneLin
{
    /// <summary>
    /// One token of a file's text: where it is (character offsets, 1-based line) and whether it
    /// stands in code, a comment or a string.
    /// </summary>
    internal struct SourceToken
    {
        public int start, end, line;
        public byte kind;
    }

    /// <summary>
    /// Reads source files and splits their text into tokens: identifiers and numbers (runs of
    /// letters, digits and underscores) and each other non-space character on its own. Comments
    /// (//, /* */, #) and strings ("...", '...') are recognised the plain C-family way.
    /// </summary>
    internal static class SourceText
    {
        public const byte CODE = 0, COMMENT = 1, STRING = 2;
        public static readonly string[] kindNames = { "code", "comment", "string" };

        /// <summary>
        /// Longer tokens (base64 runs and the like) are not indexed.
        /// </summary>
        private const int MaxTokenLength = 255;

        /// <summary>
        /// Larger files are not indexed.
        /// </summary>
        private const long MaxFileSize = 32 * 1024 * 1024;

        /// <summary>
        /// A file with a NUL byte among its first BinaryProbe bytes is binary and not indexed.
        /// </summary>
        private const int BinaryProbe = 8000;

        public static bool isTokenChar(char c)
        {
            return IsLetterOrDigitNET4.IsLetterOrDigit(c) || c == '_' || char.IsSurrogate(c);
        }

        /// <summary>
        /// The text of a file as the index sees it, or null for a binary or too large file.
        /// </summary>
        public static string? read(string pathname)
        {
            if (new FileInfo(pathname).Length > MaxFileSize)
                return null;
            byte[] bytes = File.ReadAllBytes(pathname);
            if (Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, BinaryProbe)) >= 0)
                return null;
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                return reader.ReadToEnd();
        }

        public static List<SourceToken> tokenize(string text)
        {
            var tokens = new List<SourceToken>();
            int line = 1;
            byte kind = CODE;
            bool blockComment = false;
            char quote = '\0';
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\r' || c == '\n')
                {
                    i += c == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
                    line++;
                    if (!blockComment)
                        kind = CODE;
                    continue;
                }
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (isTokenChar(c))
                {
                    int start = i;
                    while (i < text.Length && isTokenChar(text[i]))
                        i++;
                    if (i - start <= MaxTokenLength)
                        tokens.Add(new SourceToken { start = start, end = i, line = line, kind = kind });
                    continue;
                }
                char next = i + 1 < text.Length ? text[i + 1] : '\0';
                if (kind == CODE)
                {
                    if (c == '#' || (c == '/' && (next == '/' || next == '*')))
                    {
                        kind = COMMENT;
                        blockComment = next == '*';
                    }
                    else if (c == '"' || c == '\'')
                    {
                        kind = STRING;
                        quote = c;
                        tokens.Add(new SourceToken { start = i, end = ++i, line = line, kind = STRING });
                        continue;
                    }
                }
                tokens.Add(new SourceToken { start = i, end = i + 1, line = line, kind = kind });
                i++;
                if (kind == COMMENT && blockComment && c == '*' && next == '/')
                {
                    tokens.Add(new SourceToken { start = i, end = ++i, line = line, kind = COMMENT });
                    kind = CODE;
                    blockComment = false;
                }
                else if (kind == STRING && c == quote)
                    kind = CODE;
                else if (kind == STRING && c == '\\' && i < text.Length && !isTokenChar(text[i]) && !char.IsWhiteSpace(text[i]))
                {
                    // An escaped character never ends the string.
                    tokens.Add(new SourceToken { start = i, end = ++i, line = line, kind = STRING });
                }
            }
            return tokens;
        }

        /// <summary>
        /// A token's line and kind as stored in the index (the payload of each position).
        /// </summary>
        public static BytesRef encodePayload(SourceToken token)
        {
            return new BytesRef(new byte[] { token.kind, (byte)(token.line >> 24), (byte)(token.line >> 16), (byte)(token.line >> 8), (byte)token.line });
        }

        public static void decodePayload(BytesRef? payload, out int line, out byte kind)
        {
            if (payload == null || payload.Length < 5)
            {
                line = 0;
                kind = CODE;
                return;
            }
            byte[] b = payload.Bytes;
            int o = payload.Offset;
            kind = b[o];
            line = (b[o + 1] << 24) | (b[o + 2] << 16) | (b[o + 3] << 8) | b[o + 4];
        }
    }

    /// <summary>
    /// Feeds a file's tokens to Lucene with their offsets and payloads.
    /// </summary>
    internal sealed class SourceTokenStream : TokenStream
    {
        private readonly ICharTermAttribute _term;
        private readonly IOffsetAttribute _offset;
        private readonly IPayloadAttribute _payload;
        private readonly char[] _chars;
        private readonly List<SourceToken> _tokens;
        private int _next;

        public SourceTokenStream(string text)
        {
            _term = AddAttribute<ICharTermAttribute>();
            _offset = AddAttribute<IOffsetAttribute>();
            _payload = AddAttribute<IPayloadAttribute>();
            _chars = text.ToCharArray();
            _tokens = SourceText.tokenize(text);
        }

        public override bool IncrementToken()
        {
            if (_next >= _tokens.Count)
                return false;
            ClearAttributes();
            SourceToken token = _tokens[_next++];
            _term.CopyBuffer(_chars, token.start, token.end - token.start);
            _offset.SetOffset(token.start, token.end);
            _payload.Payload = SourceText.encodePayload(token);
            return true;
        }

        public override void End()
        {
            base.End();
            _offset.SetOffset(_chars.Length, _chars.Length);
        }

        public override void Reset()
        {
            base.Reset();
            _next = 0;
        }
    }
}
