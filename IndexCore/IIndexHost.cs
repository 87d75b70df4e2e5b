namespace PelneLin
{
    /// <summary>
    /// The callbacks from the shared core to the program that runs it. Each program installs its
    /// own at its start; the core calls nothing of a program but through this.
    /// </summary>
    public interface IIndexHost
    {
        bool EmergencyStop { get; }
        bool ShowCrashDialog_Fatal(Exception e);
        void ShowCrashDialog_Indexer(Exception e, Action<bool> keepGoing);
        Task SaveSettingsAsync();
        void ShowTrialReminder(int daysRemaining);
    }

    /// <summary>
    /// An index that can be searched (the type SearchHelper keeps).
    /// </summary>
    public interface IESSIndex
    {
    }
}
