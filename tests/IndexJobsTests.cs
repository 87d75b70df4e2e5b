/*
 * Drives whole index workflows through the RPC test client the way a page or IDE does. Calls such
 * as onSolutionOpenedAsync and onSearch go in, and the tests wait on the page messages, dialogs
 * and message boxes that come back. Each test starts from Sources, and Recorded builds indexes in
 * the folder that Sources sets up. Hits turns the hit-count or "No hits" page message into a
 * number, and HitsBecome repeats it while background changes land. Results are checked against
 * saved Settings, reloaded with PartialLoad, and against the index folders on disk.
 */
using Newtonsoft.Json.Linq;

namespace PelneLin.Tests;

/// <summary>
/// The index jobs through the program as Program.Start joins it: workspaces opening with and
/// without indexes, indexing, secondary indexes, the index dialogs and Manage indexes.
/// </summary>
public class IndexJobsTests
{
    /// <summary>
    /// A new folder of source files (a.cs: alpha, lib/b.cs: gamma, notes.txt: alpha) and a
    /// separate folder for indexes, made the default place for new ones; the trial is fresh.
    /// </summary>
    private static (string root, string indexes) Sources()
    {
        string root = Directory.CreateTempSubdirectory("ijws").FullName;
        Directory.CreateDirectory(Path.Combine(root, "lib"));
        File.WriteAllText(Path.Combine(root, "a.cs"), "class Alpha { int beta; }\n");
        File.WriteAllText(Path.Combine(root, "lib", "b.cs"), "class Gamma { }\n");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "alpha notes\n");
        string indexes = Directory.CreateTempSubdirectory("ijidx").FullName;
        // Later tests build the default index name inside this folder, for example indexes plus
        // the root with slashes turned into underscores plus ".idx".
        Settings.lastNewIndexDir = indexes;
        Settings.Save();
        return (root, indexes);
    }

    /// <summary>
    /// An index of root made and recorded (for the workspace ws, when given) as an earlier run
    /// left it.
    /// </summary>
    private static async Task<string> Recorded(string? ws, string root, string indexes, string name = "ws.idx")
    {
        string index = Path.Combine(indexes, name);
        await Index.createIndex(index, root, ws ?? "");
        return index;
    }

    /// <summary>
    /// Waits for the search page's index status to begin with text.
    /// </summary>
    private static Task Status(RpcTestClient c, string text) =>
        c.WaitForPage("setIndexStatus", m => ((string)m[1]!).StartsWith(text));

    /// <summary>
    /// Opens ws, whose index is recorded, and waits until it is ready.
    /// </summary>
    private static async Task Open(RpcTestClient c, string ws)
    {
        // Clearing first makes the wait see only a Ready sent after this open, not one left over
        // from an earlier workspace.
        c.Clear();
        await c.Call("onSolutionOpenedAsync", ws);
        await Status(c, "Ready");
    }

    /// <summary>
    /// Searches as the search page does and gives the number of hits.
    /// </summary>
    private static async Task<int> Hits(RpcTestClient c, string query)
    {
        c.Clear();
        // Follows the page's order: the query change first, then the search.
        await c.Call("onQueryChanged", query, query.Length, false);
        await c.Call("onSearch", false, "");
        // Each page message is a JSON array inside the "message" string; the wait ends on either
        // the hit-count message or the "No hits" message.
        JToken m = await c.WaitFor("pageMessage", a => ((string)a[0]!["message"]!).Contains("setShortHitsText") || ((string)a[0]!["message"]!).Contains("No hits"));
        JArray page = JArray.Parse((string)m[0]!["message"]!);
        // The count is the first word of setShortHitsText's argument, so a text starting "2 "
        // gives 2; a "No hits" message gives 0.
        return (string)page[0]! == "setShortHitsText" ? int.Parse(((string)page[1]!).Split(' ')[0]) : 0;
    }

    /// <summary>
    /// Searches until the number of hits is n (changes reach the index in the background).
    /// </summary>
    private static async Task HitsBecome(RpcTestClient c, string query, int n)
    {
        // Searches every 100 ms, and fails only if the count is still different after 15 seconds.
        for (DateTime end = DateTime.UtcNow.AddSeconds(15); await Hits(c, query) != n; await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, query + " never gave " + n + " hits");
    }

    [Fact]
    public async Task AWorkspaceWithARecordedIndexOpensIt()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        await Recorded(root, root, indexes);
        await Open(c, root);
        // alpha occurs in a.cs and in notes.txt, which gives two hits.
        Assert.Equal(2, await Hits(c, "alpha"));
    }

    [Fact]
    public async Task AnAutocreateFileCreatesAndBuildsTheIndexWithItsPatterns()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        // The autocreate file keeps only *.cs, excludes lib and ignores the global inclusions, so
        // notes.txt and lib/b.cs stay out of the index.
        File.WriteAllText(Path.Combine(root, "PelneLin.autocreate"), "{ indexLocation: '" + indexes + "', includeList: ['*.cs'], excludeList: ['lib'], ignoreGlobalInclusions: true }");
        await Open(c, Path.Combine(root, "ws.sln"));
        List<string> statuses = c.PageMessages().Where(m => (string)m[0]! == "setIndexStatus").Select(m => ((string)m[1]!).Split(' ')[0]).Distinct().ToList();
        // Statuses before the first Scanning are skipped. After that, the distinct first words
        // must be exactly Scanning, Updating and Ready, in that order.
        Assert.Equal(new[] { "Scanning", "Updating", "Ready" }, statuses.SkipWhile(s => s != "Scanning"));
        Assert.Contains(c.PageMessages(), m => (string)m[2]! == "Scanning: 0 files checked.");
        // The name is the root path with its leading slash dropped and the other slashes turned
        // into underscores, plus "_Autocreate.idx"; for example /tmp/ijwsA gives
        // tmp_ijwsA_Autocreate.idx.
        string index = Path.Combine(indexes, root.TrimStart('/').Replace('/', '_') + "_Autocreate.idx");
        Assert.True(Directory.Exists(index));
        // Only a.cs is indexed, so alpha gives one hit and gamma, which is only in lib, gives
        // none.
        Assert.Equal(1, await Hits(c, "alpha"));
        Assert.Equal(0, await Hits(c, "gamma"));
        // The index is recorded under the opened path ws.sln, not under its folder.
        Assert.Equal(index, Settings.solutions[Path.Combine(root, "ws.sln")].indexPathname);

        // Another folder's autocreate file, in the same place for new indexes, gives it its own index.
        string other = Folder("d.cs", "int delta;");
        // Even an empty autocreate object gives the other folder its own index, which has none of
        // the first root's files.
        File.WriteAllText(Path.Combine(other, "PelneLin.autocreate"), "{ }");
        await Open(c, other);
        Assert.Equal(0, await Hits(c, "alpha"));
        Assert.Equal(1, await Hits(c, "delta"));
    }

    [Fact]
    public async Task IndexingFollowsChangesAndRefreshes()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        await Recorded(root, root, indexes);
        await Open(c, root);
        string file = Path.Combine(root, "lib", "new.cs");
        File.WriteAllText(file, "int fresh;");
        // The new file is picked up without any refresh call.
        await HitsBecome(c, "fresh", 1);
        File.WriteAllText(file, "int changed;");
        await HitsBecome(c, "changed", 1);
        // Once the rewrite is indexed, the old word is gone.
        Assert.Equal(0, await Hits(c, "fresh"));
        File.Delete(file);
        await HitsBecome(c, "changed", 0);
        // Both refresh commands on index 0 must go through Scanning and end in Ready.
        foreach (string refresh in new[] { "onIndexRefreshAllFiles", "onIndexRefreshChangedFiles" })
        {
            c.Clear();
            await c.Call(refresh, 0);
            await Status(c, "Scanning");
            await Status(c, "Ready");
        }
    }

    [Fact]
    public async Task ClosingAndMovingTheWorkspace()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        string ws = Path.Combine(root, "ws.sln");
        string index = await Recorded(ws, root, indexes);
        // other.idx covers the same root but is not tied to ws; only the secondary entry below
        // attaches it.
        string other = await Recorded(null, root, indexes, "other.idx");
        Settings.secondaryIndexes[ws] = new() { new SecondaryIndexEntry(ws, other, false, "", "") };
        Settings.Save();
        await Open(c, ws);
        Assert.Equal(2, Program.index.numIndexes());
        c.Clear();
        await c.Call("onSolutionClosedAsync");
        await Status(c, "No index");
        // After the close, another opener gets the index writable, whereas the read-only test
        // shows that an index still held elsewhere opens read-only.
        Index again = new Index();
        await again.InitAsync(new StatusRecorder(), new SolutionIndex(index, false, "", ""), WriterMode.None);
        Assert.False(again.openedReadOnly());
        again.closeSearcher();

        string moved = Path.Combine(root, "moved.sln");
        await c.Call("onSolutionMovedAsync", ws, moved);
        // After PartialLoad, the workspace entry and its secondary entries must be keyed by the
        // new path, and the index path must be unchanged.
        Settings.PartialLoad();
        Assert.False(Settings.solutions.ContainsKey(ws));
        Assert.Equal(index, Settings.solutions[moved].indexPathname);
        Assert.Equal(moved, Settings.secondaryIndexes[moved].Single().solutionPathname);
        await Open(c, moved);
        Assert.Equal(2, Program.index.numIndexes());
    }

    [Fact]
    public async Task AVsWorkspaceWithNoIndexShowsTheStartupFormAndCreatesOne()
    {
        using RpcTestClient c = new RpcTestClient(null);
        (string root, string indexes) = Sources();
        // With the intro page marked as seen, connecting as "vs" and opening an unindexed folder
        // leads straight to the startup form.
        Settings.seenIntroPage = true;
        Settings.Save();
        await c.Call("onClientConnectedAsync", "vs");
        await c.Call("onSolutionOpenedAsync", root);
        await c.WaitFor("showDialog", a => (string)a[0]!["form"]!["Name"]! == "StartupForm");
        await c.Event("createButton", "click");
        await c.WaitFor("showDialog", a => (string)a[0]!["form"]!["Name"]! == "IndexProperties");
        await c.Event("okButton", "click");
        await Status(c, "Ready");
        // The default name is the root with slashes turned into underscores plus ".idx", placed in
        // the folder that Sources set up.
        string index = Path.Combine(indexes, root.TrimStart('/').Replace('/', '_') + ".idx");
        Assert.Equal(index, Settings.solutions[root].indexPathname);
        // roots.txt in the index folder lists the one root the index was created with.
        Assert.Equal(new[] { root }, File.ReadAllLines(Path.Combine(index, "roots.txt")));
        Assert.Equal(2, await Hits(c, "alpha"));
    }

    [Fact]
    public async Task AnotherClientIsPromptedAndUsesAnExistingIndexOrDoesNotIndex()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        string index = await Recorded(null, root, indexes);
        string ws = Path.Combine(root, "ws.sln");
        await c.Call("onSolutionOpenedAsync", ws);
        // The prompt names the workspace by its file name only.
        Assert.Equal("ws.sln", (string)(await c.WaitFor("unindexedSolutionPrompt"))[0]!["solutionName"]!);
        await c.Call("onUnindexedSolutionUseExistingAsync");
        await c.WaitFor("showDialog", a => (string)a[0]!["form"]!["Name"]! == "OpenIndex");
        Assert.Equal("Details", (string)ListView(c)["View"]!);
        // Row 0 is the only index that Recorded made; the client selects it before clicking OK.
        await c.Event("indexesListView", "change", new() { ["indexesListView"] = "0" });
        await c.Event("okButton", "click");
        await Status(c, "Ready");
        Assert.Equal(index, Settings.solutions[ws].indexPathname);
        Assert.Equal(2, await Hits(c, "alpha"));

        string other = Path.Combine(root, "other.sln");
        c.Clear();
        await c.Call("onSolutionOpenedAsync", other);
        await c.WaitFor("unindexedSolutionPrompt");
        // Declining stores the text "Don't index" as the workspace's index path, and a later open
        // follows that without asking again.
        await c.Call("onUnindexedSoltionDontIndexAsync");
        Settings.PartialLoad();
        Assert.Equal("Don't index", Settings.solutions[other].indexPathname);
        await c.Call("onSolutionClosedAsync");
        c.Clear();
        await c.Call("onSolutionOpenedAsync", other);
        Assert.DoesNotContain(c.Received, r => r.method == "unindexedSolutionPrompt" || r.method == "showDialog");
        await c.Call("onSearch", false, "");
        await c.WaitFor("pageMessage", a => ((string)a[0]!["message"]!).Contains("There is no index loaded"));
    }

    [Fact]
    public async Task DisablingDeletesTheIndexAndEnablingPromptsAgain()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        string index = await Recorded(root, root, indexes);
        await Open(c, root);
        c.Clear();
        // Disabling closes the index, removes its folder and records "Don't index" for the
        // workspace.
        await c.Call("onDisableSourceSearch");
        await Status(c, "No index");
        // The folder is polled every 50 ms for up to 10 seconds, because it can still exist after
        // the status has changed.
        for (DateTime end = DateTime.UtcNow.AddSeconds(10); Directory.Exists(index); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end);
        await c.WaitFor("showMessageBox");
        Settings.PartialLoad();
        Assert.Equal("Don't index", Settings.solutions[root].indexPathname);

        // Enabling treats the workspace as unindexed again, so the prompt comes back and the new
        // index gets the default name.
        await c.Call("onEnableSourceSearch");
        await c.WaitFor("unindexedSolutionPrompt");
        await c.Call("onUnindexedSolutionCreateAsync");
        await c.WaitFor("showDialog", a => (string)a[0]!["form"]!["Name"]! == "IndexProperties");
        await c.Event("okButton", "click");
        await Status(c, "Ready");
        Assert.Equal(Path.Combine(indexes, root.TrimStart('/').Replace('/', '_') + ".idx"), Settings.solutions[root].indexPathname);
    }

    /// <summary>
    /// Makes a separate temporary folder holding one file, for use as an extra root or as the
    /// source of a secondary index.
    /// </summary>
    private static string Folder(string file, string text)
    {
        string folder = Directory.CreateTempSubdirectory("ijws").FullName;
        File.WriteAllText(Path.Combine(folder, file), text);
        return folder;
    }

    [Fact]
    public async Task SecondaryIndexesOpenCreateCloseAndStayWithTheWorkspace()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        await Recorded(root, root, indexes);
        string second = await Recorded(null, Folder("d.cs", "int delta;"), indexes, "second.idx");
        await Open(c, root);
        await c.Call("onOpenSecondaryIndex");
        await c.WaitFor("showDialog", a => (string)a[0]!["form"]!["Name"]! == "OpenIndex");
        // Browsing to the open index selects it, and it can't be opened again.
        await c.Event("indexesListView", "change", new() { ["indexesListView"] = "1" });
        c.Answer("folder", Settings.solutions[root].indexPathname);
        await c.Event("browseButton", "click");
        // Reads the enabled flag from the last updateEnabled message sent to the OK button.
        Assert.False((bool)c.Received.Last(r => r.method == "IDialogView.updateEnabled" && (string)r.args[0]!["id"]! == c.ControlId("okButton")).args[0]!["enabled"]!);
        await c.Event("indexesListView", "change", new() { ["indexesListView"] = "1" });
        await c.Event("okButton", "click");
        await HitsBecome(c, "delta", 1);
        Assert.Equal(second, Settings.getSecondaryIndexes(root).Single().properties.indexPathname);

        await c.Call("onOpenSecondaryIndex");
        await c.Event("createIndexButton", "click");
        await c.WaitFor("showDialog", a => (string)a[0]!["form"]!["Name"]! == "IndexProperties");
        // The values travel with the click, so the name and the new root need no separate change
        // events.
        await c.Event("okButton", "click", new() { ["nameTextBox"] = "third.idx", ["rootsEdit"] = Folder("e.cs", "int epsilon;") });
        await HitsBecome(c, "epsilon", 1);
        c.Clear();
        await c.Call("onIndexMenuRequest", "onCloseSecondaryIndex");
        JToken menu = await c.WaitFor("showSecondaryIndexMenu");
        // The close menu lists only the secondary indexes, by file name, in the order they were
        // added.
        Assert.Equal(new[] { "second.idx", "third.idx" }, menu.SelectTokens("$..Item2").Select(t => (string)t!));

        await c.Call("onSolutionClosedAsync");
        await Open(c, root);
        Assert.Equal(3, Program.index.numIndexes());
        // Index 1 is second.idx. Closing it also removes it from the workspace's saved secondary
        // list, which leaves third.idx.
        await c.Call("onCloseSecondaryIndex", 1);
        Assert.Equal(2, Program.index.numIndexes());
        Assert.Equal(0, await Hits(c, "delta"));
        Assert.Equal("third.idx", Path.GetFileName(Settings.getSecondaryIndexes(root).Single().properties.indexPathname));
    }

    [Fact]
    public async Task IndexPropertiesChangeRootsPatternsMappingAndReadOnly()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        string index = await Recorded(root, root, indexes);
        await Open(c, root);
        await c.Call("onIndexMenuRequest", "onIndexProperties");
        await c.WaitFor("showDialog", a => (string)a[0]!["form"]!["Name"]! == "IndexPropertiesFull");
        string other = Folder("d.cs", "int delta;");
        // One OK click sets two roots, excludes *.txt and sets an index prefix of the root and a
        // results prefix of "R:". The "R:" must then appear in the results sent to the client.
        await c.Event("okButton", "click", new()
        {
            ["rootsEdit"] = root + "\n" + other + "\n",
            ["exclusionsEdit"] = "*.txt",
            ["indexPrefixTextBox"] = root,
            ["resultsPrefixTextBox"] = "R:",
        });
        await HitsBecome(c, "delta", 1);
        // With *.txt excluded, notes.txt drops out and alpha falls from two hits to one.
        await HitsBecome(c, "alpha", 1);
        Assert.Contains("R:", c.Received.Last(r => r.method == "addResults").args.ToString());
        Assert.Equal(new[] { root, other }, File.ReadAllLines(Path.Combine(index, "roots.txt")));
        Settings.PartialLoad();
        Assert.Equal(("R:", false), (Settings.solutions[root].resultsPrefix, Settings.solutions[root].isReadOnly));

        await c.Call("onIndexProperties", 0);
        // Switching index 0 to read-only takes effect on the open index and is saved, and its
        // contents stay searchable.
        await c.Event("okButton", "click", new() { ["readOnlyRadioButton"] = "true", ["readWriteRadioButton"] = "false" });
        Assert.True(Program.index.getIndex(0).isReadOnly());
        Settings.PartialLoad();
        Assert.True(Settings.solutions[root].isReadOnly);
        Assert.Equal(1, await Hits(c, "delta"));
    }

    /// <summary>
    /// The indexes list of the last dialog shown.
    /// </summary>
    private static JToken ListView(RpcTestClient c) => c.Received.Last(r => r.method == "showDialog").args.SelectTokens("$..Controls[?(@.Name == 'indexesListView')]").First();

    /// <summary>
    /// The rows of the shown indexes list as the client last got them.
    /// </summary>
    private static List<string[]> Rows(RpcTestClient c)
    {
        (string method, JToken args) = c.Received.Last(r => r.method == "showDialog" || r.method == "IDialogView.updateListViewItems");
        JToken list = method == "showDialog" ? ListView(c) : args[0]!["listView"]!;
        return list["Items"]!.ToObject<List<string[]>>()!;
    }

    private static async Task Act(RpcTestClient c, string row, string button)
    {
        await c.Event("indexesListView", "change", new() { ["indexesListView"] = row });
        await c.Event(button, "click");
    }

    [Fact]
    public async Task ManageIndexesListsFiltersRenamesMovesRecreatesDeletesAndCreates()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        await Recorded(root, root, indexes, "a.idx");
        await Recorded(null, root, indexes, "b.idx");
        string cIndex = await Recorded(null, root, indexes, "c.idx");
        await Open(c, root);
        await c.Call("onManageIndexes");
        Assert.Equal("Details", (string)ListView(c)["View"]!);
        // The first row is a.idx: its folder, its name, "Yes", and the root in each of the last
        // two columns.
        Assert.Equal(new[] { indexes, "a.idx", "Yes", root, root }, Rows(c)[0]);
        Assert.Equal(3, Rows(c).Count);

        // The filter ignores case, so C.IDX leaves only c.idx, which is row 0 of the filtered
        // view.
        await c.Event("filterTextBox", "change", new() { ["filterTextBox"] = "C.IDX" });
        Assert.Equal("c.idx", Rows(c).Single()[Settings.I_NAME]);
        // The queued Yes answers the delete confirmation.
        c.Answer("messagebox", "Yes");
        await Act(c, "0", "deleteIndexButton");
        Assert.False(Directory.Exists(cIndex));
        await c.Event("filterTextBox", "change", new() { ["filterTextBox"] = "" });
        Assert.Equal(new[] { "a.idx", "b.idx" }, Rows(c).Select(r => r[Settings.I_NAME]));

        // With no name queued for the input, the rename leaves a.idx where it is.
        await Act(c, "0", "renameIndexButton");
        Assert.Equal(0, Program.index.findIndex(Path.Combine(indexes, "a.idx")));
        c.Answer("input", "a2.idx");
        await Act(c, "0", "renameIndexButton");
        string a2 = Path.Combine(indexes, "a2.idx");
        // Renaming the open index updates both the workspace record and the loaded composite,
        // which still has it at position 0.
        Assert.Equal(a2, Settings.solutions[root].indexPathname);
        Assert.Equal(0, Program.index.findIndex(a2));
        string moveTo = Directory.CreateTempSubdirectory("ijmove").FullName;
        c.Answer("folder", moveTo);
        await Act(c, "1", "moveIndexButton");
        // Moving b.idx updates the known index list in place and carries the folder with its
        // roots.txt to the new location.
        Assert.Equal(new[] { a2, Path.Combine(moveTo, "b.idx") }, Settings.allIndexes);
        Assert.True(File.Exists(Path.Combine(moveTo, "b.idx", "roots.txt")));
        // Recreating the open a2.idx leaves no _index folder at this point, but keeps the index
        // loaded at position 0.
        await Act(c, "0", "recreateIndexButton");
        Assert.False(Directory.Exists(Path.Combine(a2, "_index")));
        Assert.Equal(0, Program.index.findIndex(a2));

        await c.Event("createIndexButton", "click");
        // Creating an index from Manage indexes returns to the ManageIndex dialog with the new
        // index selected.
        await c.Event("okButton", "click", new() { ["nameTextBox"] = "new.idx", ["rootsEdit"] = root });
        JToken shown = c.Received.Last(r => r.method == "showDialog").args;
        Assert.Equal("ManageIndex", (string)shown[0]!["form"]!["Name"]!);
        Assert.Equal("new.idx", Rows(c)[(int)shown.SelectTokens("$..Controls[?(@.Name == 'indexesListView')]").First()["SelectedIndices"]![0]!][Settings.I_NAME]);

        await c.CloseDialog();
        await c.Call("onSolutionClosedAsync");
        await Open(c, root);
        // After reopening, the renamed and recreated index still finds alpha in a.cs and
        // notes.txt.
        Assert.Equal(2, await Hits(c, "alpha"));
    }

    [Fact]
    public async Task ASecondProcessGetsTheIndexReadOnlyAndTakesItOverWhenFreed()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        string index = await Recorded(root, root, indexes);
        StatusRecorder recorder = new StatusRecorder();
        Index first = new Index();
        // This Index opens and holds the folder first, so the program's own open of it has to fall
        // back to read-only.
        await first.InitAsync(recorder, new SolutionIndex(index, false, "", ""), WriterMode.None);
        recorder.waitReady();
        await Open(c, root);
        Assert.True(Program.index.getIndex(0).openedReadOnly());
        Assert.Equal(2, await Hits(c, "alpha"));
        await c.Call("onIndexRefreshAllFiles", 0);
        // A refresh on the read-only index is refused with a message box that mentions read-only.
        Assert.Contains("read-only", (await c.WaitFor("showMessageBox")).ToString());

        // Once the first holder closes, the program takes the index over and indexes the new file.
        first.closeSearcher();
        File.WriteAllText(Path.Combine(root, "new.cs"), "int fresh;");
        await HitsBecome(c, "fresh", 1);
        Assert.False(Program.index.getIndex(0).isReadOnly());
    }

    [Fact]
    public async Task TheIndexDialogsCheckRootsAndNamesEditRootsAndBrowseForIndexes()
    {
        using RpcTestClient c = new RpcTestClient();
        (string root, string indexes) = Sources();
        string existing = await Recorded(null, root, indexes, "old.idx");
        // With the known list emptied, old.idx exists only as a folder on disk, yet naming a new
        // index old.idx is still refused.
        Settings.allIndexes.Clear();
        Settings.Save();
        await c.Call("onSolutionOpenedAsync", root);
        await c.Call("onUnindexedSolutionCreateAsync");
        string box = c.ControlId("rootsEdit");
        // Clicks OK with the given values, expects one message box and no close, and returns that
        // box's arguments as text.
        async Task<string> refused(Dictionary<string, string> values)
        {
            int before = c.Received.Count;
            await c.Event("okButton", "click", values);
            Assert.DoesNotContain(c.Received.Skip(before), r => r.method == "IDialogView.close");
            return c.Received.Skip(before).Single(r => r.method.StartsWith("showMessageBox")).args.ToString();
        }
        // Whitespace and blank lines count as no roots at all.
        Assert.Contains("at least one", await refused(new() { ["rootsEdit"] = " \r\n" }));
        Assert.Contains("doesn't exist", await refused(new() { ["rootsEdit"] = root + "\r\n/no/such/folder" }));
        Assert.Contains("already exists", await refused(new() { ["rootsEdit"] = root, ["nameTextBox"] = "old.idx" }));

        string other = Folder("d.cs", "int delta;");
        c.Answer("folder", other);
        await c.Event("rootBrowseButton", "click");
        // Browsing for a root appends it as a new line, and the text comes back with CR LF line
        // ends.
        Assert.Equal(root + "\r\n" + other + "\r\n", (string)c.Received.Last(r => r.method == "IDialogView.updateText").args[0]!["text"]!);
        // Puts the caret at the start of the second line: the length of other plus one for the
        // newline, so a 20-character path gives 21.
        string caret = (other.Length + 1).ToString();
        // The box text and its selection go with the click; the selection is keyed as the box id
        // plus ".sel" and holds start and end.
        await c.Call("onJSEvent", c.ControlId("rootDeleteButton"), "click", new Dictionary<string, string> { [box] = other + "\n" + root + "\n", [box + ".sel"] = caret + "," + caret });
        // Delete removes the line holding the caret, which is the root, and leaves only other.
        Assert.Equal(other + "\r\n", (string)c.Received.Last(r => r.method == "IDialogView.updateText").args[0]!["text"]!);
        // The name and location are sent with extra spaces, and the dialog is expected to trim
        // them.
        await c.Event("okButton", "click", new() { ["nameTextBox"] = " new.idx ", ["locationTextBox"] = indexes + " " });
        await Status(c, "Ready");
        Assert.Equal(new[] { other }, File.ReadAllLines(Path.Combine(indexes, "new.idx", "roots.txt")));
        Assert.Equal(1, await Hits(c, "delta"));

        await c.Call("onManageIndexes");
        c.Answer("folder", root);
        await c.Event("browseButton", "click");
        // Browsing to a plain source folder is refused because it is not an index.
        Assert.Contains("is not a", c.Received.Last(r => r.method.StartsWith("showMessageBox")).args.ToString());
        c.Answer("folder", existing);
        // Browsing to an existing index adds it even though the filter is "zzz": both indexes
        // show, and the added one, row 1, is selected.
        await c.Event("browseButton", "click", new() { ["filterTextBox"] = "zzz" });
        Assert.Equal(new[] { "new.idx", "old.idx" }, Rows(c).Select(r => r[Settings.I_NAME]));
        Assert.Equal(new[] { 1 }, c.Received.Last(r => r.method == "IDialogView.updateListViewItems").args[0]!["listView"]!["SelectedIndices"]!.ToObject<int[]>());
    }
}
