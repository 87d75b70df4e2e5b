/*
 * Implements the dialog, progress, crash and IDE interfaces by turning each call into a message
 * sent through a shared RpcSender. Every method passes a message name and, when it has arguments,
 * an anonymous object whose property names become the payload fields. Calls without arguments use
 * the Send overload that takes only a name. The classes keep no state beyond the sender given at
 * construction, so ordering and delivery depend on the sender.
 */
using ESSInterfaces;

namespace PelneLin
{
    internal sealed class RpcDialogView : ESSInterfaces.IDialogView
    {
        /// <summary>
        /// The same sender may be passed to all four adapters. Nothing here checks it for null, so
        /// a null sender only throws NullReferenceException on the first method call, not in the
        /// constructor.
        /// </summary>
        private readonly RpcSender _sender;

        public RpcDialogView(RpcSender sender)
        {
            _sender = sender;
        }

        /// <summary>
        /// Dialog messages carry the prefix "IDialogView.", unlike the unprefixed progress, crash
        /// and IDE names later in this file.
        /// </summary>
        public void updateVisible(int id, bool visible)
            => _sender.Send("IDialogView.updateVisible", new { id = id, visible = visible });
        public void updateEnabled(int id, bool enabled)
            => _sender.Send("IDialogView.updateEnabled", new { id = id, enabled = enabled });
        public void updateChecked(int id, bool checked_)
            => _sender.Send("IDialogView.updateChecked", new { id = id, @checked = checked_ });
        public void updateReadOnly(int id, bool readOnly)
            => _sender.Send("IDialogView.updateReadOnly", new { id = id, readOnly = readOnly });
        public void updateSelectedIndex(int id, int selectedIndex)
            => _sender.Send("IDialogView.updateSelectedIndex", new { id = id, selectedIndex = selectedIndex });
        public void updateLinkVisited(int id, bool visited)
            => _sender.Send("IDialogView.updateLinkVisited", new { id = id, visited = visited });
        public void updateSelection(int id, int start, int end)
            => _sender.Send("IDialogView.updateSelection", new { id = id, start = start, end = end });
        public void updateText(int id, string text)
            => _sender.Send("IDialogView.updateText", new { id = id, text = text });
        /// <summary>
        /// listView and comboBox are typed object, so whatever the caller passes goes into the
        /// payload without being inspected or changed here.
        /// </summary>
        public void updateListViewItems(int id, object listView)
            => _sender.Send("IDialogView.updateListViewItems", new { id = id, listView = listView });
        public void updateComboBoxItems(int id, object comboBox)
            => _sender.Send("IDialogView.updateComboBoxItems", new { id = id, comboBox = comboBox });
        public void focus(int id)
            => _sender.Send("IDialogView.focus", new { id = id });
        /// <summary>
        /// close takes no arguments, so no payload object is built.
        /// </summary>
        public void close()
            => _sender.Send("IDialogView.close");
    }

    internal sealed class RpcProgressView : IProgressView
    {
        private readonly RpcSender _sender;

        public RpcProgressView(RpcSender sender)
        {
            _sender = sender;
        }

        public void Begin(string title)
            => _sender.Send("progressBegin", new { title = title });
        /// <summary>
        /// percent is forwarded as given with no clamping, so a caller reporting 150 sends 150.
        /// </summary>
        public void Report(int percent, string message)
            => _sender.Send("progressReport", new { percent = percent, message = message });
        public void End()
            => _sender.Send("progressEnd");
    }

    internal sealed class RpcCrashView : ICrashView
    {
        private readonly RpcSender _sender;

        public RpcCrashView(RpcSender sender)
        {
            _sender = sender;
        }

        public void ShowEmergencyStopWarning()
            => _sender.Send("showEmergencyStopWarning");

        public void SetClientEmergencyStop(bool value)
            => _sender.Send("setClientEmergencyStop", new { value = value });
    }

    internal sealed class RpcIdeController : ESSInterfaces.IIdeController
    {
        private readonly RpcSender _sender;

        public RpcIdeController(RpcSender sender)
        {
            _sender = sender;
        }

        /// <summary>
        /// The anonymous object's property names repeat the parameter names. Renaming a parameter
        /// leaves the message unchanged, but renaming a property changes the field the receiver
        /// sees.
        /// </summary>
        public void openFileInIde(
            string pathname,
            int lineNumber,
            int hitStartChar,
            int hitLength,
            string context,
            int hitStartInContext,
            bool keepTab,
            bool takeFocus)
            => _sender.Send("openFileInIde", new
            {
                pathname = pathname,
                lineNumber = lineNumber,
                hitStartChar = hitStartChar,
                hitLength = hitLength,
                context = context,
                hitStartInContext = hitStartInContext,
                keepTab = keepTab,
                takeFocus = takeFocus,
            });

        public void unindexedSolutionPrompt(string solutionName, string style)
            => _sender.Send("unindexedSolutionPrompt", new { solutionName = solutionName, style = style });
        /// <summary>
        /// url is passed through as given, without any check on its form.
        /// </summary>
        public void openExternal(string url)
            => _sender.Send("openExternal", new { url = url });
        public void createTerminal(string folder)
            => _sender.Send("createTerminal", new { folder = folder });

        public void revealFileInOS(string pathname)
            => _sender.Send("revealFileInOS", new { pathname = pathname });

        public void copyToClipboard(string text)
            => _sender.Send("copyToClipboard", new { text = text });
    }
}
