/*
 * Shows the stored options and writes them back on OK. The constructor reloads Settings and fills
 * the controls. OK checks the font size, reloads Settings again, copies the controls into it and
 * saves. Pattern boxes made read-only are left out of the save, and so is the start-up choice when
 * neither of its buttons is checked.
 */
using System.Drawing;

namespace PelneLin
{
    /// <summary>
    /// The options: the global inclusion and exclusion patterns (one a line; read-only when every
    /// open index is), what happens when a solution with no index opens, and the search and
    /// results options. OK stores them in Settings and saves it; the caller acts on changed
    /// patterns and font size.
    /// </summary>
    public class SettingsForm : FormWithSensibleFont
    {
        private PictureBox pictureBox1 = null!;
        private GroupBox patternsGroupBox = null!;
        private Label inclusionsLabel = null!;
        public TextBox inclusionsEdit = null!;
        private Label exclusionsLabel = null!;
        public TextBox exclusionsEdit = null!;
        private GroupBox onStartupGroupBox = null!;
        private RadioButton promptRadioButton = null!;
        private RadioButton notificationRadioButton = null!;
        private CheckBox workLikeGrepCheckBox = null!;
        private CheckBox openSingleHitSearchCheckBox = null!;
        private CheckBox openSingleHitFilterCheckBox = null!;
        private CheckBox stripResultLeadingSpaceCheckBox = null!;
        private Label hitFontSizeLabel = null!;
        private TextBox hitFontSizeTextBox = null!;
        private Button okButton = null!;
        private Button cancelButton = null!;

        public SettingsForm(bool allIndexesAreReadOnly)
        {
            InitializeComponent();
            Settings.PartialLoad();
            // The trailing line break leaves an empty last line, which patterns drops on OK.
            inclusionsEdit.Text = string.Join("\r\n", Settings.inclusions) + "\r\n";
            exclusionsEdit.Text = string.Join("\r\n", Settings.exclusions) + "\r\n";
            if (allIndexesAreReadOnly)
            {
                patternsGroupBox.Text += " (every open index is read-only so you can't change these)";
                inclusionsEdit.ReadOnly = true;
                exclusionsEdit.ReadOnly = true;
            }
            // A stored value that is neither of these two leaves both buttons unchecked.
            promptRadioButton.Checked = Settings.onStartup == OnStartup.PromptTray;
            notificationRadioButton.Checked = Settings.onStartup == OnStartup.Notification;
            workLikeGrepCheckBox.Checked = Settings.workLikeGrep;
            openSingleHitSearchCheckBox.Checked = Settings.openSingleHitSearch;
            openSingleHitFilterCheckBox.Checked = Settings.openSingleHitFilter;
            stripResultLeadingSpaceCheckBox.Checked = Settings.stripResultLeadingSpace;
            hitFontSizeTextBox.Text = Settings.hitFontSize.ToString();
        }

