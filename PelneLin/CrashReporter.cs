using System.Diagnostics;
using ESSInterfaces;

namespace PelneLin
{
    /// <summary>
    /// The back end's crash reporter. It shows the crash dialog (one at a time; a crash while one is
    /// open is only logged) and keeps the emergency stop, which refuses further operations until
    /// the user re-enables PelneLin. Dialogs are shown on the program's UI context, whatever thread
    /// crashed.
    /// </summary>
    public class CrashReporter : ICrashReporter
    {
        private volatile bool _emergencyStop;
        private int _dialogsOpen;

        public bool isEmergencyStopped()
        {
            return _emergencyStop;
        }

        /// <summary>
        /// Stops PelneLin for this session and tells the client.
        /// </summary>
        public void SetEmergencyStop(bool clientOrigin)
        {
            Program._log.Warn("Emergency stop" + (clientOrigin ? " after a client crash" : ""));
            _emergencyStop = true;
            Utils.host.Crash.SetClientEmergencyStop(true);
        }

        /// <summary>
        /// True, after warning the user, when the emergency stop refuses the operation.
        /// </summary>
        public bool emergencyStopWithWarning(OnWarning onWarning)
        {
            if (!_emergencyStop)
            {
                return false;
            }
            Program._log.Info("Refused by the emergency stop (" + onWarning + ")");
            Utils.host.Crash.ShowEmergencyStopWarning();
            return true;
        }

        public void reEnable()
        {
            _emergencyStop = false;
            Utils.host.Crash.SetClientEmergencyStop(false);
        }

        public bool ShowCrashDialog_Fatal(Exception e)
        {
            Program._log.Fatal("Fatal crash", e);
            return show(e, false);
        }

        public bool ShowCrashDialog_NonFatal(Exception e)
        {
            Program._log.Error("Crash", e);
            return show(e, false);
        }

        public void ShowCrashDialog_Client(Exception e, bool isFatal)
        {
            Program._log.Error("Client crash (" + (isFatal ? "fatal" : "non-fatal") + ")", e);
            show(e, true);
        }

        /// <summary>
        /// The indexer's exception: Ignore (or closing the dialog) goes on indexing, Disable sets
        /// the emergency stop, which the indexer waits behind until Re-enable, Crash shows the
        /// crash dialog and stops it.
        /// </summary>
        public void ShowCrashDialog_Indexer(Exception e, Action<bool> keepGoing)
        {
            Program._log.Error("Indexer exception", e);
            string threadName = Thread.CurrentThread.Name ?? "";
            StackTrace parentStack = new StackTrace();
            Program.synchronizationContext.Post(_ =>
            {
                IndexExceptionForm form = new IndexExceptionForm();
                form.errorDetailsTextBox.Text = CoreUtils.buildCrashDump(form, threadName, e, parentStack, "").Replace("\r", "").Replace("\n", "\r\n");
                Utils.ShowModalDialog(form, async (DialogResult result) =>
                {
                    if (result == DialogResult.Yes)
                    {
                        show(e, false);
                    }
                    else if (result == DialogResult.No)
                    {
                        SetEmergencyStop(false);
                    }
                    keepGoing(result != DialogResult.Yes);
                });
            }, null);
        }

        private bool show(Exception e, bool clientOrigin)
        {
            if (Interlocked.Increment(ref _dialogsOpen) > 1)
            {
                Interlocked.Decrement(ref _dialogsOpen);
                return false;
            }
            string threadName = Thread.CurrentThread.Name ?? "";
            StackTrace parentStack = new StackTrace();
            Program.synchronizationContext.Post(_ =>
            {
                try
                {
                    Utils.ShowModalDialog(new CrashDialog(this, e, parentStack, threadName, clientOrigin), async (DialogResult result) =>
                    {
                        Interlocked.Decrement(ref _dialogsOpen);
                    });
                }
                catch (Exception ex)
                {
                    Interlocked.Decrement(ref _dialogsOpen);
                    Program._log.Error("Could not show the crash dialog", ex);
                }
            }, null);
            return true;
        }
    }
}
