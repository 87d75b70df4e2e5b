namespace PelneLin
{
    /// <summary>
    /// What OpenIndex and ManageIndex share: adding an existing index folder to their list.
    /// </summary>
    public class IndexesDialogCommon
    {
        private readonly IListPopulator _populator;

        public IndexesDialogCommon(IListPopulator populator)
        {
            _populator = populator;
        }

        /// <summary>
        /// Lets the user pick an index folder and adds it to the known indexes, selected in the
        /// list; the filter is cleared so that its row shows.
        /// </summary>
        public async Task onBrowseButtonClick(Form owner, TextBox filterTextBox, ListView indexesListView)
        {
            FolderBrowser2 browser = new FolderBrowser2 { Title = "Choose an index folder" };
            if (await browser.ShowDialog(owner) != DialogResult.OK)
            {
                return;
            }
            string indexPathname = CoreUtils.GetCanonicalPathName(browser.DirectoryPath);
            if (!CoreUtils.FileExists(Path.Combine(indexPathname, "roots.txt")))
            {
                await Utils.MessageBox_ShowAsync(indexPathname + " is not a " + Constants.ESS + " index.", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Settings.PartialLoad();
            Settings.ensureInAllIndexes(indexPathname);
            await Utils.SaveSettingsAsync();
            filterTextBox.Text = "";
            _populator.populateList(indexPathname);
            indexesListView.Focus();
        }
    }
}
