/*
 * Collects a location, a name and the root folders for a new index, pre-filled from the settings
 * and from the solution path. IndexPropertiesCommon handles Browse and Delete on the roots box and
 * checks the roots when OK is clicked. After that, the form checks the target folder, creates the
 * index, and saves the location in the settings.
 */
using System.Drawing;

namespace PelneLin
{
    /// <summary>
    /// Creates an index: where it goes, its name and the folders it indexes (a workspace's folder
    /// by default). OK creates it, which records it for the workspace when one is given; the
    /// caller opens it at locationTextBox + nameTextBox.
    /// </summary>
    public class IndexProperties : FormWithSensibleFont
    {
        private readonly string? _solutionPathname;
        private readonly IndexPropertiesCommon common;

        private Label locationLabel = null!;
        public TextBox locationTextBox = null!;
        private Label nameLabel = null!;
        public TextBox nameTextBox = null!;
        private Label rootsLabel = null!;
        private TextBox rootsEdit = null!;
        private Button rootBrowseButton = null!;
        private Button rootDeleteButton = null!;
        private Button okButton = null!;
        private Button cancelButton = null!;

        public IndexProperties(string? solutionPathname)
        {
            _solutionPathname = solutionPathname;
            InitializeComponent();
            common = new IndexPropertiesCommon(null, rootsEdit);
            Settings.PartialLoad();
            // The last location used for a new index wins; the default applies until one has been
            // saved below.
            locationTextBox.Text = Settings.lastNewIndexDir != "" ? Settings.lastNewIndexDir : Settings.defaultNewIndexDir;
            if (!string.IsNullOrEmpty(solutionPathname))
            {
                nameTextBox.Text = CoreUtils.deriveIndexFilename(solutionPathname);
                // The solution path may be a folder or a file, in which case its folder is used;
                // the line break ends the line, since each root takes one line.
                rootsEdit.Text = (CoreUtils.DirectoryExists(solutionPathname) ? solutionPathname : Path.GetDirectoryName(solutionPathname)) + "\r\n";
            }
        }

        private async void rootBrowseButton_Click(object? sender, EventArgs e)
        {
            await common.BrowseButtonClick(this, rootsEdit);
        }

        private async void rootDeleteButton_Click(object? sender, EventArgs e)
        {
            await common.DeleteButtonClick(rootsEdit);
        }

