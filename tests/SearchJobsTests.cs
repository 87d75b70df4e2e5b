/*
 * Runs search-page jobs end to end. SearchWorkspace writes three small source files plus an
 * autocreate file that names where the indexes go, opens the folder through a test client until
 * indexing reports Ready, and sends page events as JSON arrays through onPageMessage, as the page
 * does. Results turns the next addResults into short file(line):hit strings so tests can compare
 * whole result lists, and Files shortens those to first letters. SearchWorkspace snapshots every
 * writable public static field of Settings when built and writes them back on Dispose, so a test
 * may change options freely. The last test drives PageMessages.Handle directly, against a
 * SearchController whose view records the calls.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelneLin.Tests;

/// <summary>
/// A workspace folder of source files with a PelneLin.autocreate file, opened through the back end
/// by a test client until its index is ready; the search page's events go as page messages.
/// </summary>
internal sealed class SearchWorkspace : IDisposable
{
    /// <summary>
    /// Each workspace has its own temporary folder, holding ws and the indexes folder named by the
    /// autocreate file; Dispose deletes all of it.
    /// </summary>
    public readonly string folder = Directory.CreateTempSubdirectory("PelneLinSearch").FullName;
    public string root => Path.Combine(folder, "ws");
    public readonly RpcTestClient client;
    /// <summary>
    /// Values of Settings' writable static fields at construction, written back in Dispose.
    /// </summary>
    private readonly Dictionary<FieldInfo, object?> settings;

    private SearchWorkspace()
    {
        // Only static fields that are neither const nor readonly can be set back, so only those
        // are taken, and before the options below are overwritten.
        settings = typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => !f.IsLiteral && !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));
        // Search options at their defaults, and a trial that has not begun.
        Settings.isCaseSensitive = Settings.isPhrase = Settings.isLoose = Settings.isFuzzy = Settings.workLikeGrep = Settings.openSingleHitSearch = Settings.openSingleHitFilter = false;
        (Settings.sortOrder, Settings.verbosity, Settings.exportFormat, Settings.trialDays) = (ResultsSortOrder.ALPHABETICAL_BY_PATH, 0, Settings.DEFAULT_EXPORT_FORMAT, new List<string>());
        write("a.cs", "// Alpha comment mentions beta\nclass Alpha { string s = \"gamma delta\"; }\nint getValue(int x) { return x; }\nAlpha GetValue;\n");
        write("b.txt", "beta gamma\nfoo bar baz\n");
        write("sub/c.cs", "delta epsilon\ngamma  x delta\n");
        // Points the index at folder/indexes, outside the indexed ws tree.
        write("PelneLin.autocreate", JsonConvert.SerializeObject(new { indexLocation = Path.Combine(folder, "indexes") }));
        client = new RpcTestClient();
    }

    /// <summary>
    /// The search form is reported loaded before the workspace opens; the constructor alone leaves
    /// it unopened.
    /// </summary>
    public static async Task<SearchWorkspace> OpenAsync()
    {
        SearchWorkspace w = new SearchWorkspace();
        await w.client.Call("onSearchFormLoaded", false, "");
        await w.OpenAgainAsync();
        return w;
    }

    public string path(string name) => Path.Combine(root, name);

    public void write(string name, string text)
    {
        // Creates the parent folders, so names like sub/c.cs can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path(name))!);
        File.WriteAllText(path(name), text);
    }

    /// <summary>
    /// Opens the workspace and waits until its index is ready.
    /// </summary>
    public async Task OpenAgainAsync()
    {
        // Clearing first makes the wait match this opening's Ready rather than an earlier one.
        client.Clear();
        await client.Call("onSolutionOpenedAsync", root);
        await WaitPage("setIndexStatus", m => (string)m[1]! == "Ready");
    }

    /// <summary>
    /// Sends a search-page event as the page does, through onPageMessage.
    /// </summary>
    public Task Send(params object[] message) => client.Call("onPageMessage", JsonConvert.SerializeObject(message), path("a.cs"), false);

    /// <summary>
    /// Waits for a page message whose first element is command and which passes the optional
    /// filter.
    /// </summary>
    public Task<JArray> WaitPage(string command, Func<JArray, bool>? fits = null) => client.WaitForPage(command, fits);

    /// <summary>
    /// The row strings of the last addResults.
    /// </summary>
    public string[] rawRows = new string[0];

    /// <summary>
    /// Runs the action and gives the rows of the addResults that follows (one with a hits
    /// status, or any) as "file(line):hit text".
    /// </summary>
    public async Task<List<string>> Results(Func<Task> action, bool withStatus = true)
    {
        // Clearing first means the addResults waited for is one that the action caused.
        client.Clear();
        await action();
        // With withStatus, batches with an empty newHitsStatus are passed over, waiting for the
        // one that completes a search. Without it, as for a verbosity change or a delete, the
        // first batch counts.
        JToken added = await client.WaitFor("addResults", a => !withStatus || (string)a[0]!["newHitsStatus"]! != "");
        // Kept for tests that check the raw row fields.
        rawRows = added[0]!["results"]!.Select(r => (string)r!).ToArray();
        return rawRows.Select(row =>
        {
            // A row has seven |-separated fields. The last is a JSON snippet that may itself
            // contain |, so the split stops at seven. Field 4 ends with the file name after a
            // closing span tag and a space, and field 5 is the line number.
            string[] fields = row.Split('|', 7);
            JObject snippet = JObject.Parse(fields[6]);
            // The hit is cut from the snippet line whose n equals hitLine, between hitStart and
            // hitEnd. A row with no such line gives an empty hit, as in a.cs(): for a filter-only
            // query.
            JToken? line = snippet["lines"]!.FirstOrDefault(l => (int)l["n"]! == (int)snippet["hitLine"]!);
            string hit = line == null ? "" : ((string)line["text"]!)[(int)snippet["hitStart"]!..(int)snippet["hitEnd"]!];
            return fields[4].Split("</span> ")[1] + "(" + fields[5] + "):" + hit;
        }).ToList();
    }

    /// <summary>
    /// Sends the query with the caret at its end, then searches and returns the completed rows.
    /// </summary>
    public async Task<List<string>> Search(string query)
    {
        await Send("onQueryChanged", query, query.Length, false);
        return await Results(() => Send("onSearch", false));
    }

    /// <summary>
    /// The files of the rows, first letter each: "acb".
    /// </summary>
    public async Task<string> Files(Func<Task> action) => string.Concat((await Results(action)).Select(r => r[0]));

    /// <summary>
    /// Waits until the back end closes its dialog, then reports the close as the client does.
    /// </summary>
    public async Task ClosedDialog()
    {
        await client.WaitFor("IDialogView.close");
        await client.CloseDialog();
    }

    public async Task<JObject> Wait(string method)
    {
        // Gives the first argument of the next call with that method name, as an object.
        return (JObject)(await client.WaitFor(method))[0]!;
    }

    public void Dispose()
    {
        // The client is disposed first, then Settings is restored and the whole temporary folder,
        // indexes included, is deleted.
        client.Dispose();
        foreach ((FieldInfo field, object? value) in settings)
            field.SetValue(null, value);
        Directory.Delete(folder, true);
    }
}

/// <summary>
/// Each test opens and disposes its own SearchWorkspace, so Settings returns to its earlier values
/// between tests.
/// </summary>
public class SearchJobsTests
{
    /// <summary>
    /// Compares page messages by their text: xunit takes a JArray for a collection whose values
    /// all look alike, so only the lengths would count.
    /// </summary>
    private static void Same(JArray expected, JArray actual) => Assert.Equal(expected.ToString(Formatting.None), actual.ToString(Formatting.None));

    [Fact]
    public async Task SearchFindsWordsPhrasesAndWildcardsWithEachOption()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        // Toggles a search option through its name-button id; the current search reruns and its
        // rows come back.
        Task<List<string>> option(string name, bool on) => w.Results(() => w.Send("onSearchOptionChecked", name + "-button", on));

        // Two words without options hit each word in files that contain both, so b.txt, which has
        // gamma but no delta, is absent.
        Assert.Equal(new[] { "a.cs(2):gamma", "a.cs(2):delta", "c.cs(1):delta", "c.cs(2):gamma", "c.cs(2):delta" }, await w.Search("gamma delta"));
        Assert.Equal(new[] { "a.cs(2):gamma delta" }, await option("phrase", true));
        await option("phrase", false);
        Assert.Equal(new[] { "a.cs(2):gamma delta" }, await w.Search("\"gamma delta\""));
        Assert.Equal(new[] { "a.cs(2):gamma delta", "c.cs(2):gamma  x delta" }, await option("loose", true));
        await option("loose", false);
        // With case off, get*e matches both getValue and GetValue.
        Assert.Equal(new[] { "a.cs(3):getValue", "a.cs(4):GetValue" }, await w.Search("get*e"));
        // -delta drops every file that contains delta, leaving only b.txt.
        Assert.Equal(new[] { "b.txt(1):gamma" }, await w.Search("gamma -delta"));
        // a.cs has Alpha on three lines. With case on, the lower-case query finds none of them,
        // while Alpha finds all three again.
        Assert.Equal(3, (await w.Search("alpha")).Count);
        Assert.Empty(await option("case", true));
        Assert.Equal(3, (await w.Search("Alpha")).Count);
        await option("case", false);
        // The misspelt gamna finds nothing until fuzzy is on; then it reaches the three gamma
        // lines.
        Assert.Empty(await w.Search("gamna"));
        Assert.Equal(3, (await option("fuzzy", true)).Count);
    }

    [Fact]
    public async Task FiltersAndTheirInversesNoHitsAndNoQuery()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        // Gives the first letters of the hit files, in path order a, b, c.
        async Task<string> files(string query) => string.Concat((await w.Search(query)).Select(r => r[0]));

        // Each pair is a filter and its negation, which together split the three gamma files
        // between them.
        Assert.Equal(("b", "ac"), (await files("gamma file:b.txt"), await files("gamma -file:b.*")));
        Assert.Equal(("c", "ab"), (await files("gamma dir:sub"), await files("gamma -dir:sub")));
        // ext takes the extension with or without its leading dot.
        Assert.Equal(("ac", "b"), (await files("gamma ext:cs"), await files("gamma -ext:.cs")));
        // in: limits hits to comments, strings or code. a.cs's gamma is in a string, and b.txt's
        // and c.cs's gammas count as code.
        Assert.Equal(new[] { "a.cs(1):beta" }, await w.Search("beta in:comment"));
        Assert.Equal(new[] { "b.txt(1):beta" }, await w.Search("beta -in:comment"));
        Assert.Equal(new[] { "a.cs(2):gamma" }, await w.Search("gamma in:string"));
        Assert.Equal(("bc", "a"), (await files("gamma in:code"), await files("gamma -in:code")));

        // A search without hits reports the query and the case and phrase settings.
        Assert.Empty(await w.Search("nothinglikethis"));
        Assert.Equal("No hits: nothinglikethis (Case Off,  Phrase Off).", (string)(await w.WaitPage("setResultsMessage"))[2]!);
        // A query made of only a filter lists the matching files with no line and no hit, and the
        // short hits text counts files.
        Assert.Equal(new[] { "a.cs():", "c.cs():" }, await w.Search("ext:cs"));
        Assert.Equal("2 files", (string)(await w.WaitPage("setShortHitsText"))[1]!);

        w.client.Clear();
        // A blank query is answered with a prompt instead of being searched.
        await w.Send("onQueryChanged", " ", 1, false);
        await w.Send("onSearch", false);
        Assert.Equal("Please enter a search term.", (string)(await w.WaitPage("setResultsMessage"))[2]!);
    }

    [Fact]
    public async Task SortOrdersVerbositySnippetsAndASingleHitOpening()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        // Each sort reorders the current gamma results and sends a new addResults, which Files
        // reduces to letters.
        await w.Search("gamma");
        List<string> orders = new();
        foreach (ResultsSortOrder order in new[] { ResultsSortOrder.REVERSE_ALPHABETICAL_BY_PATH, ResultsSortOrder.ALPHABETICAL_BY_FILENAME, ResultsSortOrder.REVERSE_ALPHABETICAL_BY_FILENAME,
                                                   ResultsSortOrder.ALPHABETICAL_BY_EXTENSION, ResultsSortOrder.REVERSE_ALPHABETICAL_BY_EXTENSION, ResultsSortOrder.ALPHABETICAL_BY_PATH })
            orders.Add(await w.Files(() => w.Send("onSortOrderChanged", order)));
        // By path, sub/c.cs sorts after a.cs and b.txt; by filename the order is a, b, c; by
        // extension .cs comes before .txt, with a before c; each reverse order inverts these.
        Assert.Equal(new[] { "cba", "abc", "cba", "acb", "bca", "abc" }, orders);
        // The last order, ascending path again, is also sent to the page as setSortOrder.
        Same(new JArray("setSortOrder", "PATH", "Ascending"), await w.WaitPage("setSortOrder"));

        Assert.Equal(new[] { "a.cs(2):gamma", "b.txt(1):gamma", "c.cs(2):gamma" }, await w.Results(() => w.Send("onVerbosityChange", 1, 0, 3), withStatus: false));
        JObject snippet = JObject.Parse(w.rawRows[0].Split('|', 7)[6]);
        Assert.Equal(new[] { 1, 2, 3 }, snippet["lines"]!.Select(l => (int)l["n"]!));
        // A row starts with three True fields and then the workspace root.
        Assert.StartsWith("True|True|True|" + w.root + "|", w.rawRows[0]);

        // With both single-hit settings on, a search with one hit, or a filter matching one file,
        // opens that file in the IDE directly.
        Settings.openSingleHitSearch = Settings.openSingleHitFilter = true;
        Settings.Save();
        await w.Search("epsilon");
        JObject open = await w.Wait("openFileInIde");
        Assert.Equal((w.path("sub/c.cs"), 0, 6, 7), ((string)open["pathname"]!, (int)open["lineNumber"]!, (int)open["hitStartChar"]!, (int)open["hitLength"]!));
        await w.Search("file:b.txt");
        Assert.Equal(w.path("b.txt"), (string)(await w.Wait("openFileInIde"))["pathname"]!);
    }

    [Fact]
    public async Task StopCancelsTheRunningSearch()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        // The composite index's private list is reached through reflection.
        object indexes = typeof(CompositeIndex).GetField("_indexes", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Program.index)!;
        w.client.Clear();
        // Holding the semaphore as a call from the client does, and the index list the search
        // thread reads, keeps that search running until after the stop.
        Program.semaphore.Wait();
        lock (indexes)
        {
            // LockContentionCount is process-wide and rises once some thread blocks on a held
            // lock, here the search thread waiting for the index list. The stop is therefore sent
            // only once the search has started, with five seconds allowed.
            long contention = Monitor.LockContentionCount;
            // The controller is called directly, because the semaphore held here is the one a
            // client call takes.
            Program.searchController.onQueryChanged("gamma", 5, false);
            Program.searchController.onSearch(false, "");
            SpinWait.SpinUntil(() => Monitor.LockContentionCount > contention, 5000);
            Program.searchController.onStop();
        }
        // The stopped search must send nothing, so the following epsilon search, with its one hit,
        // gives the only addResults.
        Program.semaphore.Release();
        await w.Send("onQueryChanged", "epsilon", 7, false);
        await w.Send("onSearch", false);
        Assert.Equal(1, (int)(await w.client.WaitFor("addResults"))[0]!["newNumHits"]!);
        await w.WaitPage("setTabLabel");
        Assert.Single(w.client.Received, r => r.method == "addResults");
        // The first two spinner messages turn it on for the started search, then off after the
        // stop.
        Assert.Equal(new[] { true, false }, w.client.PageMessages().Where(m => (string)m[0]! == "setSpinnerAndStopButton").Select(m => (bool)m[1]!).Take(2));
    }

    [Fact]
    public async Task SuggestionsWhileTypingForAWordInAndFile()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        // When byShow is false, the query change itself asks for suggestions through its true last
        // flag; otherwise onShowSuggestions asks for them at the caret.
        async Task<string> suggest(string query, bool byShow = false)
        {
            w.client.Clear();
            await w.Send("onQueryChanged", query, query.Length, !byShow);
            if (byShow)
                await w.Send("onShowSuggestions", query.Length);
            // Drops the command name and joins the rest: a leading flag followed by the
            // suggestions.
            return string.Join(",", (await w.WaitPage("showSuggestions")).Skip(1));
        }

        // gam completes to gamma, the only indexed word that starts that way.
        Assert.Equal("False,gamma", await suggest("beta gam"));
        // Selecting gamma replaces the partial word and searches beta gamma; the query is set with
        // the caret at its end, 10.
        Assert.Equal(new[] { "a.cs(1):beta", "a.cs(2):gamma", "b.txt(1):beta", "b.txt(1):gamma" }, await w.Results(() => w.client.Call("onSuggestSelect", "gamma", true, false, "")));
        Same(new JArray("setQuery", "beta gamma", 10, 0), await w.WaitPage("setQuery"));
        // in: offers the three kinds, and -in:co narrows them to those that start with co.
        Assert.Equal("False,code,comment,string", await suggest("beta in:"));
        Assert.Equal("False,code,comment", await suggest("beta -in:co"));
        // Suggestions for file:A match a.cs regardless of case, and selecting it sets the caret
        // after file:a.cs, at 9.
        Assert.Equal("False,a.cs", await suggest("file:A", byShow: true));
        await w.client.Call("onSuggestSelect", "a.cs", false, false, "");
        Same(new JArray("setQuery", "file:a.cs", 9, 0), await w.WaitPage("setQuery"));
    }

    [Fact]
    public async Task TabsAndHistoryAreKeptAcrossClosingAndReopeningTheWorkspace()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        // Two searches make a history of alpha then beta, which back and forward step through with
        // setQuery.
        await w.Search("alpha");
        await w.Search("beta");
        w.client.Clear();
        await w.Send("onHistoryBack");
        Assert.Equal("alpha", (string)(await w.WaitPage("setQuery"))[1]!);
        await w.Send("onHistoryForward");
        Assert.Equal("beta", (string)w.client.PageMessages().Last(m => (string)m[0]! == "setQuery")[1]!);

        // The sort order set here carries over, so the later gamma search in the new tab lists
        // cba.
        await w.Results(() => w.Send("onSortOrderChanged", ResultsSortOrder.REVERSE_ALPHABETICAL_BY_PATH));
        await w.Send("onQueryChanged", "epsilon", 7, false);
        // onSearch with true runs the search in a new tab, which appendTab announces.
        Assert.Equal(new[] { "c.cs(1):epsilon" }, await w.Results(() => w.Send("onSearch", true)));
        Same(new JArray("appendTab", "epsilon"), await w.WaitPage("appendTab"));
        Assert.Equal("cba", await w.Files(() => w.Search("gamma")));
        // Renames the new tab mine and swaps the two tabs, so selecting tab 1 brings back the
        // first tab's beta search and its two hits.
        await w.Send("onRenameTab", 1, "mine");
        await w.Send("onTabOrderChanged", new[] { 1, 0 });
        Assert.Equal(2, (await w.Results(() => w.Send("onSelectTab", 1))).Count);
        Assert.Equal("beta", (string)(await w.WaitPage("setQuery"))[1]!);
        // Locking tab 1 turns the search box off, which setUiState reports.
        await w.Send("onLockTab", 1);
        Assert.Contains("search-box:false:false", await w.WaitPage("setUiState"));
        // A third tab is appended and closed and tab 1 is selected again, leaving two tabs.
        await w.Send("onAppendTab", 2);
        await w.Send("onCloseTab", 2);
        await w.Send("onSelectTab", 1);

        // Closing the workspace resets the page's tabs.
        await w.client.Call("onSolutionClosedAsync");
        await w.WaitPage("resetTabs");
        // The one tab left after closing is the selected one.
        await w.Send("onAppendTab", 1);
        // Reopening must bring back both saved tabs, with their names, queries and states, without
        // a crash dialog.
        await w.OpenAgainAsync();
        Assert.DoesNotContain(w.client.Received, r => r.method == "showDialog" && (string)r.args[0]!["form"]!["Name"]! == "CrashDialog");
        Same(new JArray("createTabs", 1, "UC:mine", "LQ:beta"), await w.WaitPage("createTabs"));
        Assert.Equal("beta", (string)(await w.WaitPage("setQuery"))[1]!);
        // After unlocking, back still reaches alpha before beta, and tab 0 still holds gamma, so
        // history and tabs survive reopening.
        await w.Send("onUnlockTab", 1);
        await w.Send("onHistoryBack");
        Assert.Equal("alpha", (string)(await w.WaitPage("setQuery", m => (string)m[1]! != "beta"))[1]!);
        await w.Send("onSelectTab", 0);
        Assert.Equal("gamma", (string)(await w.WaitPage("setQuery", m => (string)m[1]! != "beta" && (string)m[1]! != "alpha"))[1]!);
    }

    [Fact]
    public async Task NextAndPreviousResultAndFileOpenAtTheHitTypingFindsAndRowsDelete()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        await w.Search("gamma delta");
        async Task<string> open(string message, params object[] args)
        {
            w.client.Clear();
            await w.Send(new object[] { message }.Concat(args).ToArray());
            JObject o = await w.Wait("openFileInIde");
            // Joins the fields of openFileInIde with colons: file, zero-based line, hit start, hit
            // length, line text, hit start within the line, keepTab and takeFocus.
            return $"{Path.GetFileName((string)o["pathname"]!)}:{o["lineNumber"]}:{o["hitStartChar"]}:{o["hitLength"]}:{o["context"]}:{o["hitStartInContext"]}:{o["keepTab"]}:{o["takeFocus"]}";
        }

        // hitStartChar counts from the start of the file: a.cs's first line is 31 chars with its
        // newline, and gamma sits at 26 in the next line, so 57.
        Assert.Equal("a.cs:1:57:5:class Alpha { string s = \"gamma delta\"; }:26:False:True", await open("onNextResult"));
        // The next result is delta on the same line, at 31 + 32 = 63.
        Assert.StartsWith("a.cs:1:63:5:", await open("onNextResult"));
        // Next file jumps from a.cs to c.cs's first hit, delta at offset 0.
        Assert.StartsWith("c.cs:0:0:5:", await open("onNextFile"));
        // Previous result goes back from there to a.cs's last hit.
        Assert.StartsWith("a.cs:1:63:5:", await open("onPreviousResult"));
        Assert.StartsWith("a.cs:1:57:5:", await open("onPreviousFile"));
        // Row 4 is c.cs's second-line delta: the first line, with its newline, is 14 chars, and
        // delta sits at 9 in the next, so 23. Opening keeps the tab and takes focus.
        Assert.Equal("c.cs:1:23:5:gamma  x delta:9:True:True", await open("onOpenFile", 4));
        // Preview opens row 3 without keeping the tab or taking focus.
        Assert.EndsWith(":False:False", await open("onPreviewFile", 3));

        // Rows are sorted by file name, and typed letters select by file name.
        await w.Results(() => w.Send("onSortOrderChanged", ResultsSortOrder.ALPHABETICAL_BY_FILENAME));
        w.client.Clear();
        // Typing a selects row 0. After Backspace, c selects row 2, the first c.cs row, and the
        // header shows the typed c.
        await w.Send("onResultsInput", "a");
        Assert.Equal(0, (int)(await w.WaitPage("selectResult"))[1]!);
        await w.Send("onResultsInput", "Backspace");
        w.client.Clear();
        await w.Send("onResultsInput", "c");
        Same(new JArray("selectResult", 2, true), await w.WaitPage("selectResult"));
        Same(new JArray("setHeaderMessage", "file", "🔍c"), await w.WaitPage("setHeaderMessage"));

        // Deletes at a row in the given scope, then asks for rows 0 to 100 to get what remains.
        Task<List<string>> delete(string scope, int row) => w.Results(async () =>
        {
            await w.Send("onDeleteResults", scope, row);
            await w.Send("onNeedResults", 0, 100, true);
        }, withStatus: false);
        // An empty scope deletes one row, and file deletes every row of that row's file. folder at
        // row 1, c.cs by then, empties the list, since every row left is under sub.
        Assert.Equal(new[] { "a.cs(2):delta", "c.cs(1):delta", "c.cs(2):gamma", "c.cs(2):delta" }, await delete("", 0));
        Assert.Equal(new[] { "c.cs(1):delta", "c.cs(2):gamma", "c.cs(2):delta" }, await delete("file", 0));
        Assert.Empty(await delete("folder", 1));
    }

    [Fact]
    public async Task CopyRevealTerminalAndOpenAllFiles()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        // gamma gives one row each for a.cs, b.txt and c.cs; selecting row 2 makes the single-item
        // actions act on c.cs.
        await w.Search("gamma");
        await w.Send("onSelectResult", 2);
        async Task<JObject> after(string message, string method)
        {
            w.client.Clear();
            await w.Send(message);
            return await w.Wait(method);
        }
        // Line breaks become |, so each list is one string with every line ending in |.
        string copied(JObject o) => ((string)o["text"]!).Replace("\r\n", "|").Replace("\n", "|");

        Assert.Equal(w.path("sub/c.cs"), copied(await after("onCopyPathnameToClipboard", "copyToClipboard")));
        Assert.Equal("c.cs", copied(await after("onCopyFilenameToClipboard", "copyToClipboard")));
        // Copying the hit text copies the whole line of the hit, line ending included.
        Assert.Equal("gamma  x delta|", copied(await after("onCopyHitTextToClipboard", "copyToClipboard")));
        Assert.Equal($"{w.path("a.cs")}|{w.path("b.txt")}|{w.path("sub/c.cs")}|", copied(await after("onCopyListOfPathnamesToClipboard", "copyToClipboard")));
        Assert.Equal("a.cs|b.txt|c.cs|", copied(await after("onCopyListOfFilenamesToClipboard", "copyToClipboard")));
        Assert.Equal(w.path("sub/c.cs"), (string)(await after("onOpenWindowsExplorer", "revealFileInOS"))["pathname"]!);
        // The terminal opens in the folder of the selected file.
        Assert.Equal(w.path("sub"), (string)(await after("onOpenCommandPrompt", "createTerminal"))["folder"]!);

        // delta hits a.cs and c.cs, and Open All sends one openFileInIde per file, with line -1.
        await w.Search("delta");
        await after("onOpenAllFilesInVisualStudio", "openFileInIde");
        Assert.Equal(new[] { w.path("a.cs") + ":-1", w.path("sub/c.cs") + ":-1" },
            w.client.Received.Where(r => r.method == "openFileInIde").Select(r => $"{r.args[0]!["pathname"]}:{r.args[0]!["lineNumber"]}"));
    }

    [Fact]
    public async Task SearchOnlyInAndExcludeAFolderFileOrExtensionAddsTheFilter()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        List<string> seen = new();
        // Each pair runs gamma, selects a row and applies one action: row 2 is c.cs, row 1 is
        // b.txt and row 0 is a.cs.
        foreach ((string message, int row) in new[] { ("onSearchOnlyInFolder", 2), ("onSearchOnlyInFilename", 1), ("onSearchOnlyInExtension", 0),
                                                      ("onExcludeFolderFromSearch", 2), ("onExcludeFilenameFromSearch", 1), ("onExcludeExtensionFromSearch", 0) })
        {
            await w.Search("gamma");
            await w.Send("onSelectResult", row);
            string files = await w.Files(() => w.Send(message));
            // Records the query the action set and the files then found, as query=letters.
            seen.Add((string)(await w.WaitPage("setQuery"))[1]! + "=" + files);
        }
        string sub = w.path("sub");
        // dir gets the full folder path and ext the dotted extension.
        Assert.Equal(new[] { $"gamma dir:{sub}=c", "gamma file:b.txt=b", "gamma ext:.cs=ac", $"gamma -dir:{sub}=ab", "gamma -file:b.txt=ac", "gamma -ext:.cs=b" }, seen);
    }

    [Fact]
    public async Task GlobalAndLocalExclusionsChangeTheSettingsAndTheIndexFollows()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        // Each exclusion is confirmed by a message box that names the pattern added.
        async Task excluded(string message, string expected)
        {
            await w.Send(message);
            Assert.Contains(expected + " has been added to the", (await w.client.WaitFor("showMessageBox"))[0]!.ToString());
        }
        // Gives a message's index status, or empty for any other message.
        string status(JArray m) => (string)m[0]! == "setIndexStatus" ? (string)m[1]! : "";
        async Task exclude(string message, int row, string expected, string files)
        {
            await w.Search("gamma");
            await w.Send("onSelectResult", row);
            await excluded(message, expected);
            // Waits for a Ready that follows some other status, meaning a re-index that started
            // and finished after the change, rather than an earlier Ready.
            await w.client.WaitFor("pageMessage", _ => w.client.PageMessages().SkipWhile(m => status(m) is "" or "Ready").Any(m => status(m) == "Ready"));
            // Reruns the current search after the re-index to see which files remain.
            Assert.Equal(files, await w.Files(() => w.Send("onSearch", false)));
        }

        // The global exclusion of b.txt goes to Settings.exclusions. The local exclusion of row
        // 1's folder, sub, goes to the primary index's own settings and leaves only a.cs.
        await exclude("onExcludeGlobalFilename", 1, "b.txt", "ac");
        Assert.Contains("b.txt", Settings.exclusions);
        await exclude("onExcludeLocalFolder", 1, "sub", "a");
        Assert.Equal(new[] { "sub" }, Program.index.primaryIndex()!._settings.exclusions);
        // Row 0 is now a.cs, so *.cs is excluded locally and then globally; the index's saved
        // settings then hold sub and *.cs, in that order.
        await w.Send("onSelectResult", 0);
        await excluded("onExcludeLocalExtension", "*.cs");
        w.client.Clear();
        await excluded("onExcludeGlobalExtension", "*.cs");
        Assert.Contains("*.cs", Settings.exclusions);
        Assert.Equal(new[] { "sub", "*.cs" }, IndexSettings.load(Path.Combine(Program.index.primaryIndexPathname(), "settings.xml")).exclusions);
    }

    [Fact]
    public async Task ExportToAFileAndTheClipboardInTheDefaultAndACustomFormat()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        // A page reloaded with an empty query box has no results to copy.
        await w.Search("gamma");
        // After the query box is emptied and the page reloaded, copying the export finds no
        // results.
        await w.Send("onQueryChanged", "", 0, false);
        await w.client.Call("onSearchFormLoaded", true, "");
        await w.Send("OnExportResults", true);
        Assert.Contains("no results to copy", (string)(await w.client.WaitFor("showMessageBox"))[0]!["message"]!);
        await w.Search("gamma");
        // The format's \t reaches the back end as two characters, and the written file shows a tab
        // in its place.
        string exported = Path.Combine(w.folder, "out.txt"), custom = "<file>(<line>)\\t<hit>";
        w.client.Clear();
        await w.Send("OnExportResults", true);
        // The default clipboard format starts each row with the full path and line, followed by
        // the line text.
        Assert.StartsWith(w.root + "\\a.cs(2): class Alpha", (string)(await w.Wait("copyToClipboard"))["text"]!);
        await w.Send("OnExportResults", false);
        JObject prompt = await w.Wait("showExportPrompt");
        // The prompt offers the current and the default format, both the default here, and the hit
        // count, 3.
        Assert.Equal((Settings.DEFAULT_EXPORT_FORMAT, Settings.DEFAULT_EXPORT_FORMAT, 3), ((string)prompt["currentFormat"]!, (string)prompt["defaultFormat"]!, (int)prompt["numHits"]!));
        await w.Send("onExportResultsTo", custom, exported);
        // Each hit becomes one line in the custom format, with the file name and no folder.
        Assert.Equal("a.cs(2)\tclass Alpha { string s = \"gamma delta\"; }\nb.txt(1)\tbeta gamma\nc.cs(2)\tgamma  x delta\n", File.ReadAllText(exported).Replace("\r\n", "\n"));

        // The Visual Studio client exports through the ExportResults dialog, in the last format.
        Settings.seenIntroPage = true;
        Settings.Save();
        // Reconnecting as vs, with the intro already seen, makes export go through the
        // ExportResults dialog.
        await w.client.Call("onClientConnectedAsync", "vs");
        w.client.Clear();
        await w.Send("OnExportResults", true);
        // The clipboard export closes its dialog and copies in the last format used, the custom
        // one.
        await w.ClosedDialog();
        Assert.StartsWith("a.cs(2)\tclass Alpha", (string)(await w.Wait("copyToClipboard"))["text"]!);
        w.client.Clear();
        await w.Send("OnExportResults", false);
        await w.client.WaitFor("showDialog");
        // The answer to the save-file request is set up before Save As is clicked.
        w.client.Answer("savefile", exported);
        await w.client.Event("saveAsButton", "click", new() { ["lineFormatTextBox"] = "<line>" });
        await w.ClosedDialog();
        // The <line> format writes only line numbers and is stored as the export format.
        Assert.Equal("2\n1\n2\n", File.ReadAllText(exported).Replace("\r\n", "\n"));
        Assert.Equal("<line>", Settings.exportFormat);
    }

    [Fact]
    public async Task GoToFromASelectionWithFileColonSubstringAndTheDoubleTap()
    {
        using SearchWorkspace w = await SearchWorkspace.OpenAsync();
        await w.Search("alpha");
        // Goes to query through onGoToESS and returns the rows it brings.
        Task<List<string>> goTo(string query) => w.Results(() => w.client.Call("onGoToESS", query, true, false, false, 0, query.Length, "", ""));

        Assert.Equal(new[] { "c.cs(1):epsilon" }, await goTo("epsilon"));
        // Going to the same text again at once keeps these results in a new tab and gives the
        // first tab back its own search.
        w.client.Clear();
        await w.client.Call("onGoToESS", "epsilon", true, false, false, 0, 7, "", "");
        Same(new JArray("appendTab", "epsilon"), await w.WaitPage("appendTab"));
        Same(new JArray("setTabLabel", 0, "alpha"), await w.WaitPage("setTabLabel", m => (int)m[1]! == 0));
        // Tab 0 holds alpha's three rows again.
        Assert.Equal(3, (await w.Results(() => w.Send("onSelectTab", 0))).Count);

        // The search kind quotes the text as a phrase, and substring finds Value inside getValue
        // and GetValue.
        Assert.Equal(new[] { "a.cs(2):gamma delta" }, await w.Results(() => w.client.Call("onRpcGoTo", "gamma delta", "search", "")));
        Assert.Equal("\"gamma delta\"", (string)(await w.WaitPage("setQuery"))[1]!);
        Assert.Equal(new[] { "a.cs(3):getValue", "a.cs(4):GetValue" }, await w.Results(() => w.client.Call("onRpcGoTo", "Value", "substring", "")));
        w.client.Clear();
        // The file kind without text only fills the query with file: and puts the caret after it.
        await w.client.Call("onRpcGoTo", "", "file", "");
        Same(new JArray("setQuery", "file:", 5, 0), await w.WaitPage("setQuery"));

        // Once the client ends the double-tap window, the next go-to searches in the same tab.
        await w.client.Call("cancelDoubleTapContext");
        await goTo("epsilon");
        await w.client.Call("cancelDoubleTapContext");
        Assert.Equal(new[] { "c.cs(1):epsilon" }, await goTo("epsilon"));
        Assert.DoesNotContain(w.client.PageMessages(), m => (string)m[0]! == "appendTab");

        // The current query's filters go before the text gone to.
        await w.Search("alpha ext:cs");
        // The text goes after the kept filter, selected from 7, the length of ext:cs and a space,
        // for gamma's 5 chars.
        await w.client.Call("onRpcGoTo", "gamma", "search", "");
        Same(new JArray("setQuery", "ext:cs gamma", 7, 5), await w.WaitPage("setQuery"));
    }

    [Fact]
    public void PageMessagesRunTheNamedMethodWithItsArgumentsAndRefuseOthers()
    {
        List<string> sent = new();
        // The view records each outgoing call as the method name followed by its serialized
        // arguments; the controller's other two arguments are null.
        SearchController controller = new SearchController(new RpcSearchView((method, args) => sent.Add(method + JsonConvert.SerializeObject(args))), null!, null!);
        // Drops whatever the constructor sent.
        sent.Clear();
        bool handle(string message) => PageMessages.Handle(controller, message, "doc.cs", false);

        // A message is a JSON array of a method name followed by its arguments; Handle returns
        // true when it ran one.
        Assert.True(handle("[\"onQueryChanged\",\"ext:cs x\",8,false]"));
        // Deleting the filters from ext:cs x leaves x, which the only message sent reports as
        // setQuery with the caret at 1.
        Assert.True(handle("[\"onDeleteFilters\",8]"));
        Assert.Equal("pageMessage{\"message\":\"[\\\"setQuery\\\",\\\"x\\\",1,0]\"}", sent.Single());
        // Of two methods of one name, the one that takes as many arguments runs.
        Assert.True(handle("[\"onNeedResults\",0,10,false,\"status\"]"));
        Assert.Contains(sent, m => m.StartsWith("addResults"));
        // Each is refused: not JSON, not an array, empty, a non-string name, an unknown method,
        // too few arguments, and an argument of the wrong type.
        foreach (string bad in new[] { "not json", "{}", "[]", "[1]", "[\"noSuchMethod\"]", "[\"onQueryChanged\",\"x\"]", "[\"onQueryChanged\",\"x\",\"y\",false]" })
            Assert.False(handle(bad), bad);
    }
}
