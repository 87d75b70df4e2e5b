/*
 * Builds a small source tree on disk, indexes it and searches it through CompositeIndex to check
 * tokens, grep rows, hit text, suggestions and stale locations. EngineFixture writes the files,
 * creates the index if it is absent and opens it, waiting for READY when it is writable.
 * EngineTests shares one fixture through IClassFixture, so its tests must only read.
 * IndexLifeTests makes its own fixture because it writes files.
 */
using ESSInterfaces;

namespace PelneLin.Tests;

/// <summary>
/// Records an index's statuses and waits for them.
/// </summary>
public sealed class StatusRecorder : IIndexStatusListener
{
    public readonly List<SearchFormStatusText> statuses = new();

    public void setIndexStatus(string indexId, SearchFormStatusText whichText, int textArg1, int tipArg1, int tipArg2)
    {
        // The indexer thread adds statuses while waitReady reads them on the test thread, so both
        // sides lock the list.
        lock (statuses)
            statuses.Add(whichText);
    }

    public void updatePartialResultsWarning()
    {
    }

    public static void waitUntil(Func<bool> condition)
    {
        // Polls every 50 ms and fails the test after 20 seconds instead of hanging.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(50);
        }
    }

    public void waitReady()
    {
        waitUntil(() => { lock (statuses) return statuses.Count > 0 && statuses[^1] == SearchFormStatusText.READY; });
    }
}

/// <summary>
/// A folder of source files and an index built over it.
/// </summary>
public sealed class EngineFixture : IDisposable
{
    public readonly string folder = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
    public string root => Path.Combine(folder, "src");
    public string indexPathname => Path.Combine(folder, "test.idx");
    public readonly StatusRecorder recorder = new();
    public CompositeIndex index;

    public EngineFixture()
    {
        TestSettings.UseTempFolder();
        write("a.cs", "// Alpha comment mentions beta\nclass Alpha { string s = \"gamma delta\"; }\nint getValue(int x) { return x; }\nAlpha GetValue;\n");
        write("b.txt", "beta gamma\nfoo bar baz\n");
        write("sub/c.cs", "delta epsilon\ngamma  x delta\n");
        // Written as raw bytes; the engine tests expect a file:bin.dat search to find nothing in
        // it.
        File.WriteAllBytes(Path.Combine(root, "bin.dat"), new byte[] { 65, 0, 66 });
        index = new CompositeIndex(open(recorder));
    }

    public void write(string name, string text)
    {
        string pathname = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(pathname)!);
        File.WriteAllText(pathname, text);
    }

    public Index open(StatusRecorder listener)
    {
        // The index is created only when its folder is missing, so a later open reuses what the
        // first one built.
        if (!Directory.Exists(indexPathname))
            Index.createIndex(indexPathname, root, "").Wait();
        // Statuses then come straight from the indexer thread, in order.
        SynchronizationContext.SetSynchronizationContext(null);
        var index = new Index();
        index.InitAsync(listener, new SolutionIndex(indexPathname, false, "", ""), WriterMode.None).Wait();
        // Only a writable index is waited on for READY; a read-only one is returned as soon as it
        // opens.
        if (!index.isReadOnly())
            listener.waitReady();
        return index;
    }

    public ESSHitCollector search(string query, bool grep = false)
    {
        string warning = "";
        int records = 0;
        return index.compositeSearch(0, query, "", grep, ResultsSortOrder.ALPHABETICAL_BY_PATH, new ESSQueryParser(false, false, false, false), ref warning, ref records)!;
    }

    /// <summary>
    /// Each row as "file(line):hit text".
    /// </summary>
    public List<string> rows(ESSHitCollector hits)
    {
        var list = new List<string>();
        for (int i = 0; i < hits.length(); i++)
        {
            Result r = Searcher.buildVirtualItem(hits, i, 0, true, 1, false, new(), new());
            string hit = r.columnValues[Cols.HIT];
            list.Add(r.columnValues[Cols.FILE] + "(" + r.columnValues[Cols.LINE] + "):" + (hit == "" ? "" : hit.Substring(r.matchStartChar, r.matchEndChar - r.matchStartChar)));
        }
        return list;
    }

    public List<string> find(string query)
    {
        return rows(search(query));
    }

    public void Dispose()
    {
        index.stopIndexing();
        index.closeSearcher();
        Directory.Delete(folder, true);
    }
}

public class EngineTests : IClassFixture<EngineFixture>
{
    private readonly EngineFixture f;

    public EngineTests(EngineFixture fixture)
    {
        f = fixture;
    }

    [Fact]
    public void PunctuationIsATokenOfItsOwnAndBinaryFilesAreSkipped()
    {
        Assert.Equal(new[] { "a.cs(3):getValue(" }, f.find("getValue("));
        Assert.Equal(0, f.search("file:bin.dat").length());
        Assert.True(ESSQueryParser.containsFilter("x -ext:cs"));
        Assert.False(ESSQueryParser.containsFilter("x ext"));
    }

    [Fact]
    public void GrepRowsHoldALinesHits()
    {
        ESSHitCollector grep = f.search("gamma delta", grep: true);
        Assert.Equal(3, grep.length());
        Assert.Equal(5, grep.totalHitCount());
    }

    [Fact]
    public void AHitRunningPastItsLineEndsWithTheNewlineMarker()
    {
        Result across = Searcher.buildVirtualItem(f.search("\"gamma foo\""), 0, 0, true, 0, false, new(), new());
        Assert.Equal("beta gamma" + Constants.newlineMarker, across.columnValues[Cols.HIT]);
    }

    [Fact]
    public void SuggestionsComeFromTheFieldMostFrequentFirst()
    {
        List<string> suggest(string key, string field) => f.index.buildSuggestions(new SuggestRequest { suggestKey = key, suggestField = field }, new ManualResetEvent(false));
        // Each suggestion is the count, a space and the term. Both spellings of getValue occur
        // once, and ext counts the two .cs files, a.cs and sub/c.cs.
        Assert.Equal(new[] { "1 GetValue", "1 getValue" }, suggest("getv", ""));
        Assert.Equal(new[] { "2 .cs" }, suggest("c", "ext"));
        Assert.Equal(new[] { "1 sub" }, suggest("s", "dir"));
        f.index.closeSuggestThreadReader();
    }
}

public class IndexLifeTests
{
    [Fact]
    public void AChangedFileLosesItsLocation()
    {
        using var f = new EngineFixture();
        f.write("new.cs", "fresh words");
        // The new file reaches the index in the background, so the test waits until the file can
        // be found before it takes a result.
        StatusRecorder.waitUntil(() => f.find("fresh").Count == 1);
        ESSHitCollector before = f.search("fresh");
        f.write("new.cs", "changed words here");
        // Because the file is rewritten after the search, the earlier hit no longer has a
        // location.
        Assert.False(Searcher.buildVirtualItem(before, 0, 0, true, 0, false, new(), new()).hasLocation());
    }
}
