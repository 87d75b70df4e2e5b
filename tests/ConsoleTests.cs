/*
 * Runs the console program's Main in the same process and checks its exit code, standard output
 * and standard error. The constructor points the static Settings at a fresh temporary folder with
 * an empty key, no trial days, an empty export format and no known indexes. Dispose restores the
 * index host and index list and deletes the folder. run puts the console writers back in a finally
 * block, so a failing Main still leaves later output uncaptured.
 */
namespace PelneLin.Tests;

/// <summary>
/// The console program run in-process, its standard output and error captured.
/// </summary>
public class ConsoleTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("PelneLinConsole").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the values in force before
    /// the constructor replaces them.
    /// </summary>
    private readonly IIndexHost savedHost = CoreUtils.indexHost;
    private readonly List<string> savedIndexes = Settings.allIndexes;

    public ConsoleTests()
    {
        Settings.settingsFolder = folder;
        Settings.settingsPathname = Path.Combine(folder, "settings.json");
        Settings.key = "";
        Settings.trialDays = new List<string>();
        Settings.exportFormat = "";
        Settings.allIndexes = new List<string>();
    }

    public void Dispose()
    {
        CoreUtils.indexHost = savedHost;
        Settings.allIndexes = savedIndexes;
        Directory.Delete(folder, true);
    }

    private static (int code, string output, string errors) run(params string[] args)
    {
        TextWriter stdout = Console.Out, stderr = Console.Error;
        var output = new StringWriter();
        var errors = new StringWriter();
        Console.SetOut(output);
        Console.SetError(errors);
        try
        {
            // Main's task is waited on through Result, so a fault in it surfaces as an
            // AggregateException instead of an exit code.
            return (System.Global.Program.Main(args).Result, output.ToString(), errors.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public void MissingIndexFolderIsReportedOnStandardError()
    {
        string missing = Path.Combine(folder, "none.idx");
        var (code, output, errors) = run(missing, "alpha");
        Assert.Equal(1, code);
        Assert.Equal("", output);
        Assert.Equal(missing + " is not an index.", errors.Trim());
    }

    [Fact]
    public void PrintsTheHitRowsInTheDefaultExportFormat()
    {
        using var engine = new EngineFixture();
        Settings.Save();
        var (code, output, errors) = run(engine.indexPathname, "epsilon");
        Assert.Equal("", errors);
        Assert.Equal(0, code);
        Assert.Equal(Path.Combine(engine.root, "sub") + "\\c.cs(1): delta epsilon" + Environment.NewLine, output);
        // Starting from the emptied list, the run records exactly one trial day.
        Assert.Single(Settings.trialDays);
    }

    [Fact]
    public void EndedTrialStopsTheSearch()
    {
        using var engine = new EngineFixture();
        // Fills the list with the TRIAL_DAYS days just before today, one to TRIAL_DAYS days back,
        // so the trial is already used up when the run starts.
        Settings.trialDays = Enumerable.Range(1, Settings.TRIAL_DAYS).Select(d => DateTime.Today.AddDays(-d).ToString("yyyy-MM-dd")).ToList();
        Settings.Save();
        var (code, output, errors) = run(engine.indexPathname, "epsilon");
        Assert.Equal(2, code);
        Assert.Equal("", output);
        Assert.Contains("trial has ended", errors);
    }
}
