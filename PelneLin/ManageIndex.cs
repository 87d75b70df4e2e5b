/*
 * A modal dialog that lists the index directories recorded in settings and lets the user filter
 * them, bulk-select them, and delete, rename, move or empty the selected ones. It can also return
 * Retry to ask the caller to create an index. Each action handler runs inside
 * runWithButtonsDisabled, which sets _isBusy so updateButtons greys out the actions until the
 * async work ends. When a selected index is open in _currentIndex, the handler clears the results
 * list and closes it, does the file work, then reopenIndex adds it back in the same primary or
 * secondary role. Settings are reloaded with PartialLoad, edited and saved after each change, and
 * populateList then rebuilds the list.
 */
using Lucene.Net.Index;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelneLin {
    // The caller should invoke ShowDialog, and then dispose of the dialog when done.
    public class ManageIndex : FormWithSensibleFont, IListPopulator {

        /// <summary>
        /// Its results are cleared just before this dialog closes any open index.
        /// </summary>
        private readonly ESSInterfaces.IResultsList _resultsList;
        /// <summary>
        /// Handed to each Index that reopenIndex creates.
        /// </summary>
        private readonly ESSInterfaces.IIndexStatusListener _indexStatusListener;
        /// <summary>
        /// findIndex returns a position in this composite or -1; position 0 is treated as the
        /// primary index throughout this dialog.
        /// </summary>
        private readonly CompositeIndex? _currentIndex;    // null if user doesn't have a solution open

        /// <summary>
        /// Holds the browse-for-index logic; it is built with this dialog as its IListPopulator and
        /// used only by browseButton_Click.
        /// </summary>
        private readonly IndexesDialogCommon _common;
        /// <summary>
        /// True while an action handler's async work runs; updateButtons disables every action
        /// button while it is set.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// populateList must follow InitializeComponent because it fills controls that
        /// InitializeComponent creates.
        /// </summary>
        public ManageIndex(ESSInterfaces.IResultsList resultsList, ESSInterfaces.IIndexStatusListener indexStatusListener,
                CompositeIndex currentIndex, string? indexPathnameToSelect) {

            _resultsList = resultsList;
            _indexStatusListener = indexStatusListener;
            _currentIndex = currentIndex;
            _common = new IndexesDialogCommon(this);

            InitializeComponent();
            populateList(indexPathnameToSelect);
        }

        /// <summary>
        /// Rebuilds the list from settings through Settings.populateIndexList, matching against the
        /// lower-cased filter text and passing indexPathnameToSelect through. The Select combo is
        /// then blanked, so choosing the same entry again still raises SelectedIndexChanged.
        /// </summary>
        public void populateList(string? indexPathnameToSelect) {
            Settings.populateIndexList(filterTextBox.Text.ToLowerInvariant(), _currentIndex!, indexesListView, indexPathnameToSelect);
            selectComboBox.SelectedIndex = -1;
            updateButtons();
        }

        /// <summary>
        /// Rename needs exactly one selected item, while delete, move and recreate need at least
        /// one; create and browse only need the dialog to be idle. For example, two selected items
        /// while idle enable everything except rename.
        /// </summary>
        private void updateButtons() {
            bool someSelected = indexesListView.SelectedItems.Count > 0;
            bool oneSelected = indexesListView.SelectedItems.Count == 1;
            deleteIndexButton.Enabled = someSelected && !_isBusy;
            moveIndexButton.Enabled = someSelected && !_isBusy;
            recreateIndexButton.Enabled = someSelected && !_isBusy;
            renameIndexButton.Enabled = oneSelected && !_isBusy;
            createIndexButton.Enabled = !_isBusy;
            browseButton.Enabled = !_isBusy;
        }

        /// <summary>
        /// The finally block clears _isBusy and re-enables the buttons even when the operation
        /// throws; the exception still propagates to the async void caller.
        /// </summary>
        private async Task runWithButtonsDisabled(Func<Task> operation) {
            _isBusy = true;
            updateButtons();

            try {
                await operation();
            }
            finally {
                _isBusy = false;
                updateButtons();
            }
        }

        /// <summary>
        /// Snapshots the selection into a new list, so a handler works on a fixed set of items
        /// while it awaits dialogs and rewrites settings.
        /// </summary>
        private List<ListViewItem> selectedItems() {
            List<ListViewItem> selection = new List<ListViewItem>();
            foreach (ListViewItem item in indexesListView.SelectedItems)
                selection.Add(item);

            return selection;
        }

        /// <summary>
        /// Joins the Location and Name columns; for example, "C:\Idx" and "MyIndex" give
        /// "C:\Idx\MyIndex".
        /// </summary>
        private static string pathnameOf(ListViewItem item) {
            return Path.Combine(item.SubItems[Settings.I_LOCATION].Text, item.SubItems[Settings.I_NAME].Text);
        }

        /// <summary>
        /// Every keystroke rebuilds the list, and passing null means no particular item is
        /// re-selected.
        /// </summary>
        private void filterTextBox_TextChanged(object sender, EventArgs e) {
            populateList(null);
        }

        /// <summary>
        /// A manual selection change no longer matches the last Select choice, so the combo is
        /// blanked.
        /// </summary>
        private void indexesListView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e) {
            selectComboBox.SelectedIndex = -1;
            updateButtons();
        }

        /// <summary>
        /// The whole batch is refused if any selected index is open, before any confirmation. Each
        /// confirmed item is checked to look like an index, then deleted, and its entries are
        /// finally removed from solutions, secondary indexes and allIndexes.
        /// </summary>
        private async void deleteIndexButton_Click(object sender, EventArgs ev) {
            await runWithButtonsDisabled(async () => {
                List<ListViewItem> items = selectedItems();

                if(_currentIndex is not null) {
                    foreach(ListViewItem item in items) {
                        int index_i = _currentIndex.findIndex(pathnameOf(item));
                        if(index_i != -1) {
                            // The advice differs by position: 0 is the solution's primary index,
                            // and any other position is a secondary index.
                            await Utils.MessageBox_ShowAsync("The index " + item.SubItems[Settings.I_NAME].Text +
                                        " is open, so you can't delete it from here.\r\n\r\n" +
                                        (index_i == 0 ? "You should delete it via \"More / Disable Source Search for this __solution__\"."
                                        : "You must close it first, via \"More / Close a secondary index\"."),
                                    Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            // This leaves the whole operation, so nothing is deleted, not even
                            // items checked earlier.
                            return;
                        }
                    }
                }

                string s = "Are you sure you want to delete:\r\n";
                foreach(ListViewItem item in items)
                    s += "\r\n" + pathnameOf(item);

                if(await Utils.MessageBox_ShowAsync(s,
                            Constants.ESS, MessageBoxButtons.YesNo, MessageBoxIcon.None)
                        == DialogResult.Yes) {
                    foreach(ListViewItem item in items) {
                        string indexPathname = pathnameOf(item);
                        string? errMsg;
                        // The directory must contain an _index subdirectory and roots.txt, with at
                        // most one subdirectory and at most six files; otherwise it is left on
                        // disk.
                        if(!CoreUtils.DirectoryExists(indexPathname))
                            errMsg = "The directory doesn't exist (or is inaccessible).";
                        else if(!Directory.Exists(Path.Combine(indexPathname, "_index")) ||
                                !File.Exists(Path.Combine(indexPathname, "roots.txt")) ||
                                Directory.GetDirectories(indexPathname).Length > 1 ||
                                Directory.GetFiles(indexPathname).Length > 6)
                            errMsg = "It doesn't look like an PelneLin index, so I'm not going to risk deleting it.";
                        else
                            errMsg = await EOUtils.DeleteDirectory(indexPathname);

                        if(errMsg is not null) {
                            DialogResult reply = await Utils.MessageBox_ShowAsync("The index " + indexPathname + " wasn't deleted:\r\n\r\n" +
                                errMsg + "\r\n\r\nDo you want to ignore the error and remove the index from the settings anyway?",
                                Constants.ESS, MessageBoxButtons.YesNoCancel, MessageBoxIcon.None);
                            // No keeps this index's settings and goes on to the next item; Yes
                            // falls through and removes the settings despite the error.
                            if(reply == DialogResult.No)
                                continue;

                            // Cancel stops the remaining items, but indexes already handled stay
                            // deleted and saved.
                            if(reply == DialogResult.Cancel)
                                break;
                        }

                        // Remove settings for this index.
                        Settings.PartialLoad();
                        // Solutions are matched on exact path text and collected first, because a
                        // Dictionary cannot be changed while it is being enumerated.
                        var solutionsToRemove = new List<string>();
                        foreach(KeyValuePair<string, SolutionIndex> solutionNameAndProperties in Settings.solutions) {
                            if(solutionNameAndProperties.Value.indexPathname == indexPathname)
                                solutionsToRemove.Add(solutionNameAndProperties.Key);
                        }
                        foreach(string solution in solutionsToRemove)
                            Settings.solutions.Remove(solution);

                        var workspacesToRemove = new List<string>();
                        foreach(KeyValuePair<string, List<SecondaryIndexEntry>> workspaceNameAndIndexList in Settings.secondaryIndexes) {
                            // The loop walks backwards so that RemoveAt does not shift the next
                            // unchecked entry into the current slot.
                            for(int i = workspaceNameAndIndexList.Value.Count - 1; i >= 0; i--) {
                                if(workspaceNameAndIndexList.Value[i].properties.indexPathname == indexPathname)
                                    workspaceNameAndIndexList.Value.RemoveAt(i);
                            }

                            // A workspace whose last secondary index was removed is dropped
                            // entirely.
                            if(workspaceNameAndIndexList.Value.Count == 0)
                                workspacesToRemove.Add(workspaceNameAndIndexList.Key);
                        }
                        foreach(string workspace in workspacesToRemove)
                            Settings.secondaryIndexes.Remove(workspace);

                        // allIndexes is compared through PathKey, unlike the exact string
                        // comparisons used for solutions and secondary entries above.
                        string key = CoreUtils.PathKey(indexPathname);
                        for(int i = Settings.allIndexes.Count - 1; i >= 0; i--) {
                            if(CoreUtils.PathKey(Settings.allIndexes[i]) == key)
                                Settings.allIndexes.RemoveAt(i);
                        }

                        // Settings are saved once for each index handled, not once per batch.
                        await Utils.SaveSettingsAsync();
                    }

                    // The list is rebuilt only when the user confirmed; a "No" at the confirmation
                    // leaves it untouched.
                    populateList(null);
                    indexesListView.Focus();
                }
            });
        }

        /// <summary>
        /// Renaming happens in place in the same parent directory. An open index is closed first
        /// and reopened afterwards, under the new name on success or the old one on failure.
        /// </summary>
        private async void renameIndexButton_Click(object sender, EventArgs e) {
            await runWithButtonsDisabled(async () => {
                if(CrashDialog.emergencyStopWithWarning(OnWarning.OPERATION_NO))
                    return;

                try {
                    if(indexesListView.SelectedItems.Count == 1) {
                        ListViewItem item = indexesListView.SelectedItems[0];
                        string oldName = item.SubItems[Settings.I_NAME].Text;
                        string directory = item.SubItems[Settings.I_LOCATION].Text;
                        string oldPathname = Path.Combine(directory, oldName);

                        // Characters invalid in file names, excluding control characters below 32,
                        // are passed to the input box as characters the user cannot type.
                        string invalidFilenameChars = new string((from c in Path.GetInvalidFileNameChars() where c >= 32 select c).ToArray());
                        string newName = await Utils.InputBox_ShowAsync("Enter the new name for the index " + oldName,
                                                        "Rename index", oldName, invalidFilenameChars);
                        // An empty or unchanged name does nothing.
                        if(newName != "" && newName != oldName) {
                            int index_i = -1;
                            SolutionIndex? properties = null;
                            // The default of true matters only when the index was found open, and
                            // it is overwritten in that case.
                            bool wasPrimaryIndex = true;
                            if(_currentIndex is not null) {
                                index_i = _currentIndex.findIndex(oldPathname);
                                if(index_i != -1) {
                                    properties = _currentIndex.getIndex(index_i).getProperties();
                                    wasPrimaryIndex = index_i == 0;

                                    _resultsList.clearResults();
                                    _currentIndex.closeIndex(index_i);
                                }
                            }

                            string indexPathname = Path.Combine(directory, newName);
                            try {
                                // Settings are rewritten by OnMoveIndex only after Directory.Move
                                // returns without throwing.
                                Directory.Move(oldPathname, indexPathname);
                                await OnMoveIndex(oldPathname, indexPathname);
                            }
                            catch(Exception ex) {
                                indexPathname = oldPathname;    // To make reopenIndex work with the old name.
                                await Utils.MessageBox_ShowAsync("There was an error renaming the index:\r\n\r\n" + ex.Message,
                                    Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }

                            // Only an index that was open before the rename is reopened.
                            if(index_i != -1)
                                await reopenIndex(properties!, indexPathname, wasPrimaryIndex);

                            populateList(null);
                            indexesListView.Focus();
                        }
                    }
                }
                catch(Exception ex) {
                    // Any other exception is reported through the non-fatal crash dialog rather
                    // than left to escape the async void handler.
                    CrashDialog.ShowCrashDialog_NonFatal(ex);
                }
            });
        }

        /// <summary>
        /// The destination keeps each index's name under the chosen parent. Each open index is
        /// closed, moved and reopened, at the new path on success or the old one on failure.
        /// </summary>
        private async void moveIndexButton_Click(object sender, EventArgs e) {
            await runWithButtonsDisabled(async () => {
                // The folder browser starts at Settings.lastNewIndexDir.
                var folderBrowserDialog = new FolderBrowser2 {
                    Title = "Choose the new parent directory of your " + (indexesListView.SelectedItems.Count == 1 ? "index." : "indexes."),
                    DirectoryPath = Settings.lastNewIndexDir
                };
                var dialogResult = await folderBrowserDialog.ShowDialog(this);
                if(dialogResult == DialogResult.OK) {
                    List<ListViewItem> items = selectedItems();
                    for(int i = 0; i < items.Count; ++i) {
                        ListViewItem item = items[i];
                        string name = item.SubItems[Settings.I_NAME].Text;
                        string parent = item.SubItems[Settings.I_LOCATION].Text;
                        string oldPathname = Path.Combine(parent, name);
                        string newPathname = Path.Combine(folderBrowserDialog.DirectoryPath, name);

                        int index_i = -1;
                        SolutionIndex? properties = null;
                        bool wasPrimaryIndex = true;
                        if(_currentIndex is not null) {
                            index_i = _currentIndex.findIndex(oldPathname);
                            if(index_i != -1) {
                                properties = _currentIndex.getIndex(index_i).getProperties();
                                wasPrimaryIndex = index_i == 0;

                                _resultsList.clearResults();
                                _currentIndex.closeIndex(index_i);
                            }
                        }

                        // MoveDirectory receives the destination parent, not newPathname, and
                        // returns null on success or an error message.
                        string? errMsg = await EOUtils.MoveDirectory(oldPathname, folderBrowserDialog.DirectoryPath);
                        if(index_i != -1) {
                            await reopenIndex(properties!,
                                errMsg is null ? newPathname : oldPathname,     // reopen old one if there was an error
                                wasPrimaryIndex);
                        }

                        if(errMsg is not null) {
                            string s = "There was an error moving index " + name + " from:\r\n\r\n" + oldPathname +
                                    "\r\n\r\nto\r\n\r\n" + newPathname + "\r\n\r\n" + errMsg;
                            // A Yes/No question is asked only when more items remain; after the
                            // last item a plain OK is shown, and dialogResult is reused for the
                            // answer.
                            if(i < items.Count - 1) {
                                s += "\r\n\r\nDo you want to carry on moving the other indexes?";
                                dialogResult = await Utils.MessageBox_ShowAsync(s, Constants.ESS, MessageBoxButtons.YesNo, MessageBoxIcon.None);
                            }
                            else
                                dialogResult = await Utils.MessageBox_ShowAsync(s, Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.None);

                            // No stops the remaining moves; items already moved keep their new
                            // settings.
                            if(dialogResult == DialogResult.No)
                                break;
                        }
                        else
                            await OnMoveIndex(oldPathname, newPathname);
                    }

                    populateList(null);
                    indexesListView.Focus();
                }
            });
        }

        /// <summary>
        /// Rewrites each settings reference from oldPathname to newPathname and then saves.
        /// Solutions match on exact text, each workspace's secondary list through
        /// findSecondaryIndexEntry, and allIndexes through PathKey.
        /// </summary>
        private static async Task OnMoveIndex(string oldPathname, string newPathname) {
            Settings.PartialLoad();
            // The loop iterates over a copy of the keys while it assigns through the dictionary's
            // indexer.
            foreach(string solutionName in new List<string>(Settings.solutions.Keys)) {
                if(Settings.solutions[solutionName].indexPathname == oldPathname)
                    Settings.solutions[solutionName].indexPathname = newPathname;
            }
            foreach(KeyValuePair<string, List<SecondaryIndexEntry>> workspaceNameAndList in Settings.secondaryIndexes) {
                SecondaryIndexEntry? entry = Settings.findSecondaryIndexEntry(workspaceNameAndList.Value, oldPathname);
                if(entry is not null)
                    entry.properties.indexPathname = newPathname;
            }
            string key = CoreUtils.PathKey(oldPathname);
            // Only the first allIndexes entry with a matching PathKey is replaced, then the loop
            // stops.
            for(int i = 0; i < Settings.allIndexes.Count; ++i) {
                if(CoreUtils.PathKey(Settings.allIndexes[i]) == key) {
                    Settings.allIndexes[i] = newPathname;
                    break;
                }
            }
            await Utils.SaveSettingsAsync();
        }

        /// <summary>
        /// The caller's properties object is modified so that it points at indexPathname. It is
        /// reopened without a writer and added back as primary or secondary; an ESSIndexException
        /// is ignored, which leaves the index closed.
        /// </summary>
        private async Task reopenIndex(SolutionIndex properties, string indexPathname, bool wasPrimaryIndex) {
            try {
                properties.indexPathname = indexPathname;
                var index = new Index();
                await index.InitAsync(_indexStatusListener, properties, WriterMode.INDEX_DONT_USE_WRITER);
                _currentIndex!.addIndex(index, wasPrimaryIndex);
            }
            catch(ESSIndexException) { }
        }

        /// <summary>
        /// Deletes only each index's _index subdirectory and leaves roots.txt and the other files
        /// in place. Open indexes are closed first and always reopened at the same path.
        /// </summary>
        private async void recreateIndexButton_Click(object sender, EventArgs e) {
            await runWithButtonsDisabled(async () => {
                List<ListViewItem> items = selectedItems();
                // The wording follows the count: one item gives "this index", "it" and "it is",
                // while two or more give "these indexes", "them" and "they are".
                string s = "This will empty the contents of " + (items.Count >= 2 ? "these indexes" : "this index") + ":\r\n";
                foreach(ListViewItem item in items)
                    s += "\r\n" + item.SubItems[Settings.I_NAME].Text;
                s += "\r\n\r\nand mark " + (items.Count >= 2 ? "them" : "it") +
                        " for re-creation the next time " + (items.Count >= 2 ? "they are" : "it is") + " opened for updating.";

                if(await Utils.MessageBox_ShowAsync(s, Constants.ESS, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) {
                    for(int i = 0; i < items.Count; ++i) {
                        string indexPathname = pathnameOf(items[i]);
                        string lucenePathname = Path.Combine(indexPathname, "_index");
                        int index_i = -1;
                        SolutionIndex? properties = null;
                        bool wasPrimaryIndex = true;
                        if(_currentIndex is not null) {
                            index_i = _currentIndex.findIndex(indexPathname);
                            if(index_i != -1) {
                                properties = _currentIndex.getIndex(index_i).getProperties();
                                wasPrimaryIndex = index_i == 0;

                                _resultsList.clearResults();
                                _currentIndex.closeIndex(index_i);
                            }
                        }

                        string? errMsg;
                        if(!CoreUtils.DirectoryExists(lucenePathname))
                            errMsg = "The directory doesn't exist (or is inaccessible).";
                        else
                            errMsg = await EOUtils.DeleteDirectory(lucenePathname);

                        DialogResult result = DialogResult.OK;
                        if(errMsg is not null) {
                            // OK/Cancel is offered only while more items remain; the last item
                            // gets a plain OK.
                            result = await Utils.MessageBox_ShowAsync("The index " + lucenePathname +
                                " wasn't completely emptied:\r\n\r\n" + errMsg,
                                Constants.ESS, i==items.Count-1 ? MessageBoxButtons.OK : MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
                        }

                        // The index is reopened before the Cancel check, so stopping early still
                        // leaves the current index reopened.
                        if(index_i != -1)
                            await reopenIndex(properties!, indexPathname, wasPrimaryIndex);

                        if(result == DialogResult.Cancel)
                            break;
                    }
                }
            });
        }

        private void createIndexButton_Click(object sender, EventArgs e) {
            // Setting DialogResult ends the modal dialog with Retry, which the caller reads as a
            // request to create an index.
            DialogResult = DialogResult.Retry;
        }

        private async void browseButton_Click(object sender, EventArgs e) {
            await runWithButtonsDisabled(async () => {
                // updateButtons is called again because the browse may have repopulated the list
                // and changed the selection.
                await _common.onBrowseButtonClick(this, filterTextBox, indexesListView);
                updateButtons();
            });
        }

        /// <summary>
        /// Paints the dialog background through Utils.PaintDialogBackground.
        /// </summary>
        private void ManageIndex_Paint(object sender, PaintEventArgs e) {
            Utils.PaintDialogBackground(sender, e);
        }

        /// <summary>
        /// Applies the chosen bulk selection. Each selection change raises ItemSelectionChanged,
        /// which blanks the combo and re-enters this handler with a null selection that matches no
        /// case.
        /// </summary>
        private void selectComboBox_SelectedIndexChanged(object sender, EventArgs e) {
            string? selection = (string?)selectComboBox.SelectedItem;
            // BeginUpdate and EndUpdate batch the redraws while many items are selected one by
            // one.
            indexesListView.BeginUpdate();
            switch(selection) {
                case "All":
                    selectItemsWhere(item => true);
                    break;
                case "None":
                    indexesListView.SelectedIndices.Clear();
                    break;
                case "Missing indexes":
                    selectItemsWhere(item => !Directory.Exists(pathnameOf(item)));
                    break;
                // The Used by column is split on " : ", and an item is selected when none of the
                // listed paths exists as a file or directory. An empty column yields no entries,
                // so found stays false and the item is selected.
                case "Missing solutions" or "Missing workspaces":
                    selectItemsWhere(item => {
                        var solutions = item.SubItems[Settings.I_SOLUTIONS].Text.Split(new [] { " : " },
                            StringSplitOptions.RemoveEmptyEntries);
                            bool found = false;
                            foreach(string solution in solutions) {
                                found = CoreUtils.FileExists(solution) || CoreUtils.DirectoryExists(solution);
                                if(found)
                                    break;
                            }
                            return !found;
                        });
                    break;
            }
            indexesListView.EndUpdate();
            updateButtons();
            indexesListView.Focus();
        }

        /// <summary>
        /// Clears the selection, then selects every item for which condition returns true.
        /// </summary>
        private void selectItemsWhere(Func<ListViewItem, bool> condition) {
            indexesListView.SelectedIndices.Clear();
            foreach(ListViewItem item in indexesListView.Items) {
                if(condition(item))
                    item.Selected = true;
            }
        }

        #region InitializeComponent
        /// <summary>
        /// components is disposed only when disposing is true and it is non-null; the base class
        /// then disposes the controls.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls. The four action buttons start disabled until
        /// updateButtons runs. closeButton is the CancelButton and returns Cancel. The columns are
        /// added in the order Location, Name, Open?, Roots, Used by.
        /// </summary>
        private void InitializeComponent() {
            indexesListView = new ListView();
            columnHeaderLocation = new ColumnHeader();
            columnHeaderName = new ColumnHeader();
            columnHeaderOpen = new ColumnHeader();
            columnHeaderRoots = new ColumnHeader();
            columnHeaderSolutions = new ColumnHeader();
            label3 = new Label();
            label1 = new Label();
            deleteIndexButton = new Button();
            renameIndexButton = new Button();
            moveIndexButton = new Button();
            recreateIndexButton = new Button();
            pictureBox1 = new PictureBox();
            label2 = new Label();
            filterTextBox = new TextBox();
            closeButton = new Button();
            createIndexButton = new Button();
            browseButton = new Button();
            selectLabel = new Label();
            selectComboBox = new ComboBox();
            ((ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();

            indexesListView.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            indexesListView.Columns.AddRange([columnHeaderLocation, columnHeaderName, columnHeaderOpen, columnHeaderRoots, columnHeaderSolutions]);
            indexesListView.FullRowSelect = true;
            indexesListView.HideSelection = false;
            indexesListView.Location = new System.Drawing.Point(152, 54);
            indexesListView.Name = "indexesListView";
            indexesListView.Size = new System.Drawing.Size(1038, 400);
            indexesListView.TabIndex = 10;
            indexesListView.UseCompatibleStateImageBehavior = false;
            indexesListView.View = View.Details;
            indexesListView.ItemSelectionChanged += indexesListView_ItemSelectionChanged;

            columnHeaderLocation.Text = "Location";
            columnHeaderLocation.Width = 210;
            columnHeaderName.Text = "Name";
            columnHeaderName.Width = 190;
            columnHeaderOpen.Text = "Open?";
            columnHeaderOpen.Width = 50;
            columnHeaderRoots.Text = "Roots";
            columnHeaderRoots.Width = 200;
            columnHeaderSolutions.Text = "Used by";
            columnHeaderSolutions.Width = 210;

            label3.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            label3.Location = new System.Drawing.Point(148, 25);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(66, 19);
            label3.TabIndex = 1;
            label3.Text = "Indexes:";

            label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label1.Location = new System.Drawing.Point(341, 478);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(113, 19);
            label1.TabIndex = 14;
            label1.Text = "Selected indexes:";

            deleteIndexButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            deleteIndexButton.Enabled = false;
            deleteIndexButton.Location = new System.Drawing.Point(451, 472);
            deleteIndexButton.Name = "deleteIndexButton";
            deleteIndexButton.Size = new System.Drawing.Size(103, 27);
            deleteIndexButton.TabIndex = 15;
            deleteIndexButton.Text = "&Delete...";
            deleteIndexButton.UseVisualStyleBackColor = true;
            deleteIndexButton.Click += deleteIndexButton_Click;

            renameIndexButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            renameIndexButton.Enabled = false;
            renameIndexButton.Location = new System.Drawing.Point(560, 472);
            renameIndexButton.Name = "renameIndexButton";
            renameIndexButton.Size = new System.Drawing.Size(103, 27);
            renameIndexButton.TabIndex = 17;
            renameIndexButton.Text = "&Rename...";
            renameIndexButton.UseVisualStyleBackColor = true;
            renameIndexButton.Click += renameIndexButton_Click;

            moveIndexButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            moveIndexButton.Enabled = false;
            moveIndexButton.Location = new System.Drawing.Point(668, 472);
            moveIndexButton.Name = "moveIndexButton";
            moveIndexButton.Size = new System.Drawing.Size(103, 27);
            moveIndexButton.TabIndex = 18;
            moveIndexButton.Text = "&Move...";
            moveIndexButton.UseVisualStyleBackColor = true;
            moveIndexButton.Click += moveIndexButton_Click;

            recreateIndexButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            recreateIndexButton.Enabled = false;
            recreateIndexButton.Location = new System.Drawing.Point(777, 472);
            recreateIndexButton.Name = "recreateIndexButton";
            recreateIndexButton.Size = new System.Drawing.Size(103, 27);
            recreateIndexButton.TabIndex = 19;
            recreateIndexButton.Text = "R&ecreate...";
            recreateIndexButton.UseVisualStyleBackColor = true;
            recreateIndexButton.Click += recreateIndexButton_Click;

            pictureBox1.Image = Properties.Resources.indexfolder_48;
            pictureBox1.Location = new System.Drawing.Point(19, 14);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new System.Drawing.Size(48, 48);
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox1.TabIndex = 20;
            pictureBox1.TabStop = false;

            label2.Location = new System.Drawing.Point(238, 25);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(46, 19);
            label2.TabIndex = 5;
            label2.Text = "&Filter:";

            filterTextBox.Location = new System.Drawing.Point(286, 24);
            filterTextBox.Name = "filterTextBox";
            filterTextBox.Size = new System.Drawing.Size(201, 23);
            filterTextBox.TabIndex = 6;
            filterTextBox.TextChanged += filterTextBox_TextChanged;

            closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            closeButton.DialogResult = DialogResult.Cancel;
            closeButton.Location = new System.Drawing.Point(1104, 472);
            closeButton.Name = "closeButton";
            closeButton.Size = new System.Drawing.Size(87, 27);
            closeButton.TabIndex = 25;
            closeButton.Text = "&Close";
            closeButton.UseVisualStyleBackColor = true;

            createIndexButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            createIndexButton.Location = new System.Drawing.Point(912, 22);
            createIndexButton.Name = "createIndexButton";
            createIndexButton.Size = new System.Drawing.Size(122, 27);
            createIndexButton.TabIndex = 8;
            createIndexButton.Text = "&Create an index...";
            createIndexButton.UseVisualStyleBackColor = true;
            createIndexButton.Click += createIndexButton_Click;

            browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            browseButton.Location = new System.Drawing.Point(1042, 22);
            browseButton.Name = "browseButton";
            browseButton.Size = new System.Drawing.Size(149, 27);
            browseButton.TabIndex = 9;
            browseButton.Text = "Browse for an index...";
            browseButton.UseVisualStyleBackColor = true;
            browseButton.Click += browseButton_Click;

            selectLabel.Location = new System.Drawing.Point(504, 25);
            selectLabel.Name = "selectLabel";
            selectLabel.Size = new System.Drawing.Size(46, 19);
            selectLabel.TabIndex = 3;
            selectLabel.Text = "Se&lect:";

            selectComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            selectComboBox.Items.AddRange(["All", "None", "Missing indexes", "Missing __solution__s"]);
            selectComboBox.Location = new System.Drawing.Point(552, 22);
            selectComboBox.Name = "selectComboBox";
            selectComboBox.SelectedIndex = -1;
            selectComboBox.Size = new System.Drawing.Size(150, 23);
            selectComboBox.TabIndex = 7;
            selectComboBox.SelectedIndexChanged += selectComboBox_SelectedIndexChanged;

            AutoScaleDimensions = new System.Drawing.SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = System.Drawing.SystemColors.Window;
            CancelButton = closeButton;
            ClientSize = new System.Drawing.Size(1225, 519);
            Controls.Add(closeButton);
            Controls.Add(recreateIndexButton);
            Controls.Add(moveIndexButton);
            Controls.Add(renameIndexButton);
            Controls.Add(deleteIndexButton);
            Controls.Add(label1);
            Controls.Add(indexesListView);
            Controls.Add(browseButton);
            Controls.Add(createIndexButton);
            Controls.Add(selectComboBox);
            Controls.Add(selectLabel);
            Controls.Add(filterTextBox);
            Controls.Add(label2);
            Controls.Add(label3);
            Controls.Add(pictureBox1);
            MinimumSize = new System.Drawing.Size(904, 331);
            Name = "ManageIndex";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Manage indexes";
            Paint += ManageIndex_Paint;
            ((ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        private ListView indexesListView;
        private ColumnHeader columnHeaderOpen;
        private ColumnHeader columnHeaderLocation;
        private ColumnHeader columnHeaderSolutions;
        private Label label3;
        private Label label1;
        private Button deleteIndexButton;
        private Button renameIndexButton;
        private Button moveIndexButton;
        private Button recreateIndexButton;
        private PictureBox pictureBox1;
        private Label label2;
        private TextBox filterTextBox;
        private Button closeButton;
        private ColumnHeader columnHeaderName;
        private Button createIndexButton;
        private Button browseButton;
        private ColumnHeader columnHeaderRoots;
        private Label selectLabel;
        private ComboBox selectComboBox;
        /// <summary>
        /// Dispose checks this field for null before disposing it.
        /// </summary>
        private IContainer? components = null;
        #endregion

    }
}
