/*
 * Static hub between dialog and message code and the client host, and SetHost must run before
 * anything that uses host. ShowModalDialog rewords "__solution__" for the client, wires the
 * callback, and shows the form through the host. It then registers the form and every descendant
 * in controls and parentFormId, which DialogController reads to route client events and clears on
 * close. The message, input, folder and IDE helpers forward to the host's service objects.
 */
using ESSInterfaces;

namespace PelneLin
{
    class Utils : CoreUtils
    {
        /// <summary>
        /// Starts as null and is set by SetHost.
        /// </summary>
        internal static IHost host = null!;
        internal static DialogController dialogController = new DialogController();
        internal static CrashController crashController = new CrashController();

        public static void SetHost(IHost host_)
        {
            host = host_;
        }

        public static void ShowModalDialog(TrialReminder t)
        {
            // The "vs" client gets the reminder form; any other client gets a message, so 1 day
            // reads "1 free trial day left." and 0 days adds a line saying a license is needed.
            if (Program.clientKind == "vs")
            {
                ShowModalDialog((Form)t);
            }
            else
            {
                string text = $"PelneLin: You have {t.days} free trial day{ (t.days == 1 ? "" : "s") } left.";
                if (t.days == 0)
                {
                    text += $"\nYou must buy a license to continue.";
                }
                Utils.MessageBox_Show(text);
            }
        }

        /// <summary>
        /// Implement FromDocument.showModalDialog
        /// </summary>
        public static void ShowModalDialog(Form form)
        {
            // Passes a no-op callback, so the form still has a callback set.
            ShowModalDialog(form, async () => { });
        }

        /// <summary>
        /// Implement FromDocument.showModalDialog
        /// </summary>
        public static void ShowModalDialog(Form form, Func<Task> callback)
        {
            // The dialog result is discarded, and the callback runs on any close.
            ShowModalDialog(form, async (DialogResult unused) => { await callback(); });
        }

        /// <summary>
        /// Call `callback` if form.DialogResult is OK on close
        /// </summary>
        public static void ShowModalDialog_OnOK(Form form, Func<Task> callback)
        {
            ShowModalDialog(form, async (DialogResult result) =>
            {
                if (result == DialogResult.OK)
                {
                    await callback();
                }
            });
        }

        public const string SolutionPlaceholder = "__solution__";

        /// <summary>
        /// "__solution__" becomes "solution" for the "vs" client and "workspace" otherwise; null or
        /// empty text is returned as is.
        /// </summary>
        public static string ForClient(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return text.Replace(SolutionPlaceholder, Program.clientKind == "vs" ? "solution" : "workspace");
        }

        private static void wordForClient(Control control)
        {
            // Combo items are rewritten in place, text boxes keep their Text, other controls have
            // their Text rewritten, and children are visited recursively.
            if (control is ComboBox comboBox)
            {
                for (int i = 0; i < comboBox.Items.items.Count; ++i)
                {
                    comboBox.Items.items[i] = ForClient(comboBox.Items.items[i]);
                }
            }
            else if (!(control is TextBox))
            {
                control.Text = ForClient(control.Text);
            }
            foreach (Control childControl in control.Controls)
            {
                wordForClient(childControl);
            }
        }

        /// <summary>
        /// Implement FromDocument.showModalDialog
        /// </summary>
        public static void ShowModalDialog(Form form, Func<DialogResult, Task>? callback)
        {
            // Wording is rewritten before the form is initialised and shown, so the shown text
            // already says solution or workspace.
            wordForClient(form);
            form.completeInit(host.DialogView);
            if (callback != null)
            {
                // An exception from the callback is caught and shown as a non-fatal crash dialog
                // rather than thrown on.
                form.setCallback(async (DialogResult result) =>
                {
                    try
                    {
                        await callback(result);
                    }
                    catch (Exception exception)
                    {
                        CrashDialog.ShowCrashDialog_NonFatal(exception);
                    }
                });
            }
            host.Dialogs.ShowDialog(form);
            // The form and its descendants enter the registries only after the host has been asked
            // to show the form.
            addControl(form, form.Id);
            form.updateView();
        }
        /// <summary>
        /// controls maps each registered id to its control, and parentFormId maps each descendant's
        /// id to its form's id.
        /// </summary>
        public static Dictionary<int, Control> controls = new Dictionary<int, Control>();
        public static Dictionary<int, int> parentFormId = new Dictionary<int, int>();
        private static void addControl(Control control, int formId)
        {
            controls[control.Id] = control;
            foreach (Control childControl in control.Controls)
            {
                addControl(childControl, formId);
            }
            // The form itself is left out of parentFormId, and every descendant at any depth maps
            // straight to the form id passed down.
            if (control.Id != formId)
            {
                parentFormId[control.Id] = formId;
            }
        }

