/*
 * Shows a dialog that lists indexes, lets the user filter and pick one, and asks whether to open
 * it read-only or keep it up to date. populateList rebuilds the list through Settings from the
 * lower-cased filter text and the composite index, then re-checks whether Open should be enabled.
 * The same check controls selection changes and double-clicks. The browse button hands the filter
 * box and list view to a shared helper. After the dialog closes, the caller reads DialogResult
 * (OK, Cancel, or Retry for create), then selectedIndexDirectory and isReadOnly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PelneLin
{
    public class OpenIndex : FormWithSensibleFont, IListPopulator
    {
        /// <summary>
        /// Passed unchanged to Settings.populateIndexList on every rebuild; nothing else in this
        /// form reads it.
        /// </summary>
        private CompositeIndex _index;
        private IndexesDialogCommon _common;

        private IContainer components;
        private Button okButton;
        private Button cancelButton;
        private Label label1;
        private RadioButton readOnlyRadioButton;
        private RadioButton radioButton1;
        private ListView indexesListView;
        private ColumnHeader columnHeaderOpen;
        private ColumnHeader columnHeaderLocation;
        private ColumnHeader columnHeaderSolutions;
        private Label label3;
        private Button browseButton;
        private PictureBox pictureBox1;
        private Button createIndexButton;
        private TextBox filterTextBox;
        private Label label2;
        private ColumnHeader columnHeaderName;
        private ColumnHeader columnHeaderRoots;

        public OpenIndex(CompositeIndex index, bool showCreateButton)
        {
            _index = index;
            // The helper is given this form before any control exists; it receives the filter box
            // and list view only later, when the browse button is clicked.
            _common = new IndexesDialogCommon(this);
            InitializeComponent();
            // With the button hidden, the dialog can never return Retry.
            if (!showCreateButton)
            {
                createIndexButton.Hide();
            }
            // This must follow InitializeComponent because it reads the filter box and fills the
            // list view.
            populateList(null);
        }

        public void populateList(String indexPathnameToSelect)
        {
            // The filter text is lower-cased before it is passed on, so the list is rebuilt on
            // every keystroke.
            Settings.populateIndexList(filterTextBox.Text.ToLowerInvariant(), _index, indexesListView, indexPathnameToSelect);
            // Selecting rows here raises no ItemSelectionChanged, so Open follows the new selection.
            okButton.Enabled = isSelectionValid();
        }

        /// <summary>
        /// Returns null when no row is selected; otherwise the index directory is the Location cell
        /// joined with the Name cell.
        /// </summary>
        public String selectedIndexDirectory()
        {
            if (indexesListView.SelectedIndices.Count > 0)
            {
                // MultiSelect is off, so the first selected index is the only one.
                ListViewItem item = indexesListView.Items[indexesListView.SelectedIndices[0]];
                String location = item.SubItems[Settings.I_LOCATION].Text;
                String name = item.SubItems[Settings.I_NAME].Text;
                // Example: a Location of "C:\idx" and a Name of "app" give "C:\idx\app".
                return Path.Combine(location, name);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The other radio button starts checked, so this is false unless the user picks read-only.
        /// </summary>
        public bool isReadOnly()
        {
            return readOnlyRadioButton.Checked;
        }

        private void filterTextBox_TextChanged(object sender, EventArgs e)
        {
            populateList(null);
        }

        private void indexesListView_DoubleClick(object sender, EventArgs e)
        {
            // The dialog closes only for a valid row; other double-clicks are ignored.
            if (isSelectionValid())
            {
                this.DialogResult = DialogResult.OK;
            }
        }

        private async void browseButton_Click(object sender, EventArgs e)
        {
            // An awaited event handler has to be async void; an exception escaping the await is
            // raised on the UI thread instead of being returned to a caller.
            await _common.onBrowseButtonClick(this, filterTextBox, indexesListView);
        }

        private void createIndexButton_Click(object sender, EventArgs e)
        {
            // Retry tells the caller the user wants a new index created, not one opened.
            this.DialogResult = DialogResult.Retry;
        }

        private void OpenIndex_Paint(object sender, PaintEventArgs e) => Utils.PaintDialogBackground(sender, e);

        private void indexesListView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            // This fires on deselection as well as selection, so clearing the selection disables
            // Open.
            okButton.Enabled = isSelectionValid();
        }

        /// <summary>
        /// Only a single row whose "Open?" cell is empty counts, so an index that is already open
        /// can't be chosen by Open, Enter or double-click.
        /// </summary>
        private bool isSelectionValid()
        {
            return indexesListView.SelectedItems.Count == 1
                && indexesListView.SelectedItems[0].SubItems[Settings.I_IS_OPEN].Text == "";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// okButton and cancelButton carry DialogResult OK and Cancel and are also the form's
        /// AcceptButton and CancelButton, so Enter and Escape close the dialog with those results
        /// without extra handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.label1 = new Label();
            this.readOnlyRadioButton = new RadioButton();
            this.radioButton1 = new RadioButton();
            this.indexesListView = new ListView();
            this.columnHeaderLocation = new ColumnHeader();
            this.columnHeaderName = new ColumnHeader();
            this.columnHeaderOpen = new ColumnHeader();
            this.columnHeaderRoots = new ColumnHeader();
            this.columnHeaderSolutions = new ColumnHeader();
            this.label3 = new Label();
            this.browseButton = new Button();
            this.pictureBox1 = new PictureBox();
            this.createIndexButton = new Button();
            this.filterTextBox = new TextBox();
            this.label2 = new Label();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.Anchor = AnchorStyles.Bottom;
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(510, 473);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(99, 27);
            this.okButton.TabIndex = 20;
            this.okButton.Text = "Open";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = AnchorStyles.Bottom;
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(617, 473);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(99, 27);
            this.cancelButton.TabIndex = 21;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Bottom;
            this.label1.Location = new Point(354, 437);
            this.label1.Name = "label1";
            this.label1.RightToLeft = RightToLeft.No;
            this.label1.Size = new Size(142, 19);
            this.label1.TabIndex = 10;
            this.label1.Text = "How to open the index:";
            // 
            // readOnlyRadioButton
            // 
            this.readOnlyRadioButton.Anchor = AnchorStyles.Bottom;
            this.readOnlyRadioButton.Location = new Point(498, 435);
            this.readOnlyRadioButton.Name = "readOnlyRadioButton";
            this.readOnlyRadioButton.Size = new Size(89, 22);
            this.readOnlyRadioButton.TabIndex = 11;
            this.readOnlyRadioButton.Text = "Read-only";
            this.readOnlyRadioButton.UseVisualStyleBackColor = true;
            // 
            // radioButton1
            // 
            this.radioButton1.Anchor = AnchorStyles.Bottom;
            this.radioButton1.Checked = true;
            this.radioButton1.Location = new Point(593, 435);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new Size(293, 22);
            this.radioButton1.TabIndex = 12;
            this.radioButton1.TabStop = true;
            this.radioButton1.Text = "Keep it up to date as the source files change";
            this.radioButton1.UseVisualStyleBackColor = true;
            // 
            // indexesListView
            // 
            this.indexesListView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.indexesListView.Columns.AddRange(new ColumnHeader[] {
                this.columnHeaderLocation,
                this.columnHeaderName,
                this.columnHeaderOpen,
                this.columnHeaderRoots,
                this.columnHeaderSolutions});
            this.indexesListView.FullRowSelect = true;
            this.indexesListView.HideSelection = false;
            this.indexesListView.Location = new Point(152, 54);
            this.indexesListView.MultiSelect = false;
            this.indexesListView.Name = "indexesListView";
            this.indexesListView.Size = new Size(1038, 359);
            this.indexesListView.TabIndex = 1;
            this.indexesListView.UseCompatibleStateImageBehavior = false;
            this.indexesListView.View = View.Details;
            this.indexesListView.ItemSelectionChanged += new ListViewItemSelectionChangedEventHandler(this.indexesListView_ItemSelectionChanged);
            this.indexesListView.DoubleClick += new EventHandler(this.indexesListView_DoubleClick);
            // 
            // columnHeaderLocation
            // 
            this.columnHeaderLocation.Text = "Location";
            this.columnHeaderLocation.Width = 210;
            // 
            // columnHeaderName
            // 
            this.columnHeaderName.Text = "Name";
            this.columnHeaderName.Width = 190;
            // 
            // columnHeaderOpen
            // 
            this.columnHeaderOpen.Text = "Open?";
            this.columnHeaderOpen.Width = 50;
            // 
            // columnHeaderRoots
            // 
            this.columnHeaderRoots.Text = "Roots";
            this.columnHeaderRoots.Width = 210;
            // 
            // columnHeaderSolutions
            // 
            this.columnHeaderSolutions.Text = "Used by";
            this.columnHeaderSolutions.Width = 200;
            // 
            // label3
            // 
            this.label3.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new Point(148, 25);
            this.label3.Name = "label3";
            this.label3.Size = new Size(70, 19);
            this.label3.TabIndex = 30;
            this.label3.Text = "Indexes:";
            // 
            // browseButton
            // 
            this.browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.browseButton.Location = new Point(1041, 22);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new Size(149, 27);
            this.browseButton.TabIndex = 42;
            this.browseButton.Text = "Browse for an index...";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new EventHandler(this.browseButton_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Properties.Resources.indexfolder_48;
            this.pictureBox1.Location = new Point(19, 14);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(48, 48);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            this.pictureBox1.TabIndex = 21;
            this.pictureBox1.TabStop = false;
            // 
            // createIndexButton
            // 
            this.createIndexButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.createIndexButton.Location = new Point(911, 22);
            this.createIndexButton.Name = "createIndexButton";
            this.createIndexButton.Size = new Size(122, 27);
            this.createIndexButton.TabIndex = 41;
            this.createIndexButton.Text = "&Create an index...";
            this.createIndexButton.UseVisualStyleBackColor = true;
            this.createIndexButton.Click += new EventHandler(this.createIndexButton_Click);
            // 
            // filterTextBox
            // 
            this.filterTextBox.Location = new Point(286, 24);
            this.filterTextBox.Name = "filterTextBox";
            this.filterTextBox.Size = new Size(199, 23);
            this.filterTextBox.TabIndex = 36;
            this.filterTextBox.TextChanged += new EventHandler(this.filterTextBox_TextChanged);
            // 
            // label2
            // 
            this.label2.Location = new Point(239, 25);
            this.label2.Name = "label2";
            this.label2.Size = new Size(46, 19);
            this.label2.TabIndex = 35;
            this.label2.Text = "&Filter:";
            // 
            // OpenIndex
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Window;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(1225, 516);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.radioButton1);
            this.Controls.Add(this.readOnlyRadioButton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.indexesListView);
            this.Controls.Add(this.browseButton);
            this.Controls.Add(this.createIndexButton);
            this.Controls.Add(this.filterTextBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.pictureBox1);
            this.MinimumSize = new Size(847, 331);
            this.Name = "OpenIndex";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Open an index";
            this.Paint += new PaintEventHandler(this.OpenIndex_Paint);
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