        /// <summary>
        /// Keeps the dialog open, saying why, unless the roots are good and the index is new.
        /// </summary>
        private async void okButton_Click(object? sender, EventArgs e)
        {
            // IndexPropertiesCommon decides the result from the roots box, and any result other
            // than OK stops here.
            DialogResult = await common.OkButtonClick(rootsEdit);
            if (DialogResult != DialogResult.OK)
            {
                return;
            }
            // Trimmed in the boxes too, since the callers open the index at their texts.
            locationTextBox.Text = locationTextBox.Text.Trim();
            nameTextBox.Text = nameTextBox.Text.Trim();
            string indexPathname = Path.Combine(locationTextBox.Text, nameTextBox.Text);
            // An existing folder is refused, so a new index never lands in one; the empty checks
            // are separate because Path.Combine still returns a path when a part is empty.
            if (nameTextBox.Text == "" || locationTextBox.Text == "" || CoreUtils.DirectoryExists(indexPathname))
            {
                DialogResult = DialogResult.None;
                await Utils.MessageBox_ShowAsync("Please give a location and a name for a new index; " + indexPathname + " already exists or is incomplete.", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            List<string> roots = IndexPropertiesCommon.roots(rootsEdit);
            // The first root goes to createIndex; when there are several, all of them, the first
            // included, are written one to a line in roots.txt inside the new index folder.
            await Index.createIndex(indexPathname, roots[0], _solutionPathname!);
            if (roots.Count > 1)
            {
                File.WriteAllLines(Path.Combine(indexPathname, "roots.txt"), roots);
            }
            // Reloaded first so that lastNewIndexDir is the only change this saves.
            Settings.PartialLoad();
            Settings.lastNewIndexDir = locationTextBox.Text;
            await Utils.SaveSettingsAsync();
        }

        private void InitializeComponent()
        {
            locationLabel = new Label();
            locationTextBox = new TextBox();
            nameLabel = new Label();
            nameTextBox = new TextBox();
            rootsLabel = new Label();
            rootsEdit = new TextBox();
            rootBrowseButton = new Button();
            rootDeleteButton = new Button();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();
            //
            // locationLabel
            //
            locationLabel.Location = new Point(12, 15);
            locationLabel.Name = "locationLabel";
            locationLabel.Size = new Size(110, 20);
            locationLabel.TabIndex = 0;
            locationLabel.Text = "Location:";
            //
            // locationTextBox
            //
            locationTextBox.Location = new Point(128, 12);
            locationTextBox.Name = "locationTextBox";
            locationTextBox.Size = new Size(380, 23);
            locationTextBox.TabIndex = 1;
            //
            // nameLabel
            //
            nameLabel.Location = new Point(12, 44);
            nameLabel.Name = "nameLabel";
            nameLabel.Size = new Size(110, 20);
            nameLabel.TabIndex = 2;
            nameLabel.Text = "Name:";
            //
            // nameTextBox
            //
            nameTextBox.Location = new Point(128, 41);
            nameTextBox.Name = "nameTextBox";
            nameTextBox.Size = new Size(380, 23);
            nameTextBox.TabIndex = 3;
            //
            // rootsLabel
            //
            rootsLabel.Location = new Point(12, 73);
            rootsLabel.Name = "rootsLabel";
            rootsLabel.Size = new Size(110, 40);
            rootsLabel.TabIndex = 4;
            rootsLabel.Text = "Folders to index (one a line):";
            //
            // rootsEdit
            //
            rootsEdit.Location = new Point(128, 70);
            rootsEdit.Multiline = true;
            rootsEdit.Name = "rootsEdit";
            rootsEdit.ScrollBars = ScrollBars.Vertical;
            rootsEdit.Size = new Size(380, 80);
            rootsEdit.TabIndex = 5;
            //
            // rootBrowseButton
            //
            rootBrowseButton.Location = new Point(514, 70);
            rootBrowseButton.Name = "rootBrowseButton";
            rootBrowseButton.Size = new Size(90, 27);
            rootBrowseButton.TabIndex = 6;
            rootBrowseButton.Text = "Browse...";
            rootBrowseButton.Click += new EventHandler(rootBrowseButton_Click);
            //
            // rootDeleteButton
            //
            rootDeleteButton.Location = new Point(514, 103);
            rootDeleteButton.Name = "rootDeleteButton";
            rootDeleteButton.Size = new Size(90, 27);
            rootDeleteButton.TabIndex = 7;
            rootDeleteButton.Text = "Delete";
            rootDeleteButton.Click += new EventHandler(rootDeleteButton_Click);
            //
            // okButton
            //
            okButton.Location = new Point(418, 165);
            okButton.Name = "okButton";
            okButton.Size = new Size(90, 27);
            okButton.TabIndex = 8;
            okButton.Text = "OK";
            okButton.Click += new EventHandler(okButton_Click);
            //
            // cancelButton
            //
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(514, 165);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(90, 27);
            cancelButton.TabIndex = 9;
            cancelButton.Text = "Cancel";
            //
            // IndexProperties
            //
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(616, 204);
            Controls.Add(locationLabel);
            Controls.Add(locationTextBox);
            Controls.Add(nameLabel);
            Controls.Add(nameTextBox);
            Controls.Add(rootsLabel);
            Controls.Add(rootsEdit);
            Controls.Add(rootBrowseButton);
            Controls.Add(rootDeleteButton);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "IndexProperties";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "New index";
            ResumeLayout(false);
        }
    }
}
