/*
 * Declares the contracts between the back end and its client, grouped by direction as the comment
 * below says: calls from the client into the back end, views the back end drives, and requests
 * whose answers the client returns. Index reports status through IIndexStatusListener with the
 * same arguments that CoreUtils.getStatusText turns into a status and a tooltip, which
 * ISearchView.setIndexStatus then shows. IHost gathers every outlet to the client in one place.
 * IMessageBox and IPrompts have the same parameters as the *Client requests at the end, except
 * that message boxes pass enums where the client request takes strings.
 */
using PelneLin;

namespace ESSInterfaces
{
    // The contracts between the back end and its client. Client -> back end: ISolutionEvents,
    // ISearchController, ISearchQueries, IResultsList, IDialogController and ICrashController.
    // Back end -> client: the views, sent as notifications, and the *Client requests, which the
    // client answers.

    public interface ISolutionEvents
    {
        /// <summary>
        /// Every workspace event returns a Task, so the client can await the back end's handling
        /// before it goes on; only this one returns a value.
        /// </summary>
        Task<int> onClientConnectedAsync(string clientKind);
        Task onSolutionClosedAsync();
        /// <summary>
        /// The pathname is nullable, so an implementation must accept null.
        /// </summary>
        Task onSolutionOpenedAsync(string? newSolutionPathname);
        Task onSolutionMovedAsync(string oldPathname, string newPathname);
        Task onUnindexedSolutionCreateAsync();
        Task onUnindexedSolutionUseExistingAsync();
        Task onUnindexedSoltionDontIndexAsync();
    }

    public interface ISearchController
    {
        /// <summary>
        /// All members here are void calls whose results come back through the views, except the
        /// three get...Async members, which return a value to the caller.
        /// </summary>
        void onSuggestSelect(string suggestion, bool andSearch, bool isNewTab, string documentPathname);
        void onPageMessage(string message, string documentPathname, bool previewOnSelect);
        void onSearchFormLoaded(bool isReload, string documentPathname);
        /// <summary>
        /// Tabs are addressed by tabNumber; onTabOrderChanged passes the whole new order at once
        /// rather than a single move.
        /// </summary>
        void onAppendTab(int tabNumber);
        void onSelectTab(int tabNumber);
        void onRenameTab(int tabNumber, string newLabel);
        void onTabOrderChanged(int[] tabIndexes);
        void onCloseTab(int tabNumber);
        void onLockTab(int tabNumber);
        void onUnlockTab(int tabNumber);
        void onSortOrderChanged(ResultsSortOrder newSortOrder, string documentPathname);
        void onSearch(bool isNewTab, string documentPathname);
        void onStop();
        void onQueryChanged(string query, int caretPos, bool triggerSuggest);
        void onDeleteFilters(int caretPos);
        void onShowSuggestions(int caretPos);
        void onOpenFile(int itemIndex);
        void onPreviewFile(int itemIndex);
        void onHitMoved(string pathname);
        void onHistoryBack();
        void onHistoryForward();
        void onPreviousResult();
        void onNextResult();
        void onPreviousFile();
        void onNextFile();
        Task<string> getSelectedItemPathnameAsync();
        Task<ResultsSortOrder> getSortOrderAsync();
        Task<List<string>> getIndexNamesAsync();
        void onCopyPathnameToClipboard();
        void onCopyFilenameToClipboard();
        void onCopyHitTextToClipboard();
        void onCopyListOfPathnamesToClipboard();
        void onCopyListOfFilenamesToClipboard();
        void onOpenWindowsExplorer();
        void onOpenCommandPrompt();
        void onSearchOnlyInFolder(string documentPathname);
        void onSearchOnlyInFilename(string documentPathname);
        void onSearchOnlyInExtension(string documentPathname);
        void onExcludeFolderFromSearch(string documentPathname);
        void onExcludeFilenameFromSearch(string documentPathname);
        void onExcludeExtensionFromSearch(string documentPathname);
        void onExcludeGlobalFolder();
        void onExcludeGlobalFilename();
        void onExcludeGlobalExtension();
        void onExcludeLocalFolder();
        void onExcludeLocalFilename();
        void onExcludeLocalExtension();
        void onOpenAllFilesInVisualStudio();
        void onEnableSourceSearch();
        void onDisableSourceSearch();
        void onOpenSecondaryIndex();
        void onIndexMenuRequest(string requestName);
        /// <summary>
        /// indexNumber counts as in CompositeIndex, where 0 is the primary.
        /// CompositeIndex.closeIndex removes a secondary from its list, so the numbers of later
        /// indexes drop by one after a close.
        /// </summary>
        void onCloseSecondaryIndex(int indexNumber);
        void onIndexProperties(int indexNumber);
        void onIndexRefreshAllFiles(int indexNumber);
        void onIndexRefreshChangedFiles(int indexNumber);
        void OnExportResults(bool directToClipboard);
        void onExportResultsTo(string lineFormat, string pathname);
        void onSettings();
        void onManageIndexes();
        void onQuickStartGuide();
        void onWebsite();
        void onReportABug();
        void onLicenseKey();
        void onAbout();
    }

