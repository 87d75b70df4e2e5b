/*
 * Defines option flags, crash-handling states and console helpers that print would-be message-box
 * text to standard error. Each MessageBox_Show variant shows no window and returns
 * DialogResult.Cancel, so callers that branch on the answer always take the cancel path.
 * SaveSettingsAsync reports a failed save through this same route.
 */
using System;
using System.Global;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelneLin
{
   /// <summary>
   /// Values are powers of two, so they combine as flags: Quiet|Watch gives 5.
   /// </summary>
   public enum SearchFormOptions:uint
   {
      None       =0
   ,  Quiet      =1
   ,  Server     =2
   ,  Watch      =4
   }; //end enum

   public enum OnCrash
   {
      Waiting
   ,  Retry
   ,  Exit
   }; //end enum

   class Utils:CoreUtils
   {
      public static async Task SaveSettingsAsync()
      {
         try
         {
            Settings.Save();
         }
         catch(Exception ex)
         {
             // "Retry?" fills the vsMessage parameter, which is never read, so only the path and
             // exception text reach standard error.
             MessageBox_Show("Error saving settings to "+Settings.settingsPathname+"\r\n\r\n"+ex.Message,"Retry?","",MessageBoxButtons.OK,MessageBoxIcon.Error);
         }
      }

      public static void ShowModalDialog(TrialReminder t)
      {
      }

      public static DialogResult MessageBox_Show(string message,string title,MessageBoxButtons buttons,MessageBoxIcon icon)
      {
         // The title is dropped here, and both extra messages are passed empty.
         return MessageBox_Show(message,"","",buttons,icon);
      }

      public static DialogResult MessageBox_Show(string message,string vsMessage,string consoleMessage,MessageBoxButtons buttons,MessageBoxIcon icon)
      {
        string fullMessage=message;

        // A non-empty console message is appended after a blank line: "A" and "B" print as
        // "A\r\n\r\nB".
        if(!string.IsNullOrEmpty(consoleMessage))
          fullMessage+="\r\n\r\n"+consoleMessage;

        Console.Error.WriteLine(fullMessage);

        return DialogResult.Cancel;
      }

      public static async Task<DialogResult> MessageBox_ShowAsync(string message,string vsMessage,string consoleMessage,MessageBoxButtons buttons,MessageBoxIcon icon)
      {
        return await MessageBox_ShowAsync(message,vsMessage,consoleMessage,Constants.ESS,buttons,icon);
      }

      public static async Task<DialogResult> MessageBox_ShowAsync(string message,string vsMessage,string consoleMessage,string title,MessageBoxButtons buttons,MessageBoxIcon icon)
      {
        string fullMessage=message;

        if(!string.IsNullOrEmpty(consoleMessage))
          fullMessage+="\r\n\r\n"+consoleMessage;

        Console.Error.WriteLine(fullMessage);

        return DialogResult.Cancel;
      }
   } //end class
} //end namespace
