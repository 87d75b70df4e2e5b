/*
 * Static helpers for the search UI. They build and edit query strings, format hit counts and
 * timings, locate a hit so its file can be opened, and prune secondary index entries. deriveQuery
 * and deleteFilters both rely on getQueryParts, which runs the query parser with the global
 * Settings options. getOpenFileInfo fills the results cache and strips display markers, so the
 * returned line lines up with the hit offsets.
 */
using System.Text.RegularExpressions;

namespace PelneLin
{
    class SearchHelper
    {

        protected IESSIndex _index = null;

        public void setIndex(IESSIndex index)
        {
            _index = index;
        }


        /// <summary>
        /// Matches a line starting with "#region" in any case, after optional whitespace; group 2
        /// captures the rest of that line, and a newline is required for a match.
        /// </summary>
        private static readonly Regex regionRE = new Regex(@"^\s*(#region)[^\n]*?([^\n]*)\n", RegexOptions.IgnoreCase);
        /// <summary>
        /// Tries CRLF before a lone CR or LF, so a Windows line break splits only once.
        /// </summary>
        private static readonly Regex lineBreakRE = new Regex("\r\n|\r|\n");

        public static string getSavedHistoryPathname(string indexPathname)
        {
            // For example, an index path ending in "Foo" gives "Foo.history.json" inside the
            // settings folder.
            return $"{Settings.settingsFolder}{Path.DirectorySeparatorChar}{Path.GetFileName(indexPathname)}.history.json";
        }

        public static List<ESSQueryPart> getQueryParts(string text)
        {
            var parser = new ESSQueryParser(Settings.isPhrase, Settings.isCaseSensitive, Settings.isLoose, Settings.isFuzzy);
            var queryParts = new List<ESSQueryPart>();
            bool unusedBool = false;
            string unusedString = null!;
            // Only the parts list is wanted; the other arguments are null, empty or throwaway
            // references.
            parser.parse(null!, null, text, "", null!, null!, null!, null, queryParts, ref unusedBool, ref unusedBool, ref unusedString);
            return queryParts;
        }

        public static void deleteFilters(ref string query, ref int caretPos)
        {
            // The caret moves left by the leading spaces that Trim removes and is clamped to the
            // trimmed length: for "  ab" with caret 3, the caret becomes 1.
            int numLeadingSpaces = query.Length - query.TrimStart().Length;
            caretPos = Math.Max(0, caretPos - numLeadingSpaces);
            query = query.Trim();
            caretPos = Math.Min(caretPos, query.Length);
            var queryParts = getQueryParts(query);
            // Parts are walked from last to first, so each removal leaves the start offsets of
            // earlier parts valid.
            for (int i = queryParts.Count - 1; i >= 0; i--)
            {
                ESSQueryPart queryPart = queryParts[i];
                if (queryPart.type == ESSQueryPartType.filter || queryPart.type == ESSQueryPartType.filter_inverse)
                {
                    // The span starts as the filter's own length and grows over the spaces that
                    // follow it.
                    int numTrailingSpaces = queryPart.text.Length;
                    while (queryPart.startChar + numTrailingSpaces < query.Length && query[queryPart.startChar + numTrailingSpaces] == ' ')
                    {
                        numTrailingSpaces++;
                    }
                    // A caret inside the span moves to its start, and a caret after it moves left
                    // by the span length; in "file:x abc" the span is 7, so caret 9 becomes 2 in
                    // "abc".
                    if (caretPos > queryPart.startChar)
                    {
                        if (caretPos <= queryPart.startChar + numTrailingSpaces)
                        {
                            caretPos = queryPart.startChar;
                        }
                        else
                        {
                            caretPos -= numTrailingSpaces;
                        }
                    }
                    query = query.Remove(queryPart.startChar, numTrailingSpaces);
                }
            }
            // Removing a final filter can leave the space before it, which this trim clears.
            query = query.Trim();
        }

        public static string joinLines(string text)
        {
            // Text with no line break is returned unchanged and untrimmed.
            string[] parts = lineBreakRE.Split(text);
            if (parts.Length == 1)
            {
                return text;
            }
            var nonblankParts = new List<string>();
            // Only the first MaxGoToLines (10) lines are read, and blank ones are skipped, so
            // "a\n\n b" gives "a b".
            for (int i = 0 ; i < parts.Length && i < MaxGoToLines ; i++)
            {
                string part = parts[i].Trim();
                if (part != "")
                {
                    nonblankParts.Add(part);
                }
            }
            return string.Join(" ", nonblankParts);
        }

        public const int MaxGoToLines = 10;