        /// <summary>
        /// A font size that is not a positive whole number keeps the dialog open. Settings are
        /// reloaded first so that only these options change.
        /// </summary>
        private async void okButton_Click(object? sender, EventArgs e)
        {
            // E.g. "12" passes, while "0", "-3", "12.5" and "" fail; setting DialogResult to None
            // overrides the OK button's own result, so the form stays open.
            if (!int.TryParse(hitFontSizeTextBox.Text.Trim(), out int hitFontSize) || hitFontSize < 1)
            {
                DialogResult = DialogResult.None;
                await Utils.MessageBox_ShowAsync("The font size must be a whole number of points.", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Settings.PartialLoad();
            // Read-only boxes are skipped, so the stored patterns stay as they were.
            if (!inclusionsEdit.ReadOnly)
            {
                Settings.inclusions = patterns(inclusionsEdit);
                Settings.exclusions = patterns(exclusionsEdit);
            }
            // With neither button checked (a value this form does not offer) the setting stays.
            if (promptRadioButton.Checked || notificationRadioButton.Checked)
            {
                Settings.onStartup = notificationRadioButton.Checked ? OnStartup.Notification : OnStartup.PromptTray;
            }
            // The check boxes and the font size are saved as they stand, whether or not they were
            // changed.
            Settings.workLikeGrep = workLikeGrepCheckBox.Checked;
            Settings.openSingleHitSearch = openSingleHitSearchCheckBox.Checked;
            Settings.openSingleHitFilter = openSingleHitFilterCheckBox.Checked;
            Settings.stripResultLeadingSpace = stripResultLeadingSpaceCheckBox.Checked;
            Settings.hitFontSize = hitFontSize;
            await Utils.SaveSettingsAsync();
        }

        /// <summary>
        /// The box's lines, trimmed, without the empty ones.
        /// </summary>
        private static string[] patterns(TextBox edit)
        {
            // E.g. the lines "  *.cs", "" and "*.txt " give *.cs and *.txt.
            return edit.Lines.Select(line => line.Trim()).Where(line => line != "").ToArray();
        }

        private void InitializeComponent()
        {
            pictureBox1 = new PictureBox();
            patternsGroupBox = new GroupBox();
            inclusionsLabel = new Label();
            inclusionsEdit = new TextBox();
            exclusionsLabel = new Label();
            exclusionsEdit = new TextBox();
            onStartupGroupBox = new GroupBox();
            promptRadioButton = new RadioButton();
            notificationRadioButton = new RadioButton();
            workLikeGrepCheckBox = new CheckBox();
            openSingleHitSearchCheckBox = new CheckBox();
            openSingleHitFilterCheckBox = new CheckBox();
            stripResultLeadingSpaceCheckBox = new CheckBox();
            hitFontSizeLabel = new Label();
            hitFontSizeTextBox = new TextBox();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();
            //
            // pictureBox1
            //
            pictureBox1.Image = PelneLin.Properties.Resources.indexfolder_48;
            pictureBox1.Location = new Point(19, 14);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(48, 48);
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox1.TabStop = false;
            //
            // patternsGroupBox
            //
            patternsGroupBox.Controls.Add(inclusionsLabel);
            patternsGroupBox.Controls.Add(inclusionsEdit);
            patternsGroupBox.Controls.Add(exclusionsLabel);
            patternsGroupBox.Controls.Add(exclusionsEdit);
            patternsGroupBox.Location = new Point(88, 14);
            patternsGroupBox.Name = "patternsGroupBox";
            patternsGroupBox.Size = new Size(560, 250);
            patternsGroupBox.TabIndex = 0;
            patternsGroupBox.Text = "Patterns for every index";
            //
            // inclusionsLabel
            //
            inclusionsLabel.Location = new Point(12, 22);
            inclusionsLabel.Name = "inclusionsLabel";
            inclusionsLabel.Size = new Size(260, 17);
            inclusionsLabel.Text = "Include files matching (one pattern a line):";
            //
            // inclusionsEdit
            //
            inclusionsEdit.AcceptsReturn = true;
            inclusionsEdit.Location = new Point(15, 42);
            inclusionsEdit.Multiline = true;
            inclusionsEdit.Name = "inclusionsEdit";
            inclusionsEdit.ScrollBars = ScrollBars.Vertical;
            inclusionsEdit.Size = new Size(255, 195);
            inclusionsEdit.TabIndex = 1;
            //
            // exclusionsLabel
            //
            exclusionsLabel.Location = new Point(288, 22);
            exclusionsLabel.Name = "exclusionsLabel";
            exclusionsLabel.Size = new Size(260, 17);
            exclusionsLabel.Text = "Exclude files matching (one pattern a line):";
            //
            // exclusionsEdit
            //
            exclusionsEdit.AcceptsReturn = true;
            exclusionsEdit.Location = new Point(291, 42);
            exclusionsEdit.Multiline = true;
            exclusionsEdit.Name = "exclusionsEdit";
            exclusionsEdit.ScrollBars = ScrollBars.Vertical;
            exclusionsEdit.Size = new Size(255, 195);
            exclusionsEdit.TabIndex = 2;
            //
            // onStartupGroupBox
            //
            onStartupGroupBox.Controls.Add(promptRadioButton);
            onStartupGroupBox.Controls.Add(notificationRadioButton);
            onStartupGroupBox.Location = new Point(88, 274);
            onStartupGroupBox.Name = "onStartupGroupBox";
            onStartupGroupBox.Size = new Size(560, 76);
            onStartupGroupBox.TabIndex = 3;
            onStartupGroupBox.Text = "When a __solution__ with no index opens";
            //
            // promptRadioButton
            //
            promptRadioButton.Location = new Point(15, 22);
            promptRadioButton.Name = "promptRadioButton";
            promptRadioButton.Size = new Size(530, 21);
            promptRadioButton.TabIndex = 4;
            promptRadioButton.Text = "Ask whether to create an index";
            //
            // notificationRadioButton
            //
            notificationRadioButton.Location = new Point(15, 46);
            notificationRadioButton.Name = "notificationRadioButton";
            notificationRadioButton.Size = new Size(530, 21);
            notificationRadioButton.TabIndex = 5;
            notificationRadioButton.Text = "Show a notification";
            //
            // workLikeGrepCheckBox
            //
            workLikeGrepCheckBox.Location = new Point(91, 360);
            workLikeGrepCheckBox.Name = "workLikeGrepCheckBox";
            workLikeGrepCheckBox.Size = new Size(550, 21);
            workLikeGrepCheckBox.TabIndex = 6;
            workLikeGrepCheckBox.Text = "Work like grep";
            //
            // openSingleHitSearchCheckBox
            //
            openSingleHitSearchCheckBox.Location = new Point(91, 384);
            openSingleHitSearchCheckBox.Name = "openSingleHitSearchCheckBox";
            openSingleHitSearchCheckBox.Size = new Size(550, 21);
            openSingleHitSearchCheckBox.TabIndex = 7;
            openSingleHitSearchCheckBox.Text = "Open the file when a search finds a single hit";
            //
            // openSingleHitFilterCheckBox
            //
            openSingleHitFilterCheckBox.Location = new Point(91, 408);
            openSingleHitFilterCheckBox.Name = "openSingleHitFilterCheckBox";
            openSingleHitFilterCheckBox.Size = new Size(550, 21);
            openSingleHitFilterCheckBox.TabIndex = 8;
            openSingleHitFilterCheckBox.Text = "Open the file when a filter-only search finds a single file";
            //
            // stripResultLeadingSpaceCheckBox
            //
            stripResultLeadingSpaceCheckBox.Location = new Point(91, 432);
            stripResultLeadingSpaceCheckBox.Name = "stripResultLeadingSpaceCheckBox";
            stripResultLeadingSpaceCheckBox.Size = new Size(550, 21);
            stripResultLeadingSpaceCheckBox.TabIndex = 9;
            stripResultLeadingSpaceCheckBox.Text = "Strip leading spaces from the results";
            //
            // hitFontSizeLabel
            //
            hitFontSizeLabel.Location = new Point(88, 463);
            hitFontSizeLabel.Name = "hitFontSizeLabel";
            hitFontSizeLabel.Size = new Size(160, 17);
            hitFontSizeLabel.Text = "Results font size (points):";
            //
            // hitFontSizeTextBox
            //
            hitFontSizeTextBox.Location = new Point(252, 460);
            hitFontSizeTextBox.Name = "hitFontSizeTextBox";
            hitFontSizeTextBox.Size = new Size(60, 23);
            hitFontSizeTextBox.TabIndex = 10;
            //
            // okButton
            //
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(464, 500);
            okButton.Name = "okButton";
            okButton.Size = new Size(87, 27);
            okButton.TabIndex = 11;
            okButton.Text = "OK";
            okButton.Click += new EventHandler(okButton_Click);
            //
            // cancelButton
            //
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(561, 500);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(87, 27);
            cancelButton.TabIndex = 12;
            cancelButton.Text = "Cancel";
            //
            // SettingsForm
            //
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(668, 542);
            Controls.Add(pictureBox1);
            Controls.Add(patternsGroupBox);
            Controls.Add(onStartupGroupBox);
            Controls.Add(workLikeGrepCheckBox);
            Controls.Add(openSingleHitSearchCheckBox);
            Controls.Add(openSingleHitFilterCheckBox);
            Controls.Add(stripResultLeadingSpaceCheckBox);
            Controls.Add(hitFontSizeLabel);
            Controls.Add(hitFontSizeTextBox);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SettingsForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Options";
            ResumeLayout(false);
        }
    }
}