        public static async Task SaveSettingsAsync()
        {
            bool retry = false;
            // Saving repeats while the user picks Retry in the error prompt; any other answer ends
            // the loop without throwing.
            do
            {
                retry = false;
                try
                {
                    Settings.Save();
                }
                catch (Exception e)
                {
                    retry = await MessageBox_ShowAsync("Error saving settings to " + Settings.settingsPathname + "\r\n\r\n" + e.Message, "Retry?", "", MessageBoxButtons.RetryCancel, MessageBoxIcon.Question) == DialogResult.Retry;
                }
            } while (retry);
        }

        public static void MessageBox_Show(string message)
        {
            MessageBox_Show(message, "", "", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static void MessageBox_Show(string message, string title)
        {
            MessageBox_Show(message, "", "", title, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static void MessageBox_Show(string message, MessageBoxIcon icon)
        {
            MessageBox_Show(message, "", "", Constants.ESS, MessageBoxButtons.OK, icon);
        }

        public static void MessageBox_Show(string message, string title, MessageBoxButtons buttons)
        {
            MessageBox_Show(message, "", "", title, buttons, MessageBoxIcon.None);
        }

        public static void MessageBox_Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            MessageBox_Show(message, "", "", title, buttons, icon);
        }

        public static void MessageBox_Show(string message, string vsMessage, string consoleMessage, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            MessageBox_Show(message, vsMessage, consoleMessage, Constants.ESS, buttons, icon);
        }

        public static void MessageBox_Show(string message, string vsMessage, string consoleMessage, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Shows a notification through the host without waiting for any reply.
            host.Messages.Notify(ForClient(message), title, icon);
        }

        public static async Task<DialogResult> MessageBox_ShowAsync(string message, string vsMessage, string consoleMessage, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return await MessageBox_ShowAsync(message, vsMessage, consoleMessage, Constants.ESS, buttons, icon);
        }

        public static async Task<DialogResult> MessageBox_ShowAsync(string message, string vsMessage, string consoleMessage, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            string message_ = message;
            // vsMessage, when present, is appended to the main message after a blank line.
            if (!string.IsNullOrEmpty(vsMessage))
            {
                message_ += "\r\n\r\n" + vsMessage;
            }
            return await MessageBox_ShowAsync(message_, title, buttons, icon);
        }

        // Analogous to win32 MessageBox call.	Need this rather than standard MessageBox as can select different buttons etc
        public static async Task<DialogResult> MessageBox_ShowAsync(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // The host's reply is the DialogResult returned; only the message is reworded, not the
            // title.
            return await host.Messages.ShowAsync(ForClient(message), title, buttons, icon);
        }


        /// <returns> empty if user hits cancel </returns>
        public static async Task<string> InputBox_ShowAsync(string prompt, string title, string value, string invalidChars)
        {
            // A null reply from the host becomes an empty string.
            return await host.Prompts.InputBoxAsync(prompt, title, value, invalidChars) ?? "";
        }

        public static void openExternal(string url)
        {
            host.Ide.openExternal(url);
        }

        public static void createTerminal(string folder)
        {
            host.Ide.createTerminal(folder);
        }

        public static void revealFileInOS(string pathname)
        {
            host.Ide.revealFileInOS(pathname);
        }

        public static void copyToClipboard(string s)
        {
            host.Ide.copyToClipboard(s);
        }

        public static void PaintDialogBackground(object? sender, PaintEventArgs? e)
        {
        }

    }

    // Stubs for UI controls
    public class FormWithSensibleFont : Form
    {
    }

    /// <summary>
    /// Shows a folder browser dialog via the host, maintaining API compatibility with the VS .NET FolderBrowserDialog
    /// </summary>
    public class FolderBrowser2
    {
        /// <summary>
        /// Holds the starting folder before ShowDialog, and the chosen folder after an OK result.
        /// </summary>
        public string DirectoryPath = "";
        public string Title = "";

        // Updates DirectoryPath if user does something other than Cancel
        // Returns value indicating what the user did
        // The passed `window` parameter is ignored (for API compatibility with VS .NET).
        public async Task<DialogResult> ShowDialog(object? unusedWindow)
        {
            string newDirectoryPath = await Utils.host.Prompts.FolderBrowserAsync(DirectoryPath, Title);
            // An empty reply counts as Cancel and leaves DirectoryPath unchanged; any other reply
            // is stored and gives OK.
            if (newDirectoryPath != "")
            {
                DirectoryPath = newDirectoryPath;
                return DialogResult.OK;
            }
            return DialogResult.Cancel;
        }
    }
}
