/*
 * The form is a dialog that shows an index's root directories, its own inclusion and exclusion
 * patterns with their ignore-global flags, and this solution's path-mapping prefixes and open
 * mode. The constructor fills the controls from the index and its per-solution properties. Adding,
 * removing and validating roots is handed to an IndexPropertiesCommon helper that is bound to the
 * roots box. The Apply handler runs its checks and sets DialogResult back to None to keep the
 * dialog open when one fails. Nothing in this class writes the edited values back, and the edited
 * controls are public.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using SolmeriaForms;
using IndexCore;

namespace PelneLin
{
    /// <summary>
    /// Dialog for editing an index's roots and its extra inclusion and exclusion patterns, plus
    /// this solution's path mapping and open mode.
    /// </summary>
    public class IndexPropertiesFull : FormWithSensibleFont
    {
        public List<List<string>> mappings;
        /// <summary>
        /// Used only to fill the $SOLUTION placeholder in the title of the per-solution group box.
        /// </summary>
        private string _solutionPathname;
        /// <summary>
        /// Helper for root-directory editing, shared by the browse, remove and Apply handlers, and
        /// bound to rootsEdit when it is created.
        /// </summary>
        private IndexPropertiesCommon common;

        private IContainer components;
        private GroupBox allSolutionsGroupBox;
        private Panel okCancelPanel;
        private Button okButton;
        private Button cancelButton;
        private PictureBox pictureBox1;
        private GroupBox thisSolutionGroupBox;
        private Label label5;
        public RadioButton readWriteRadioButton;
        public RadioButton readOnlyRadioButton;
        private Label label7;
        private Label label6;
        private Label label4;
        public TextBox resultsPrefixTextBox;
        public TextBox indexPrefixTextBox;
        private Label label8;
        public CheckBox ignoreGlobalExclusionsCheckbox;
        public CheckBox ignoreGlobalInclusionsCheckbox;
        public TextBox exclusionsEdit;
        private Label label2;
        public TextBox inclusionsEdit;
        private Label label1;
        private Button rootDeleteButton;
        private Button rootBrowseButton;
        public TextBox rootsEdit;
        private Label label3;

        public IndexPropertiesFull(Index index,string solutionPathname)
        {
            // After an emergency stop, the constructor returns before InitializeComponent, so the
            // form has no controls.
            if (CrashDialog.emergencyStop) return;
            try
            {
                _solutionPathname = solutionPathname;
                InitializeComponent();
                // This must run after InitializeComponent, because rootsEdit is still null before
                // then.
                common = new IndexPropertiesCommon(index, rootsEdit);
                // Per-solution properties: the read-only flag and the two mapping prefixes that
                // fill the lower group box.
                SolutionIndex p = index.getProperties();
                // When the index is open read-only, the controls for settings shared by all
                // solutions are disabled. The per-solution mapping and open mode stay editable.
                if (p.isReadOnly)
                {
                    // The text is appended to the designer title rather than replacing it.
                    allSolutionsGroupBox.Text += " (the index is open read-only so you can't change these)";
                    rootsEdit.Enabled = false;
                    rootBrowseButton.Enabled = false;
                    rootDeleteButton.Enabled = false;
                    inclusionsEdit.Enabled = false;
                    ignoreGlobalInclusionsCheckbox.Enabled = false;
                    exclusionsEdit.Enabled = false;
                    ignoreGlobalExclusionsCheckbox.Enabled = false;
                }
                // For example, a solution at C:\work\app.sln turns "... ($SOLUTION)" into "...
                // (C:\work\app.sln)".
                thisSolutionGroupBox.Text = thisSolutionGroupBox.Text.Replace("$SOLUTION", _solutionPathname);
                // Private exclusion patterns
                string exclusionsText = "";
                // Patterns are joined one per line. For exclusions ["obj", "bin"], this builds
                // "obj\r\nbin\r\n", and after Trim and the appended CRLF the box gets the same
                // text. Trim also removes blanks at the start of the first pattern and at the end
                // of the last one.
                foreach (string s in index._settings.exclusions)
                {
                    exclusionsText += s + "\r\n";
                }
                // Trim then append one CRLF, so the box ends on a fresh line. An empty list gives
                // just "\r\n".
                exclusionsEdit.Text = exclusionsText.Trim() + "\r\n";
                ignoreGlobalExclusionsCheckbox.Checked = index._settings.ignoreGlobalExclusions;
                // Private inclusion patterns
                string inclusionsText = "";
                foreach (string s in index._settings.inclusions)
                {
                    inclusionsText += s + "\r\n";
                }
                inclusionsEdit.Text = inclusionsText.Trim() + "\r\n";
                ignoreGlobalInclusionsCheckbox.Checked = index._settings.ignoreGlobalInclusions;
                // Mappings affecting index access
                indexPrefixTextBox.Text = p.indexPrefix;
                resultsPrefixTextBox.Text = p.resultsPrefix;
                // Both radio buttons are set explicitly, because the designer checks read-write by
                // default.
                readOnlyRadioButton.Checked = p.isReadOnly;
                readWriteRadioButton.Checked = !p.isReadOnly;
            }
            catch (Exception ex)
            {
                // An exception anywhere in the constructor is reported as fatal, and the form may
                // be left half-built.
                CrashDialog.ShowCrashDialog_Fatal(ex);
            }
        }

        /// <summary>
        /// The background is drawn by a shared utility. The all-solutions group box and the button
        /// panel have a transparent back colour, so it shows through them.
        /// </summary>
        private void IndexPropertiesFull_Paint(object sender, PaintEventArgs e)
        {
            Utils.PaintDialogBackground(sender, e);
        }


        /// <summary>
        /// The form and the roots box are passed on; the helper decides what, if anything, is added
        /// to the box.
        /// </summary>
        private async void rootBrowseButton_Click(object sender, EventArgs ev)
        {
            await common.BrowseButtonClick(this, rootsEdit);
        }

        /// <summary>
        /// Which lines are removed is decided by the helper, which works on the roots box it is
        /// given.
        /// </summary>
        private async void rootDeleteButton_Click(object sender, EventArgs ev)
        {
            await common.DeleteButtonClick(rootsEdit);
        }

        /// <summary>
        /// The Apply button is also the form's AcceptButton, so pressing Enter runs the same
        /// checks.
        /// </summary>
        private async void okButton_Click(object sender, EventArgs ev)
        {
            // The roots box is disabled only when the index is open read-only. In that case the
            // shared settings can't change, so root and pattern validation is skipped.
            if (rootsEdit.Enabled)
            {
                // Setting DialogResult on this form closes it unless a later check resets it to
                // None. The Apply button also carries DialogResult.OK, so every rejection below
                // must reset it.
                DialogResult = await common.OkButtonClick(rootsEdit);
                // Because of Trim, a box that holds only blank lines counts as having no
                // inclusions.
                if (DialogResult == DialogResult.OK && inclusionsEdit.Text.Trim() == "" && ignoreGlobalInclusionsCheckbox.Checked)
                {
                    await Utils.MessageBox_ShowAsync("You don't have any inclusions and you're ignoring the defaults.  No files would be included.",
                        Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.None;
                }
                // Shows a note when global inclusions are exactly "*", local patterns are given
                // and the ignore box is unchecked, because local inclusions then change nothing.
                // This check runs even if the previous check already reset DialogResult, so the
                // user can see two messages.
                if (DialogResult == DialogResult.OK
                    && inclusionsEdit.Text.Trim() != "" // specified some inclusions
                    && Settings.inclusions.Length == 1 && Settings.inclusions[0] == "*" // ineffective because global inclusions are "*"
                    && !ignoreGlobalInclusionsCheckbox.Checked) // not asking to ignore anything
                {
                    // Only a global list with exactly one entry, "*", triggers this. A list such
                    // as ["*", "*.cs"] does not.
                    await Utils.MessageBox_ShowAsync("Your global inclusions (from More / Options) already include everything, so adding inclusions here will have no effect.  Do you need to check \"Ignore the global inclusion patterns\"?",
                        Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.None;
                }
            }
            // Both mapping prefixes must be given, or neither. Focus goes to the empty one. This
            // check runs even when the index is read-only, because the mapping belongs to this
            // solution only.
            if ((indexPrefixTextBox.Text == "") != (resultsPrefixTextBox.Text == ""))
            {
                // Example: index prefix "C:\checkout" with an empty results prefix gives false !=
                // true, so the dialog stays open and focus moves to the results box.
                await Utils.MessageBox_ShowAsync("If you specify one side of a directory mapping, you must also specify the other side.", Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.None;
                (indexPrefixTextBox.Text == "" ? indexPrefixTextBox : resultsPrefixTextBox).Focus();
            }
        }

        private void IndexPropertiesFull_Load(object sender, EventArgs e)
        {
            // Puts the caret at the start of the roots box without selecting its text.
            rootsEdit.SelectionStart = 0;
            rootsEdit.DeselectAll();
        }

        /// <summary>
        /// The designer container is disposed only when it was created; base.Dispose disposes the
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: it builds the controls, puts the roots and pattern fields in the upper
        /// group box and the mapping and open-mode fields in the lower one, and wires the Click,
        /// Load and Paint handlers. Layout is suspended while children are added and resumed at the
        /// end. Cancel is the CancelButton, so Escape closes the dialog with DialogResult.Cancel
        /// without running any check.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(IndexPropertiesFull));
            allSolutionsGroupBox = new GroupBox();
            okCancelPanel = new Panel();
            okButton = new Button();
            cancelButton = new Button();
            pictureBox1 = new PictureBox();
            thisSolutionGroupBox = new GroupBox();
            resultsPrefixTextBox = new TextBox();
            indexPrefixTextBox = new TextBox();
            label8 = new Label();
            label7 = new Label();
            label6 = new Label();
            label4 = new Label();
            readWriteRadioButton = new RadioButton();
            readOnlyRadioButton = new RadioButton();
            label5 = new Label();
            ignoreGlobalInclusionsCheckbox = new CheckBox();
            rootDeleteButton = new Button();
            ignoreGlobalExclusionsCheckbox = new CheckBox();
            rootBrowseButton = new Button();
            label3 = new Label();
            exclusionsEdit = new TextBox();
            inclusionsEdit = new TextBox();
            rootsEdit = new TextBox();
            label2 = new Label();
            label1 = new Label();
            allSolutionsGroupBox.SuspendLayout();
            okCancelPanel.SuspendLayout();
            ((ISupportInitialize)pictureBox1).BeginInit();
            thisSolutionGroupBox.SuspendLayout();
            SuspendLayout();
            //
            // allSolutionsGroupBox
            //
            allSolutionsGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            allSolutionsGroupBox.BackColor = Color.Transparent;
            allSolutionsGroupBox.Controls.Add(ignoreGlobalExclusionsCheckbox);
            allSolutionsGroupBox.Controls.Add(ignoreGlobalInclusionsCheckbox);
            allSolutionsGroupBox.Controls.Add(exclusionsEdit);
            allSolutionsGroupBox.Controls.Add(label2);
            allSolutionsGroupBox.Controls.Add(inclusionsEdit);
            allSolutionsGroupBox.Controls.Add(label1);
            allSolutionsGroupBox.Controls.Add(rootDeleteButton);
            allSolutionsGroupBox.Controls.Add(rootBrowseButton);
            allSolutionsGroupBox.Controls.Add(rootsEdit);
            allSolutionsGroupBox.Controls.Add(label3);
            allSolutionsGroupBox.Location = new Point(122, 17);
            allSolutionsGroupBox.Name = "allSolutionsGroupBox";
            allSolutionsGroupBox.Size = new Size(692, 340);
            allSolutionsGroupBox.TabIndex = 0;
            allSolutionsGroupBox.TabStop = false;
            allSolutionsGroupBox.Text = "Properties affecting all the __solution__s that use this index";
            //
            // okCancelPanel
            //
            okCancelPanel.Anchor = AnchorStyles.Bottom;
            okCancelPanel.BackColor = Color.Transparent;
            okCancelPanel.Controls.Add(cancelButton);
            okCancelPanel.Controls.Add(okButton);
            okCancelPanel.Location = new Point(341, 576);
            okCancelPanel.Name = "okCancelPanel";
            okCancelPanel.Size = new Size(233, 40);
            okCancelPanel.TabIndex = 40;
            //
            // okButton
            //
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(29, 7);
            okButton.Name = "okButton";
            okButton.Size = new Size(85, 27);
            okButton.TabIndex = 45;
            okButton.Text = "Apply";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += new EventHandler(okButton_Click);
            //
            // cancelButton
            //
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(121, 7);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(85, 27);
            cancelButton.TabIndex = 46;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            //
            // pictureBox1
            //
            pictureBox1.Image = PelneLin.Properties.Resources.indexfolder_48;
            pictureBox1.Location = new Point(19, 14);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(48, 48);
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox1.TabIndex = 20;
            pictureBox1.TabStop = false;
            //
            // thisSolutionGroupBox
            //
            thisSolutionGroupBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            thisSolutionGroupBox.Controls.Add(readWriteRadioButton);
            thisSolutionGroupBox.Controls.Add(readOnlyRadioButton);
            thisSolutionGroupBox.Controls.Add(label5);
            thisSolutionGroupBox.Controls.Add(resultsPrefixTextBox);
            thisSolutionGroupBox.Controls.Add(label8);
            thisSolutionGroupBox.Controls.Add(indexPrefixTextBox);
            thisSolutionGroupBox.Controls.Add(label7);
            thisSolutionGroupBox.Controls.Add(label6);
            thisSolutionGroupBox.Controls.Add(label4);
            thisSolutionGroupBox.Location = new Point(122, 378);
            thisSolutionGroupBox.Name = "thisSolutionGroupBox";
            thisSolutionGroupBox.Size = new Size(692, 178);
            thisSolutionGroupBox.TabIndex = 30;
            thisSolutionGroupBox.TabStop = false;
            thisSolutionGroupBox.Text = "Properties affecting just this __solution__ ($SOLUTION)";
            //
            // resultsPrefixTextBox
            //
            resultsPrefixTextBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            resultsPrefixTextBox.Location = new Point(352, 95);
            resultsPrefixTextBox.Name = "resultsPrefixTextBox";
            resultsPrefixTextBox.Size = new Size(310, 23);
            resultsPrefixTextBox.TabIndex = 38;
            //
            // indexPrefixTextBox
            //
            indexPrefixTextBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            indexPrefixTextBox.Location = new Point(21, 95);
            indexPrefixTextBox.Name = "indexPrefixTextBox";
            indexPrefixTextBox.Size = new Size(300, 23);
            indexPrefixTextBox.TabIndex = 36;
            //
            // label8
            //
            label8.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label8.Location = new Point(350, 75);
            label8.Name = "label8";
            label8.Size = new Size(320, 18);
            label8.TabIndex = 37;
            label8.Text = "to this prefix in your search results (eg. \\\\server1\\share)";
            //
            // label7
            //
            label7.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label7.Location = new Point(20, 75);
            label7.Name = "label7";
            label7.Size = new Size(285, 18);
            label7.TabIndex = 35;
            label7.Text = "Change this prefix in the index (eg. C:\\checkout)";
            //
            // label6
            //
            label6.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label6.Location = new Point(20, 47);
            label6.Name = "label6";
            label6.Size = new Size(532, 18);
            label6.TabIndex = 33;
            label6.Text = "The index refers to code in C:\\checkout\\... but you see it in \\\\server1\\share\\... (or maybe S:\\...)";
            //
            // label4
            //
            label4.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label4.Location = new Point(20, 27);
            label4.Name = "label4";
            label4.Size = new Size(669, 18);
            label4.TabIndex = 32;
            label4.Text = "Directory mapping: someone creates an index for C:\\checkout and then shares the code and the index on the network.";
            //
            // readWriteRadioButton
            //
            readWriteRadioButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            readWriteRadioButton.Checked = true;
            readWriteRadioButton.Location = new Point(259, 139);
            readWriteRadioButton.Name = "readWriteRadioButton";
            readWriteRadioButton.Size = new Size(277, 20);
            readWriteRadioButton.TabIndex = 42;
            readWriteRadioButton.TabStop = true;
            readWriteRadioButton.Text = "Keep it up to date as the source files change";
            readWriteRadioButton.UseVisualStyleBackColor = true;
            //
            // readOnlyRadioButton
            //
            readOnlyRadioButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            readOnlyRadioButton.Location = new Point(164, 139);
            readOnlyRadioButton.Name = "readOnlyRadioButton";
            readOnlyRadioButton.Size = new Size(85, 20);
            readOnlyRadioButton.TabIndex = 41;
            readOnlyRadioButton.Text = "Read-only";
            readOnlyRadioButton.UseVisualStyleBackColor = true;
            //
            // label5
            //
            label5.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label5.Location = new Point(22, 140);
            label5.Name = "label5";
            label5.RightToLeft = RightToLeft.No;
            label5.Size = new Size(139, 18);
            label5.TabIndex = 40;
            label5.Text = "How to open the index:";
            //
            // ignoreGlobalInclusionsCheckbox
            //
            ignoreGlobalInclusionsCheckbox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            ignoreGlobalInclusionsCheckbox.Location = new Point(21, 299);
            ignoreGlobalInclusionsCheckbox.Name = "ignoreGlobalInclusionsCheckbox";
            ignoreGlobalInclusionsCheckbox.Size = new Size(232, 22);
            ignoreGlobalInclusionsCheckbox.TabIndex = 23;
            ignoreGlobalInclusionsCheckbox.Text = "Ignore the global inclusion patterns";
            ignoreGlobalInclusionsCheckbox.UseVisualStyleBackColor = true;
            //
            // rootDeleteButton
            //
            rootDeleteButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            rootDeleteButton.Location = new Point(583, 85);
            rootDeleteButton.Name = "rootDeleteButton";
            rootDeleteButton.Size = new Size(84, 27);
            rootDeleteButton.TabIndex = 12;
            rootDeleteButton.Text = "Remove";
            rootDeleteButton.UseVisualStyleBackColor = true;
            rootDeleteButton.Click += new EventHandler(rootDeleteButton_Click);
            //
            // ignoreGlobalExclusionsCheckbox
            //
            ignoreGlobalExclusionsCheckbox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            ignoreGlobalExclusionsCheckbox.Location = new Point(352, 299);
            ignoreGlobalExclusionsCheckbox.Name = "ignoreGlobalExclusionsCheckbox";
            ignoreGlobalExclusionsCheckbox.Size = new Size(233, 22);
            ignoreGlobalExclusionsCheckbox.TabIndex = 27;
            ignoreGlobalExclusionsCheckbox.Text = "Ignore the global exclusion patterns";
            ignoreGlobalExclusionsCheckbox.UseVisualStyleBackColor = true;
            //
            // rootBrowseButton
            //
            rootBrowseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            rootBrowseButton.Location = new Point(583, 52);
            rootBrowseButton.Name = "rootBrowseButton";
            rootBrowseButton.Size = new Size(84, 27);
            rootBrowseButton.TabIndex = 11;
            rootBrowseButton.Text = "Add...";
            rootBrowseButton.UseVisualStyleBackColor = true;
            rootBrowseButton.Click += new EventHandler(rootBrowseButton_Click);
            //
            // label3
            //
            label3.Location = new Point(17, 29);
            label3.Name = "label3";
            label3.Size = new Size(267, 18);
            label3.TabIndex = 5;
            label3.Text = "&Root directories; full pathnames, one per line:";
            //
            // exclusionsEdit
            //
            exclusionsEdit.AcceptsReturn = true;
            exclusionsEdit.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            exclusionsEdit.Location = new Point(358, 202);
            exclusionsEdit.Multiline = true;
            exclusionsEdit.Name = "exclusionsEdit";
            exclusionsEdit.ScrollBars = ScrollBars.Vertical;
            exclusionsEdit.Size = new Size(310, 87);
            exclusionsEdit.TabIndex = 32;
            //
            // inclusionsEdit
            //
            inclusionsEdit.AcceptsReturn = true;
            inclusionsEdit.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            inclusionsEdit.Location = new Point(26, 202);
            inclusionsEdit.Multiline = true;
            inclusionsEdit.Name = "inclusionsEdit";
            inclusionsEdit.ScrollBars = ScrollBars.Vertical;
            inclusionsEdit.Size = new Size(300, 87);
            inclusionsEdit.TabIndex = 30;
            //
            // rootsEdit
            //
            rootsEdit.AcceptsReturn = true;
            rootsEdit.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            rootsEdit.Location = new Point(26, 52);
            rootsEdit.Multiline = true;
            rootsEdit.Name = "rootsEdit";
            rootsEdit.ScrollBars = ScrollBars.Vertical;
            rootsEdit.Size = new Size(537, 107);
            rootsEdit.TabIndex = 28;
            //
            // label2
            //
            label2.Location = new Point(354, 179);
            label2.Name = "label2";
            label2.Size = new Size(315, 18);
            label2.TabIndex = 31;
            label2.Text = "Additional file/directory &exclusion patterns for this index:";
            //
            // label1
            //
            label1.Location = new Point(23, 179);
            label1.Name = "label1";
            label1.Size = new Size(274, 18);
            label1.TabIndex = 29;
            label1.Text = "Additional file &inclusion patterns for this index:";
            //
            // IndexPropertiesFull
            //
            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.Window;
            CancelButton = cancelButton;
            ClientSize = new Size(833, 630);
            Controls.Add(okCancelPanel);
            Controls.Add(thisSolutionGroupBox);
            Controls.Add(allSolutionsGroupBox);
            Controls.Add(pictureBox1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(847, 660);
            Name = "IndexPropertiesFull";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Index properties";
            Load += new EventHandler(IndexPropertiesFull_Load);
            Paint += new PaintEventHandler(IndexPropertiesFull_Paint);
            allSolutionsGroupBox.ResumeLayout(false);
            allSolutionsGroupBox.PerformLayout();
            okCancelPanel.ResumeLayout(false);
            ((ISupportInitialize)pictureBox1).EndInit();
            thisSolutionGroupBox.ResumeLayout(false);
            thisSolutionGroupBox.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
