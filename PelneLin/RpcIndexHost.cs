/*
 * Implements IIndexHost with no state of its own, delegating each member to CrashDialog or Utils;
 * emergency-stop status, crash dialogs, settings saves, message boxes and the trial reminder all
 * go through those static helpers.
 */
namespace PelneLin
{
    // This host provides callbacks from the shared library to the various apps
    internal sealed class RpcIndexHost : IIndexHost
    {
        public bool EmergencyStop => CrashDialog.emergencyStop;

        public bool ShowCrashDialog_Fatal(Exception e)
        {
            return CrashDialog.ShowCrashDialog_Fatal(e);
        }

        public void ShowCrashDialog_Indexer(Exception e, Action<bool> keepGoing)
        {
            CrashDialog.ShowCrashDialog_Indexer(e, keepGoing);
        }

        public Task SaveSettingsAsync()
        {
            return Utils.SaveSettingsAsync();
        }

        public void MessageBox_Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Utils.MessageBox_Show(message, title, buttons, icon);
        }

        public Task<DialogResult> MessageBox_ShowAsync(string message, string vsMessage, string consoleMessage, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Utils.MessageBox_ShowAsync(message, vsMessage, consoleMessage, buttons, icon);
        }

        public void ShowTrialReminder(int daysRemaining)
        {
            // Utils.ShowModalDialog shows a modal form for the "vs" client and a plain message for
            // any other client.
            Utils.ShowModalDialog(new TrialReminder(daysRemaining));
        }
    }
}
