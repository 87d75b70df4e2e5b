namespace PelneLin.Tests;

internal static class TestSettings
{
    /// <summary>
    /// Points the settings at a new empty folder and forgets the index lists and trial days that
    /// earlier tests left in memory.
    /// </summary>
    public static string UseTempFolder()
    {
        string folder = Directory.CreateTempSubdirectory("PelneLinTest").FullName;
        Settings.settingsFolder = folder;
        Settings.settingsPathname = Path.Combine(folder, "settings.json");
        Settings.allIndexes = new List<string>();
        Settings.solutions = new Dictionary<string, SolutionIndex>();
        Settings.secondaryIndexes = new Dictionary<string, List<SecondaryIndexEntry>>();
        Settings.trialDays = new List<string>();
        return folder;
    }
}
