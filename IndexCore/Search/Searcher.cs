using ESSQueryParsing;
namespace PelneLin
{
    /// <summary>
    /// One result row as shown: the FOLDER, FILE, LINE and HIT columns (the hit's line, with
    /// "..." where it is cut and Constants.newlineMarker when the hit goes on past the line),
    /// the hit's line number and offsets in the file and in the HIT text, and the snippet.
    /// </summary>
    public class Result
    {
        public string[] columnValues = { "", "", "", "" };
        public int lineNumber;
        public int sourceStartChar;
        public int sourceEndChar;
        public int matchStartChar;
        public int matchEndChar;
        public bool isFirstForFolder;
        public bool isFirstForFile;
        public bool isFirstForLine;

        internal bool location;
        internal int[][] subresults = Array.Empty<int[]>();
        internal List<(int n, string text)> snippetLines = new List<(int n, string text)>();

        /// <summary>
        /// False when the file has changed since it was indexed, so the offsets are stale.
        /// </summary>
        public bool hasLocation()
        {
            return location;
        }

        /// <summary>
        /// The start and end of each of the row's hits in its line.
        /// </summary>
        public int[][] allSubresults()
        {
            return subresults;
        }

        /// <summary>
        /// The snippet of the given subresult: its line and the lines around it, with the hit
        /// marked; stripLeadingSpace takes off the indentation the lines share.
        /// </summary>
        public string toSnippetJson(int subresult, bool stripLeadingSpace)
        {
            if (subresults.Length == 0)
                return SnippetJson.lines(snippetLines, lineNumber, 0, 0);
            int[] hit = subresults[Math.Clamp(subresult, 0, subresults.Length - 1)];
            int strip = !stripLeadingSpace ? 0 : snippetLines.Where(l => l.text.Trim() != "").Select(l => l.text.Length - l.text.TrimStart().Length).DefaultIfEmpty(0).Min();
            var lines = snippetLines.Select(l => (l.n, l.text.Substring(Math.Min(strip, l.text.Length))));
            return SnippetJson.lines(lines, lineNumber, Math.Max(0, hit[0] - strip), Math.Max(0, hit[1] - strip));
        }
    }

    /// <summary>
    /// Builds result rows from a search's hits, and exports them.
    /// </summary>
    public static class Searcher
    {
        /// <summary>
        /// For display a longer line is cut around its hit to this many characters.
        /// </summary>
        private const int MaxHitText = 200;
        private const int CharsBeforeHit = 60;

        /// <summary>
        /// The Result of a row, showing its subresult-th hit; file text comes through
        /// chunkCache, where it stays whatever includeChunk says. resultsCache is the caller's (it
        /// keeps what this returns).
        /// </summary>
        public static Result buildVirtualItem(ESSHitCollector hits, int itemIndex, int subresult, bool forDisplay, int verbosity, bool includeChunk, Dictionary<string, Chunk> chunkCache, Dictionary<int, Result> resultsCache)
        {
            ESSHitCollector.Row row = hits.row(itemIndex);
            var result = new Result
            {
                isFirstForFolder = hits.isFirstForFolder(itemIndex),
                isFirstForFile = hits.isFirstForFile(itemIndex),
                isFirstForLine = hits.isFirstForLine(itemIndex),
            };
            result.columnValues[Cols.FOLDER] = Path.GetDirectoryName(row.file.path) ?? "";
            result.columnValues[Cols.FILE] = Path.GetFileName(row.file.path);
            Chunk? chunk = Chunk.get(row.file.indexPath, chunkCache);
            if (row.hits.Length == 0)
            {
                result.location = chunk != null;
                return result;
            }
            Hit hit = row.hits[Math.Clamp(subresult, 0, row.hits.Length - 1)];
            result.lineNumber = hit.line;
            result.columnValues[Cols.LINE] = hit.line.ToString();
            result.sourceStartChar = hit.start;
            result.sourceEndChar = hit.end;
            result.location = chunk != null && chunk.stamp == row.file.stamp && hit.line <= chunk.lineCount;
            if (!result.location)
                return result;

            int lineStart = chunk!.lineStart(hit.line);
            string line = chunk.lineText(hit.line);
            result.subresults = row.hits.Select(h => new[] { h.start - lineStart, Math.Min(h.end - lineStart, line.Length) }).ToArray();
            int start = hit.start - lineStart, end = Math.Min(hit.end - lineStart, line.Length);
            bool goesOn = hit.end - lineStart > line.Length;
            int from = 0, to = line.Length;
            if (forDisplay && line.Length > MaxHitText)
            {
                from = Math.Max(0, Math.Min(start - CharsBeforeHit, line.Length - MaxHitText));
                to = Math.Max(end, Math.Min(line.Length, from + MaxHitText));
            }
            string text = (from > 0 ? "..." : "") + line.Substring(from, to - from);
            int shift = (from > 0 ? 3 : 0) - from;
            result.matchStartChar = start + shift;
            result.matchEndChar = end + shift;
            if (goesOn)
            {
                text += Constants.newlineMarker;
                result.matchEndChar = text.Length;
            }
            else if (to < line.Length)
                text += "...";
            result.columnValues[Cols.HIT] = text;
            for (int n = Math.Max(1, hit.line - verbosity); n <= Math.Min(chunk.lineCount, hit.line + verbosity); n++)
                result.snippetLines.Add((n, chunk.lineText(n)));
            return result;
        }

        /// <summary>
        /// Writes rows start to start+count-1 (those that exist), one line each in lineFormat:
        /// &lt;folder&gt;, &lt;file&gt;, &lt;line&gt; and &lt;hit&gt; stand for the columns and
        /// \t for a tab.
        /// </summary>
        public static void doExportBatch(ESSHitCollector hits, TextWriter outputFile, string lineFormat, bool forDisplay, int verbosity, int start, int count, Dictionary<string, Chunk> chunkCache, Dictionary<int, Result> resultsCache)
        {
            string format = lineFormat.Replace("\\t", "\t");
            for (int i = start; i < Math.Min(start + count, hits.length()); i++)
            {
                Result result = buildVirtualItem(hits, i, 0, forDisplay, verbosity, false, chunkCache, resultsCache);
                string hit = result.columnValues[Cols.HIT];
                if (hit.EndsWith(Constants.newlineMarker))
                    hit = hit.Substring(0, hit.Length - Constants.newlineMarker.Length);
                outputFile.WriteLine(format.Replace("<folder>", result.columnValues[Cols.FOLDER])
                    .Replace("<file>", result.columnValues[Cols.FILE])
                    .Replace("<line>", result.columnValues[Cols.LINE])
                    .Replace("<hit>", hit.Trim()));
            }
        }
    }
}
