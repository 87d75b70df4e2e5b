namespace PelneLin
{
    /// <summary>
    /// The roots box of the index dialogs: one root folder a line.
    /// </summary>
    public class IndexPropertiesCommon
    {
        public IndexPropertiesCommon(Index? index, TextBox rootsEdit)
        {
            if (index != null)
            {
                rootsEdit.Text = string.Join("\r\n", index._roots) + "\r\n";
            }
        }

        /// <summary>
        /// The roots in the box: its lines, trimmed, without the empty ones.
        /// </summary>
        internal static List<string> roots(TextBox rootsEdit)
        {
            return rootsEdit.Lines.Select(line => line.Trim()).Where(line => line != "").ToList();
        }

        /// <summary>
        /// Adds the folder the user picks as a root.
        /// </summary>
        public async Task BrowseButtonClick(Form owner, TextBox rootsEdit)
        {
            FolderBrowser2 browser = new FolderBrowser2 { Title = "Choose a folder to index" };
            if (await browser.ShowDialog(owner) == DialogResult.OK)
            {
                rootsEdit.Text = string.Join("\r\n", roots(rootsEdit).Append(browser.DirectoryPath)) + "\r\n";
            }
        }

        /// <summary>
        /// Removes the line the caret is on.
        /// </summary>
        public async Task DeleteButtonClick(TextBox rootsEdit)
        {
            int line = rootsEdit.Text.Substring(0, Math.Min(rootsEdit.SelectionStart, rootsEdit.Text.Length)).Count(c => c == '\n');
            List<string> lines = rootsEdit.Lines.ToList();
            if (line < lines.Count)
            {
                lines.RemoveAt(line);
                rootsEdit.Text = string.Join("\r\n", lines);
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// OK when there is at least one root and each exists; else says why and gives None.
        /// </summary>
        public async Task<DialogResult> OkButtonClick(TextBox rootsEdit)
        {
            List<string> folders = roots(rootsEdit);
            string? problem = folders.Count == 0 ? "Please give at least one folder to index."
                : folders.Where(folder => !CoreUtils.DirectoryExists(folder)).Select(folder => "The folder " + folder + " doesn't exist.").FirstOrDefault();
            if (problem == null)
            {
                return DialogResult.OK;
            }
            await Utils.MessageBox_ShowAsync(problem, Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return DialogResult.None;
        }
    }
}