        public static string deriveQuery(string newQuery, string? documentPathname, string currentQuery, bool doSearch, bool doFileColon, bool doSubstring, out int selectionStart, out int selectionLength)
        {
            selectionStart = -1;
            selectionLength = -1;
            // "  #region Helpers\n" becomes "\"Helpers\""; a region with no name gives the matched
            // "#region" text in its original case.
            var regionMatch = regionRE.Match(newQuery);
            if (regionMatch.Success)
            {
                string regionName = regionMatch.Groups[2].Value;
                newQuery = "\"" + regionName.Trim() + "\"";
                if (newQuery == "\"\"")
                {
                    newQuery = regionMatch.Groups[1].Value;
                }
            }
            else if (doSearch && newQuery != "")
            {
                // Searching for multiline text join up the lines
                newQuery = joinLines(newQuery);
            }
            // Region queries are already final, so quoting applies only to ordinary searched text.
            if (doSearch && newQuery != "" && !regionMatch.Success)
            {
                // If any spaces or other special characters, quote whole string.
                if (newQuery.IndexOf(' ') != -1 || newQuery.IndexOf('*') != -1 || newQuery.IndexOf('\\') != -1 || newQuery[0] == '"' || newQuery[0] == '+' || newQuery[0] == '-' || ESSQueryParser.containsFilter(newQuery))
                {
                    // Spaces after a quote are removed, then backslashes and asterisks are escaped
                    // and the whole text is quoted: a*b c becomes "a\*b c" with the quotes.
                    var replaceRE = new System.Text.RegularExpressions.Regex("\"\\s+");
                    newQuery = replaceRE.Replace(newQuery, "\"");			// Looks odd if a quoted identifier has embedded space like "set_ ValueString"
                    newQuery = "\"" + newQuery.Replace("\\", "\\\\").Replace("*", "\\*") + "\"";
                }
            }
            // Empty text with doFileColon gives "file:" with the caret after the colon; otherwise
            // both selection values stay -1.
            if (newQuery == "")
            {
                if (doFileColon)
                {
                    newQuery = "file:";
                    selectionStart = "file:".Length;
                    selectionLength = 0;
                }
            }
            else
            {
                if (doSubstring)
                {
                    // Unquoted text that starts and ends with a letter or digit becomes *Foo* from
                    // Foo.
                    if (newQuery[0] != '"' && IsLetterOrDigitNET4.IsLetterOrDigit(newQuery[0]) && IsLetterOrDigitNET4.IsLetterOrDigit(newQuery[newQuery.Length - 1]))
                    {
                        newQuery = "*" + newQuery + "*";
                    }
                }
                // If a filter exists, put it before the new query
                List<ESSQueryPart> queryParts = getQueryParts(currentQuery);
                // Each filter part of the current query is collected with a trailing space; a
                // negative part only sets the flag and is not copied.
                string filterQuery = "";
                bool negative = false;
                foreach (ESSQueryPart queryPart in queryParts)
                {
                    if (queryPart.type == ESSQueryPartType.filter || queryPart.type == ESSQueryPartType.filter_inverse)
                    {
                        filterQuery += queryPart.text + " ";
                    }
                    else if (queryPart.type == ESSQueryPartType.negative)
                    {
                        negative = true;
                    }
                }
                // With filters or a negative part in the current query, only the new text is
                // selected, after the filter prefix.
                if (negative || filterQuery != "")
                {
                    // For example, current query "file:a -x" with new text foo gives "file:a foo",
                    // selection start 7 and length 3.
                    selectionStart = filterQuery.Length;
                    selectionLength = newQuery.Length;
                    newQuery = filterQuery + newQuery;
                }
            }

            return newQuery;
        }

        /// <summary>
        /// Build the hits text without unneeded details, for Details Bar and status bar
        /// </summary>
        public static string buildShortHitsText(ESSHitCollector? hits)
        {
            // A null collector counts as zero; "n0" adds group separators, so 1234 gives "1,234
            // hits" in a comma culture, and "file" replaces "hit" when positions are ignored.
            int numHits = hits?.totalHitCount() ?? 0;
            bool ignorePositions = hits?.isIgnoringPositions() ?? false;
            return numHits.ToString("n0") + (ignorePositions ? " file" : " hit") + (numHits == 1 ? "" : "s");
        }