    public interface ISearchQueries
    {
        void onRpcGoTo(string newQuery, string searchType, string documentPathname);
        void onGoToESS(string newQuery, bool doSearch, bool doFileColon, bool doSubstring, int selectionStart, int selectionLength, string messageText, string documentPathname);
        void cancelDoubleTapContext();
    }

    public interface IResultsList
    {
        void clearResults();
        /// <summary>
        /// start and count pick a slice of the results, so an export can be written to outputFile
        /// in batches.
        /// </summary>
        void doExportBatch(TextWriter outputFile, string lineFormat, int start, int count);
        void onNeedResults(int start, int length, bool replace);
        /// <summary>
        /// newHitsStatus is the same kind of value that ISearchView.addResults receives when the
        /// requested results are sent.
        /// </summary>
        void onNeedResults(int start, int length, bool replace, string newHitsStatus);
        void onClearResults();
        void onSearchOptionChecked(string buttonId, bool isChecked, string documentPathname);
        void onVerbosityChange(int newVerbosity, int domResultsStart, int domResultsLength);
        void onMinimalModeChange(bool isMinimal);
        /// <summary>
        /// The three widths match the FOLDER, FILE and LINE columns of Cols. The HIT column has no
        /// width parameter, and setColumnWidths mirrors this call.
        /// </summary>
        void onColumnWidthChange(int folderWidth, int fileWidth, int lineWidth);
        void onSelectResult(int resultIndex);
        void onResultsScroll(int topIndex);
        void onDeleteResults(string scope, int resultIndex);
        void onResultsInput(string input);
    }

    public interface IIndexStatusListener
    {
        /// <summary>
        /// Index.report passes the index's folder pathname as indexId. When InitAsync found a
        /// synchronization context, the call is posted to it rather than made on the indexer's
        /// thread. The arguments follow the cases that CoreUtils.getStatusText documents; for
        /// example, UPDATING with tipArg1 = 30 and tipArg2 = 120 shows "Updating 25%".
        /// </summary>
        void setIndexStatus(string indexId, SearchFormStatusText whichText, int textArg1, int tipArg1, int tipArg2);
        void updatePartialResultsWarning();
    }

    public interface IDialogController
    {
        /// <summary>
        /// idStr arrives as a string, while IDialogView addresses the same controls by an int id.
        /// </summary>
        Task onJSEvent(string idStr, string eventType, Dictionary<string, string> controlValues);
        Task onDialogClosed(List<string> ids);
    }

    public interface ICrashController
    {
        Task reportClientCrash(string typeName, string message, string stack, bool isFatal);
        Task reEnable();
    }

    public interface ISearchView
    {
        /// <summary>
        /// start and replace match the range asked for by IResultsList.onNeedResults, so a reply
        /// can either fill in part of the list or replace it.
        /// </summary>
        void addResults(int start, string[] results, bool replace, string newHitsStatus, int newNumHits);
        void appendTab(string label);
        void createTabs(int selectedTabNumber, List<Tuple<string, bool, bool>> tabs);
        void focusQuery();
        void hideSuggestions();
        void initialUpdateComplete();
        void resetTabs();
        void selectResult(int resultIndex, bool scrollToTop);
        void scrollResults(int topIndex);
        void selectTab(int tabNumber);
        void setColumnWidths(int folderWidth, int fileWidth, int lineWidth);
        void setEditorFont(string fontfamily, int pointSize);
        void setHeaderMessage(string headerName, string message);
        /// <summary>
        /// status and tooltip are the update and tip strings produced by CoreUtils.getStatusText.
        /// </summary>
        void setIndexStatus(string status, string tooltip);
        void setLicensedTo(string text, bool isTrial);
        void setMinimalMode(bool isMinimal);
        void setShortHitsText(string text);
        void setQuery(string query, int selectionStart, int selectionLength);
        void setQueryHtml(string html);
        void updateQueryHtml();
        void setResultsMessage(string icon, string message1, string message2);
        void setShortcutKeys(List<string[]> shortcuts);
        void setSortOrder(ResultsSortOrder sortOrder);
        void setSpinnerAndStopButton(bool isVisible);
        void setTabLabel(int tabNumber, string label);
        void setUiState(Dictionary<string, Tuple<bool, bool>> states);
        void setVerbosity(int newVerbosity);
        void setVsColours(Dictionary<string, string> colours);
        /// <summary>
        /// requestName is the same kind of string that ISearchController.onIndexMenuRequest takes.
        /// </summary>
        void showSecondaryIndexMenu(List<Tuple<int, string, string>> indexes, string requestName);
        /// <summary>
        /// The format strings go with onExportResultsTo, which receives the chosen lineFormat and a
        /// pathname.
        /// </summary>
        void showExportPrompt(string currentFormat, string defaultFormat, int numHits);
        void showSuggestions(string[] suggestions, bool highlight);
    }

