namespace PelneLin
{
    /// <summary>
    /// Reports crashes to the user and keeps the emergency stop; CrashDialog's static members go
    /// through the current one.
    /// </summary>
    public interface ICrashReporter
    {
        bool isEmergencyStopped();
        bool emergencyStopWithWarning(OnWarning onWarning);
        void reEnable();
        bool ShowCrashDialog_Fatal(Exception e);
        bool ShowCrashDialog_NonFatal(Exception e);
        void ShowCrashDialog_Indexer(Exception e, Action<bool> keepGoing);
        void ShowCrashDialog_Client(Exception e, bool isFatal);
    }

    /// <summary>
    /// A dialog with a list of indexes that can fill it again, selecting one index.
    /// </summary>
    public interface IListPopulator
    {
        void populateList(string? indexPathnameToSelect);
    }

    /// <summary>
    /// The answer of the indexer's exception dialog.
    /// </summary>
    public enum IndexExceptionFormResult
    {
        IEFR_Ignore,
        IEFR_Disable,
        IEFR_Crash,
    }
}
