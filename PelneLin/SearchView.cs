/*
 * Turns search-view calls into one-way JSON-RPC notifications to the remote client. Most calls go
 * through Page, which packs a command name and its arguments into a single "pageMessage"
 * notification using PageMessages.Format. Calls that carry structured data (results, fonts,
 * shortcut keys, colours, menus and export prompts) send an anonymous object under their own
 * method name. RpcSender does the actual sending and deals with send failures after the call has
 * already returned, so no method here waits for the client or sees an error.
 */
using System.Text.RegularExpressions;
using StreamJsonRpc;
using ESSInterfaces;

namespace PelneLin;

/// <summary>
/// ISearchView implementation that sends notifications as called to the remote client.
/// This can be called from any thread.
/// </summary>
class RpcSearchView : ISearchView
{
    /// <summary>
    /// Takes the method name and argument object of every outgoing notification; each public method
    /// ends in exactly one call to it.
    /// </summary>
    private readonly Action<string, object?> _send;

    /// <summary>
    /// Adapts an RpcSender to the send delegate, so production instances send over the JSON-RPC
    /// connection.
    /// </summary>
    public RpcSearchView(RpcSender sender)
        : this((method, argument) => sender.Send(method, argument))
    {
    }

    /// <summary>
    /// Lets a caller pass any delegate in place of an RpcSender and receive the same method names
    /// and payloads.
    /// </summary>
    internal RpcSearchView(Action<string, object?> send)
    {
        _send = send;
    }

    /// <summary>
    /// Every command sent through here arrives at the client under the single method name
    /// "pageMessage". The command and its arguments are combined into one message field, rather
    /// than each getting its own notification method.
    /// </summary>
    private void Page(string command, params object[] arguments)
    {
        _send("pageMessage", new
        {
            message = PageMessages.Format(command, arguments),
        });
    }

    public void addResults(int start, string[] results, bool replace, string newHitsStatus, int newNumHits)
    {
        _send("addResults", new
        {
            start = start,
            results = results,
            replace = replace,
            newHitsStatus = newHitsStatus,
            newNumHits = newNumHits,
        });
    }

    public void appendTab(string label)
    {
        Page("appendTab", label);
    }

    public void createTabs(int selectedTabNumber, List<Tuple<string, bool, bool>> tabs)
    {
        // The selected tab number is sent first, then one string per tab. For example, the tab
        // ("Main", true, false) is encoded as "LQ:Main", where Item2 picks L or U and Item3 picks
        // C or Q.
        Page("createTabs", new object[] { selectedTabNumber }.Concat(
            tabs.Select(tab => (tab.Item2 ? "L" : "U") + (tab.Item3 ? "C" : "Q") + ":" + tab.Item1)).ToArray());
    }

    public void focusQuery()
    {
        Page("focusQuery");
    }

    public void hideSuggestions()
    {
        Page("hideSuggestions");
    }

    public void initialUpdateComplete()
    {
        // Sends a null argument, so the client gets the notification with no payload.
        _send("initialUpdateComplete", null);
    }

    public void resetTabs()
    {
        Page("resetTabs");
    }

    public void selectResult(int resultIndex, bool scrollToTop)
    {
        Page("selectResult", resultIndex, scrollToTop);
    }

    public void scrollResults(int topIndex)
    {
        Page("scrollResults", topIndex);
    }

    public void selectTab(int tabNumber)
    {
        Page("selectTab", tabNumber);
    }

    public void setColumnWidths(int folderWidth, int fileWidth, int lineWidth)
    {
        Page("setColumnWidths", folderWidth, fileWidth, lineWidth);
    }

    public void setEditorFont(string fontfamily, int pointSize)
    {
        _send("setEditorFont", new
        {
            fontfamily = fontfamily,
            pointSize = pointSize,
        });
    }

    public void setHeaderMessage(string headerName, string message)
    {
        Page("setHeaderMessage", headerName, message);
    }

    public void setIndexStatus(string status, string tooltip)
    {
        Page("setIndexStatus", status, tooltip);
    }

    public void setLicensedTo(string text, bool isTrial)
    {
        Page("setLicensedTo", text, isTrial);
    }

    public void setMinimalMode(bool isMinimal)
    {
        Page("setMinimalMode", isMinimal);
    }