        /// <summary>
        /// Build the hits text with all details, for the lower-center of the Search Dialog
        /// </summary>
        public static string buildNumHitsText(ESSHitCollector hits, long ticks)
        {
            int numHits = hits.totalHitCount();
            int numFilesWithHits = hits.numDocs();
            bool ignorePositions = hits.isIgnoringPositions();
            string text = "(" + buildShortHitsText(hits);
            // Line and file counts appear only for two or more positional hits: the line count
            // only in grep-like mode, the file count only when length() exceeds 1.
            if (numHits > 1 && !ignorePositions)
            {
                if (hits.isWorkLikeGrep())
                {
                    text += " on " + hits.length().ToString("n0") + " line" + (hits.length() > 1 ? "s" : "");
                }
                if (hits.length() > 1)
                {
                    text += " in " + numFilesWithHits.ToString("n0") + " file" + (numFilesWithHits == 1 ? "" : "s");
                }
            }

            if (ignorePositions)
            {
                text += ")";
            }
            else
            {
                text += ", ";
                // 2.345 seconds prints "2.3", 0.5 prints "0.50", and anything under 0.016 prints
                // "0.01"; file-only mode closes with no timing.
                float seconds = ticks / (float)TimeSpan.TicksPerSecond;
                if (seconds >= 1.0f)
                {
                    text += seconds.ToString("n1");
                }
                else if (seconds >= 0.016f)
                {
                    text += seconds.ToString("n2");
                }
                else
                {
                    text += "0.01";
                }
                text += " seconds)";
            }
            return text;
        }

        /// <param name="pathname">
        /// On return contains the pathname of the file to open
        /// 
        /// </param>
        /// <param name="lineNumber">
        /// Line Number Index to hilight (0-based) or -1 if not found
        /// </param>
        /// <param name="hitStartChar">
        /// Document character index of hit (-1 if not found)
        /// </param>
        /// <param name="hitLength">
        /// Length of hit in characters (-1 if not found)
        /// </param>
        /// <param name="context">
        /// Line of text containing hit (unchanged if hit not found)
        /// </param>
        /// <param name="hitStartInContext">
        /// location of hit in the text of the line containing the hit (unchanged if not found)
        /// </param>
        /// <returns>
        /// false if pathname is invalid
        /// </returns>
        public static bool getOpenFileInfo(ESSHitCollector hits, int itemIndex, int subresult, Dictionary<string, Chunk> chunkCache, Dictionary<int, Result> resultsCache, ref string pathname, ref int lineNumber, ref int hitStartChar, ref int hitLength, ref string? context, ref int hitStartInContext)
        {
            // A missing file shows a message and returns false before the other ref values are
            // touched.
            pathname = hits.path(itemIndex);
            if (!CoreUtils.FileExists(pathname))
            {
                Utils.MessageBox_Show("File not found: " + pathname, Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            lineNumber = -1;
            hitStartChar = -1;
            hitLength = -1;
            Result result = Searcher.buildVirtualItem(hits, itemIndex, subresult, true, Settings.verbosity, true, chunkCache, resultsCache);
            // The row built here replaces any cache entry under itemIndex.
            resultsCache[itemIndex] = result;	// If expanded, buildVirtualItem would have been called already
            try
            {
                if (!hits.isIgnoringPositions() && result.hasLocation())
                {
                    // result.lineNumber is 1-based and becomes the 0-based index the caller
                    // expects.
                    lineNumber = result.lineNumber - 1;
                    hitStartChar = result.sourceStartChar;
                    hitLength = result.sourceEndChar - result.sourceStartChar;
                    string line = result.columnValues[Cols.HIT];
                    int startOfHitInLine = result.matchStartChar;
                    int endOfHitInLine = result.matchEndChar;
                    // With the newline marker cut off, the hit end and the hit length both shrink
                    // by 2.
                    if (line.EndsWith(Constants.newlineMarker))
                    {
                        line = line.Substring(0, line.Length - Constants.newlineMarker.Length);
                        endOfHitInLine -= 2;
                        hitLength -= 2;
                    }
                    // A leading "..." is dropped only if the hit starts 3 or more characters in,
                    // shifting both offsets left by 3; a trailing "..." is dropped only if 3 or
                    // more characters follow the hit.
                    if (line.StartsWith("...") && startOfHitInLine >= 3)
                    {
                        line = line.Substring(3);
                        startOfHitInLine -= 3;
                        endOfHitInLine -= 3;
                    }
                    if (line.EndsWith("...") && line.Length - endOfHitInLine >= 3)
                    {
                        line = line.Substring(0, line.Length - 3);
                    }

                    line = line.TrimEnd();
                    context = line;
                    hitStartInContext = startOfHitInLine;
                }

                return true;
            }
            catch (Exception)
            {
                // Any exception here gives false, and ref values set before it are kept.
                return false;
            }
        }


        public static void removeSecondaryIndexes(string solutionPathname, string indexPathname)
        {
            List<SecondaryIndexEntry>? secondaryIndexes;
            // Removal runs back to front, so RemoveAt never skips the next entry; an unknown
            // solution changes nothing.
            if (Settings.secondaryIndexes.TryGetValue(solutionPathname, out secondaryIndexes))
            {
                for (int i = secondaryIndexes.Count - 1 ; i >= 0 ; i--)
                {
                    if (secondaryIndexes[i].properties.indexPathname == indexPathname)
                    {
                        secondaryIndexes.RemoveAt(i);
                    }
                }
            }
        }
    }
}
