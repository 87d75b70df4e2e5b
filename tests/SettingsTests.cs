/*
 * Tests for the static Settings store and licensing, with files written to a temporary folder.
 * They check that a partial load replaces the index lists while keeping the search options, that
 * trial days are counted once per day, and that empty or malformed license keys are refused. The
 * "Settings" collection keeps these tests from running in parallel with others that touch the same
 * static state.
 */
namespace PelneLin.Tests;

[Collection("Settings")]
public class SettingsTests : IDisposable
{
    private readonly string folder = TestSettings.UseTempFolder();

    public SettingsTests()
    {
        // Settings is static, so each test clears the key and trial days left by earlier tests.
        Settings.key = "";
        Settings.trialDays = new List<string>();
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Host stub: no emergency stop, crash dialogs decline, and saving writes straight through
    /// Settings.Save.
    /// </summary>
    private class FakeHost : IIndexHost
    {
        public bool EmergencyStop => false;
        public bool ShowCrashDialog_Fatal(Exception e) => false;
        public void ShowCrashDialog_Indexer(Exception e, Action<bool> keepGoing) => keepGoing(false);
        public Task SaveSettingsAsync()
        {
            Settings.Save();
            return Task.CompletedTask;
        }
        public void ShowTrialReminder(int daysRemaining) { }
    }

    [Fact]
    public void PartialLoadTakesTheFilesIndexesAndKeepsTheSearchOptions()
    {
        string solution = Path.Combine(folder, "app.sln");
        Settings.solutions = new() { [solution] = new SolutionIndex(Path.Combine(folder, "app.idx"), false, "", "") };
        Settings.getSecondaryIndexes(solution).Add(new SecondaryIndexEntry(solution, Path.Combine(folder, "lib.idx"), true, "/a", "/b"));
        Settings.ensureInAllIndexes(Path.Combine(folder, "app.idx"));
        Settings.isCaseSensitive = false;
        Settings.sortOrder = ResultsSortOrder.ALPHABETICAL_BY_FILENAME;
        Settings.Save();

        // This process changes its options; another process's lists are what the file holds.
        Settings.isCaseSensitive = true;
        Settings.sortOrder = ResultsSortOrder.REVERSE_ALPHABETICAL_BY_PATH;
        Settings.solutions = new();
        Settings.secondaryIndexes = new();
        Settings.allIndexes = new();
        // After this, the index lists should come from the file, while the options changed above
        // stay as they are.
        Settings.PartialLoad();

        Assert.True(Settings.isCaseSensitive);
        Assert.Equal(ResultsSortOrder.REVERSE_ALPHABETICAL_BY_PATH, Settings.sortOrder);
        Assert.Equal(Path.Combine(folder, "app.idx"), Settings.solutions[solution].indexPathname);
        // The lookup adds a trailing separator, so the test needs findSecondaryIndexEntry to match
        // it against the stored path, which has none.
        SecondaryIndexEntry? entry = Settings.findSecondaryIndexEntry(solution, Path.Combine(folder, "lib.idx") + Path.DirectorySeparatorChar);
        Assert.NotNull(entry);
        Assert.True(entry.properties.isReadOnly);
        Assert.Equal("/b", entry.properties.resultsPrefix);
        Assert.Single(Settings.allIndexes);

        // A full load brings back the saved options as well.
        Settings.Load();
        Assert.False(Settings.isCaseSensitive);
        Assert.Equal(ResultsSortOrder.ALPHABETICAL_BY_FILENAME, Settings.sortOrder);
    }

    /// <summary>
    /// Gives the days before today, newest first; with count 2 that is yesterday and the day
    /// before, as yyyy-MM-dd.
    /// </summary>
    private static List<string> pastDays(int count) =>
        Enumerable.Range(1, count).Select(d => DateTime.Today.AddDays(-d).ToString("yyyy-MM-dd")).ToList();

    [Fact]
    public void TrialCountsEachDayOnce()
    {
        CoreUtils.indexHost = new FakeHost();
        Settings.trialDays = pastDays(28);
        Settings.Save();

        Assert.True(Settings.checkTrialDays());
        // A second check on the same day must not add today again.
        Assert.True(Settings.checkTrialDays());
        Settings.trialDays.Clear();
        Settings.PartialLoad();
        // 28 past days plus today make 29, which shows today was saved only once.
        Assert.Equal(29, Settings.trialDays.Count);
    }

    [Fact]
    public void ReadLicenseRefusesEmptyAndMalformedKeys()
    {
        // errorMsg starts as "x" so the test can see that readLicense clears it for an empty key.
        string name = "", serial = "", errorMsg = "x";
        Assert.False(Licensing.readLicense("", ref name, ref serial, ref errorMsg));
        Assert.Equal("", errorMsg);

        Assert.False(Licensing.readLicense("Jane Doe|12345", ref name, ref serial, ref errorMsg));
        Assert.Contains("format", errorMsg);
    }
}