    public void setShortHitsText(string text)
    {
        Page("setShortHitsText", text);
    }
    public void setQuery(string query, int selectionStart, int selectionLength)
    {
        Page("setQuery", query, selectionStart, selectionLength);
    }

    public void setQueryHtml(string html)
    {
    }

    public void updateQueryHtml()
    {
        Page("updateQueryHtml");
    }

    public void setResultsMessage(string icon, string message1, string message2)
    {
        Page("setResultsMessage", icon, message1, message2);
    }

    public void setShortcutKeys(List<string[]> shortcuts)
    {
        _send("setShortcutKeys", new
        {
            shortcuts = shortcuts,
        });
    }

    public void setSortOrder(ResultsSortOrder sortOrder)
    {
        // A value named like REVERSE_ALPHABETICAL_BY_PATH gives the field "PATH" and the
        // direction "Descending"; one without REVERSE_ gives "Ascending".
        var split = sortOrder.ToString().Split("_BY_");
        // The field is the text between the first and second "_BY_", so every enum name must
        // contain "_BY_".
        var field = split[1];
        var direction = split[0].StartsWith("REVERSE") ? "Descending" : "Ascending";
        Page("setSortOrder", field, direction);
    }

    public void setSpinnerAndStopButton(bool isVisible)
    {
        Page("setSpinnerAndStopButton", isVisible);
    }

    public void setTabLabel(int tabNumber, string label)
    {
        Page("setTabLabel", tabNumber, label);
    }

    public void setUiState(Dictionary<string, Tuple<bool, bool>> states)
    {
        // Each entry becomes "key:bool:bool". For example, "stop" mapped to (true, false) is sent
        // as "stop:true:false".
        Page("setUiState", states.Select(pair =>
            pair.Key + ":" + (pair.Value.Item1 ? "true" : "false") + ":" + (pair.Value.Item2 ? "true" : "false")).ToArray());
    }

    public void setVerbosity(int newVerbosity)
    {
        Page("setVerbosity", newVerbosity);
    }

    public void setVsColours(Dictionary<string, string> colours)
    {
        _send("setVsColours", new
        {
            colours = colours,
        });
    }

    public void showSecondaryIndexMenu(List<Tuple<int, string, string>> indexes, string requestName)
    {
        _send("showSecondaryIndexMenu", new
        {
            indexes = indexes,
            requestName = requestName,
        });
    }

    public void showExportPrompt(string currentFormat, string defaultFormat, int numHits)
    {
        _send("showExportPrompt", new
        {
            currentFormat = currentFormat,
            defaultFormat = defaultFormat,
            numHits = numHits,
        });
    }

    public void showSuggestions(string[] suggestions, bool highlightFirstSuggestion)
    {
        // The highlight flag is sent first, followed by the suggestions. A null array is treated
        // as empty, so only the flag is sent.
        Page("showSuggestions", new object[] { highlightFirstSuggestion }.Concat((suggestions ?? new string[0]).Cast<object>()).ToArray());
    }
}

/// <summary>
/// Holds the connection and sends fire-and-forget notifications over it, for every provider built
/// in RpcHost.
/// </summary>
internal sealed class RpcSender
{
    private readonly JsonRpc _rpc;

    public RpcSender(JsonRpc rpc)
    {
        _rpc = rpc;
    }

    public void Send(string targetName)
    {
        Send(targetName, null);
    }

    public void Send(string targetName, object? argument)
    {
        // NotifyAsync is not awaited, so Send returns at once. The continuation runs only if the
        // send faults, which means success costs nothing extra.
        _rpc.NotifyAsync(targetName, argument).ContinueWith(task =>
        {
            // Faults caused by a lost or disposed connection are expected when the client goes
            // away. They are only logged. Any other fault shows the non-fatal crash dialog.
            if (task.Exception.InnerExceptions.All(e => e is ConnectionLostException || e is ObjectDisposedException))
            {
                CoreUtils.getLogger(typeof(RpcSender)).Info("Not sending " + targetName + ": the connection has closed.");
                return;
            }

            CrashDialog.ShowCrashDialog_NonFatal(task.Exception);
        }, TaskContinuationOptions.OnlyOnFaulted);
    }
}
