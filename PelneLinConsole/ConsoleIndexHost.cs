using System.Diagnostics;
using PelneLin;

namespace System.Global
{
   /// <summary>
   /// The console's callbacks from the shared core, over its Utils: everything is reported on
   /// standard error and nothing is shown.
   /// </summary>
   internal sealed class ConsoleIndexHost:IIndexHost
   {
      public bool EmergencyStop=>false;

      /// <summary>
      /// The crash report goes to the log and to standard error.
      /// </summary>
      public bool ShowCrashDialog_Fatal(Exception e)
      {
         CoreUtils.getLogger(typeof(ConsoleIndexHost)).Fatal("Fatal crash",e);
         Utils.MessageBox_Show(CoreUtils.buildCrashDump(this,Thread.CurrentThread.Name??"",e,new StackTrace(),""),Constants.ESS,MessageBoxButtons.OK,MessageBoxIcon.Error);
         return true;
      }

      /// <summary>
      /// Reported as a crash, and the indexer stops (the console takes no writer, so it runs
      /// none).
      /// </summary>
      public void ShowCrashDialog_Indexer(Exception e,Action<bool> keepGoing)
      {
         ShowCrashDialog_Fatal(e);
         keepGoing(false);
      }

      public Task SaveSettingsAsync()
      {
         return Utils.SaveSettingsAsync();
      }

      /// <summary>
      /// The console's Utils shows no dialogs, so the reminder shows nothing.
      /// </summary>
      public void ShowTrialReminder(int daysRemaining)
      {
         Utils.ShowModalDialog(new TrialReminder(daysRemaining));
      }
   } //end class
} //end namespace