    public interface IIdeController
    {
        /// <summary>
        /// The hit is located both in the file, by lineNumber and hitStartChar, and inside context,
        /// by hitStartInContext, so the two positions must describe the same hit.
        /// </summary>
        void openFileInIde(string pathname, int lineNumber, int hitStartChar, int hitLength, string context, int hitStartInContext, bool keepTab, bool takeFocus);
        void unindexedSolutionPrompt(string solutionName, string style);
        void openExternal(string url);
        void createTerminal(string folder);
        void revealFileInOS(string pathname);
        void copyToClipboard(string text);
    }

    public interface IDialogView
    {
        /// <summary>
        /// Controls are addressed by int id. updateListViewItems and updateComboBoxItems take the
        /// control as a plain object.
        /// </summary>
        void updateVisible(int id, bool visible);
        void updateEnabled(int id, bool enabled);
        void updateChecked(int id, bool checked_);
        void updateReadOnly(int id, bool readOnly);
        void updateSelectedIndex(int id, int selectedIndex);
        void updateLinkVisited(int id, bool visited);
        void updateSelection(int id, int start, int end);
        void updateText(int id, string text);
        void updateListViewItems(int id, object listView);
        void updateComboBoxItems(int id, object comboBox);
        void focus(int id);
        void close();
    }

    public interface IDialogHost
    {
        /// <summary>
        /// Dialogs are WinForms Form objects; IDialogView then pushes their control state to the
        /// client, and IDialogController brings its events back.
        /// </summary>
        void ShowDialog(Form form);
    }

    /// <summary>
    /// What the back end reaches its client through (RpcHost).
    /// </summary>
    public interface IHost
    {
        /// <summary>
        /// Each property gives one channel to the client, so back-end code can reach any of them
        /// through a single IHost.
        /// </summary>
        ISearchView View { get; }
        IIdeController Ide { get; }
        IMessageBox Messages { get; }
        IPrompts Prompts { get; }
        IDialogHost Dialogs { get; }
        IDialogView DialogView { get; }
        IProgressView Progress { get; }
        ICrashView Crash { get; }
    }

    public interface IProgressView
    {
        void Begin(string title);
        /// <summary>
        /// percent is reported alongside a message, so progress and its text are updated together.
        /// </summary>
        void Report(int percent, string message);
        void End();
    }

    public interface ICrashView
    {
        void ShowEmergencyStopWarning();
        void SetClientEmergencyStop(bool value);
    }

    public interface IMessageBox
    {
        void Notify(string message, string title, MessageBoxIcon icon);
        /// <summary>
        /// The client request takes buttons and icon as strings and returns a string, while this
        /// call works in MessageBoxButtons, MessageBoxIcon and DialogResult.
        /// </summary>
        Task<DialogResult> ShowAsync(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon);
    }

    public interface IPrompts
    {
        /// <summary>
        /// The result is nullable, so callers must handle null as well as a string.
        /// </summary>
        Task<string?> InputBoxAsync(string prompt, string title, string value, string invalidChars);
        Task<string?> FolderBrowserAsync(string directoryPath, string title);
        Task<string?> SaveFileAsync(string title);
    }

    // Requests the client answers (JSON-RPC proxies made with Attach).

    public interface IMessageBoxClient
    {
        /// <summary>
        /// Enums travel as strings here because these are JSON-RPC requests.
        /// </summary>
        Task<string> showMessageBoxAsync(string message, string title, string buttons, string icon);
    }

    public interface IInputBoxClient
    {
        Task<string?> showInputBoxAsync(string prompt, string title, string value, string invalidChars);
    }

    public interface IFolderBrowserClient
    {
        Task<string?> showFolderBrowserAsync(string directoryPath, string title);
        Task<string?> showSaveFileAsync(string title);
    }
}
