/*
 * A dialog that lets the user edit a per-line format string and then export search hits either to
 * the clipboard or to a file, writing them in batches while a progress bar advances. A Copy or
 * Save As click sets the destination writer and hands off to startExport, which locks the controls
 * and runs runExportAsync as a task. runExportAsync passes each batch to the results list's
 * doExportBatch under Program.semaphore, and then calls finishExport under the same semaphore.
 * finishExport closes the writer, records the outcome in public fields for the caller, and closes
 * the dialog if it is still open.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;
using ESSInterfaces;

namespace PelneLin;

public class ExportResults : FormWithSensibleFont
{
    public string lineFormat;
    /// <summary>
    /// Null means the export goes to the clipboard through a StringWriter. Otherwise it holds the
    /// file being saved.
    /// </summary>
    public string pathname;
    public bool exportStarted;
    public bool exportCompleted;
    /// <summary>
    /// Set only when a clipboard export finishes without cancellation.
    /// </summary>
    public string clipboardText;

    /// <summary>
    /// Number of hits requested from doExportBatch per semaphore hold.
    /// </summary>
    private const int Step = 200;
    private readonly IResultsList _resultsExporter;
    private readonly int _numHits;
    private readonly string _defaultFormat;
    private TextWriter _outputFile;
    /// <summary>
    /// Set by Cancel or by a failed batch. The export loop checks it before each batch.
    /// </summary>
    private bool _cancelled;

    private System.ComponentModel.IContainer components;
    private Label label1;
    private Label label4;
    private ProgressBar progressBar1;
    private Button cancelButton;
    private Button saveAsButton;
    private PictureBox pictureBox1;
    private Label label3;
    public TextBox lineFormatTextBox;
    private Label label5;
    private Label label6;
    private Button copyToClipboardButton;
    private LinkLabel restoreDefaultLinkLabel;
    private LinkLabel folderLinkLabel;
    private LinkLabel fileLinkLabel;
    private LinkLabel lineLinkLabel;
    private LinkLabel hitLinkLabel;
    private LinkLabel tabLinkLabel;

    public ExportResults(IResultsList resultsExporter, int numHits, string currentFormat, string defaultFormat)
    {
        InitializeComponent();

        _resultsExporter = resultsExporter;
        _numHits = numHits;
        _defaultFormat = defaultFormat;

        progressBar1.Minimum = 0;
        progressBar1.Maximum = 100;

        lineFormatTextBox.Text = currentFormat;
        // Puts the caret at the start so the preset format is not shown selected.
        lineFormatTextBox.Select(0, 0);
    }

    #region Saving

    private void copyToClipboardButton_Click(object sender, EventArgs e)
    {
        StartCopy();
    }

    public void StartCopy()
    {
        // Clearing pathname is what makes finishExport treat the output as clipboard text.
        pathname = null;
        copyToClipboardButton.Text = "Copying...";
        startExport(new StringWriter());
    }

    private async void saveAsButton_Click(object sender, EventArgs e)
    {
        var saveFileName = await Utils.host.Prompts.SaveFileAsync("Export results");
        // An empty name means the prompt was dismissed, so nothing is exported.
        if (string.IsNullOrEmpty(saveFileName)) return;

        TextWriter output;
        try
        {
            output = File.CreateText(saveFileName);
        }
        catch (Exception ex)
        {
            // Only file-access failures are reported to the user here. Any other exception is
            // rethrown.
            if (ex is IOException || ex is UnauthorizedAccessException)
            {
                await Utils.MessageBox_ShowAsync("Couldn't save the results to " + saveFileName + "\r\n\r\n" + ex.Message,
                    Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            throw;
        }

        pathname = saveFileName;
        saveAsButton.Text = "Saving...";
        startExport(output);
    }

    #endregion Saving

    #region Exporting

    private void startExport(TextWriter output)
    {
        _outputFile = output;
        lineFormat = lineFormatTextBox.Text;
        exportStarted = true;
        copyToClipboardButton.Enabled = false;
        saveAsButton.Enabled = false;
        lineFormatTextBox.Enabled = false;
        // Clearing this stops Cancel from closing the dialog while the export runs. A click then
        // only sets _cancelled, and the loop stops before its next batch.
        cancelButton.DialogResult = DialogResult.None;
        _  = Task.Run(runExportAsync);
    }

    private async Task runExportAsync()
    {
        try
        {
            int lastPercent = -1;
            // With _numHits of 0 the loop never runs, so the percentage division below is never
            // reached. finishExport then reports success with empty output.
            for (int i = 0; i < _numHits; i += Step)
            {
                await Program.semaphore.WaitAsync();
                try
                {
                    // The semaphore is re-acquired for every batch, so other holders of
                    // Program.semaphore can run between batches.
                    if (_cancelled || IsClosed) break;
                    _resultsExporter.doExportBatch(_outputFile, lineFormat, i, Step);

                    // Update the percentage complete on the progress bar
                    var percent = (int)(Math.Min(_numHits, i + Step) * 100L / _numHits);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progressBar1.Value = percent;
                    }
                }
                finally
                {
                    Program.semaphore.Release();
                }
            }
        }
        catch (Exception ex)
        {
            // The export failed :-(.
            _cancelled = true;
            CrashDialog.ShowCrashDialog_NonFatal(ex);

            // Fall through!
        }
        // Runs after both a normal end and a failure, so the writer is always closed and the
        // dialog result is always set.
        await Program.semaphore.WaitAsync();
        try
        {
            finishExport();
        }
        catch (Exception ex)
        {
            CrashDialog.ShowCrashDialog_NonFatal(ex);
        }
        finally
        {
            Program.semaphore.Release();
        }
    }

    private void finishExport()
    {
        var completed = !_cancelled && !IsClosed;
        // Only a partial file gets the cancellation marker. A cancelled clipboard export leaves
        // clipboardText unset.
        if (!completed && pathname != null)
        {
            // Log that we've deliberately truncated this export
            _outputFile.WriteLine("");
            _outputFile.WriteLine("** Export canceled **");
        }

        _outputFile.Close();

        if (completed && pathname == null)
        {
            clipboardText = _outputFile.ToString();
        }

        exportCompleted = completed;
        if (!IsClosed)
        {
            // OK means the export completed and Cancel means it was stopped, so the caller can
            // check the dialog result instead of exportCompleted.
            DialogResult = completed ? DialogResult.OK : DialogResult.Cancel;
            Utils.host.DialogView.close();
        }
    }

    private void cancelButton_Click(object sender, EventArgs e)
    {
        // Before an export starts, the button's own DialogResult closes the dialog, so there is
        // nothing to flag.
        if (!exportStarted) return;
        _cancelled = true;
    }

    #endregion Exporting

    #region Editing the line format

    private void restoreDefaultLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        lineFormatTextBox.Text = _defaultFormat;
        lineFormatTextBox.Select(0, 0);
        lineFormatTextBox.Focus();
    }

    private void insertLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        var linkLabel = (LinkLabel)sender;
        // An empty LinkArea inserts the label's whole text. The tab label's area (5, 2) picks out
        // just the two characters "\t" from "(use \t for Tab)".
        var text = linkLabel.LinkArea.Length == 0 ? linkLabel.Text : linkLabel.Text.Substring(linkLabel.LinkArea.Start, linkLabel.LinkArea.Length);
        // Assigning SelectedText replaces any selection, or inserts at the caret when nothing is
        // selected.
        lineFormatTextBox.SelectedText = text;
        lineFormatTextBox.Focus();
    }

    #endregion Editing the line format

    #region Misc

    private void ExportResults_Paint(object sender, PaintEventArgs e)
    {
        Utils.PaintDialogBackground(sender, e);
    }

    #endregion Misc

    #region Windows Form Designer generated code

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExportResults));
        label1 = new Label();
        lineFormatTextBox = new TextBox();
        cancelButton = new Button();
        saveAsButton = new Button();
        pictureBox1 = new PictureBox();
        label3 = new Label();
        label5 = new Label();
        label6 = new Label();
        copyToClipboardButton = new Button();
        restoreDefaultLinkLabel = new LinkLabel();
        folderLinkLabel = new LinkLabel();
        fileLinkLabel = new LinkLabel();
        lineLinkLabel = new LinkLabel();
        hitLinkLabel = new LinkLabel();
        tabLinkLabel = new LinkLabel();
        label4 = new Label();
        progressBar1 = new ProgressBar();
        ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
        SuspendLayout();
        //
        // label1
        //
        label1.Location = new System.Drawing.Point(117, 20);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(356, 19);
        label1.TabIndex = 0;
        label1.Text = "Choose the format of each line, then click Copy or Save As:";
        //
        // lineFormatTextBox
        //
        lineFormatTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lineFormatTextBox.Location = new System.Drawing.Point(120, 44);
        lineFormatTextBox.Name = "lineFormatTextBox";
        lineFormatTextBox.Size = new System.Drawing.Size(341, 23);
        lineFormatTextBox.TabIndex = 1;
        //
        // cancelButton
        //
        cancelButton.DialogResult = DialogResult.Cancel;
        cancelButton.Location = new System.Drawing.Point(373, 172);
        cancelButton.Name = "cancelButton";
        cancelButton.Size = new System.Drawing.Size(89, 27);
        cancelButton.TabIndex = 5;
        cancelButton.Text = "Cancel";
        cancelButton.UseVisualStyleBackColor = true;
        cancelButton.Click += new EventHandler(cancelButton_Click);
        //
        // saveAsButton
        //
        saveAsButton.Location = new System.Drawing.Point(264, 172);
        saveAsButton.Name = "saveAsButton";
        saveAsButton.Size = new System.Drawing.Size(97, 27);
        saveAsButton.TabIndex = 4;
        saveAsButton.Text = "&Save As...";
        saveAsButton.UseVisualStyleBackColor = true;
        saveAsButton.Click += new EventHandler(saveAsButton_Click);
        //
        // pictureBox1
        //
        pictureBox1.Image = PelneLin.Properties.Resources.indexfolder_48;
        pictureBox1.Location = new System.Drawing.Point(19, 14);
        pictureBox1.Name = "pictureBox1";
        pictureBox1.Size = new System.Drawing.Size(48, 48);
        pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
        pictureBox1.TabIndex = 17;
        pictureBox1.TabStop = false;
        //
        // label3
        //
        label3.Location = new System.Drawing.Point(176, 103);
        label3.Name = "label3";
        label3.Size = new System.Drawing.Size(203, 19);
        label3.TabIndex = 18;
        label3.Text = "<folder>\\<file>(<line>): <hit>";
        //
        // label5
        //
        label5.Location = new System.Drawing.Point(117, 78);
        label5.Name = "label5";
        label5.Size = new System.Drawing.Size(55, 19);
        label5.TabIndex = 21;
        label5.Text = "Fields:";
        //
        // label6
        //
        label6.Location = new System.Drawing.Point(117, 103);
        label6.Name = "label6";
        label6.Size = new System.Drawing.Size(61, 19);
        label6.TabIndex = 17;
        label6.Text = "Default:";
        //
        // copyToClipboardButton
        //
        copyToClipboardButton.Location = new System.Drawing.Point(120, 172);
        copyToClipboardButton.Name = "copyToClipboardButton";
        copyToClipboardButton.Size = new System.Drawing.Size(131, 27);
        copyToClipboardButton.TabIndex = 3;
        copyToClipboardButton.Text = "&Copy to clipboard";
        copyToClipboardButton.UseVisualStyleBackColor = true;
        copyToClipboardButton.Click += new EventHandler(copyToClipboardButton_Click);
        //
        // restoreDefaultLinkLabel
        //
        restoreDefaultLinkLabel.LinkBehavior = LinkBehavior.HoverUnderline;
        restoreDefaultLinkLabel.Location = new System.Drawing.Point(355, 103);
        restoreDefaultLinkLabel.Name = "restoreDefaultLinkLabel";
        restoreDefaultLinkLabel.Size = new System.Drawing.Size(110, 19);
        restoreDefaultLinkLabel.TabIndex = 30;
        restoreDefaultLinkLabel.TabStop = true;
        restoreDefaultLinkLabel.Text = "Restore default";
        restoreDefaultLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(restoreDefaultLinkLabel_LinkClicked);
        //
        // folderLinkLabel
        //
        folderLinkLabel.LinkBehavior = LinkBehavior.HoverUnderline;
        folderLinkLabel.Location = new System.Drawing.Point(176, 78);
        folderLinkLabel.Name = "folderLinkLabel";
        folderLinkLabel.Size = new System.Drawing.Size(68, 19);
        folderLinkLabel.TabIndex = 23;
        folderLinkLabel.TabStop = true;
        folderLinkLabel.Text = "<folder>";
        folderLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(insertLink_LinkClicked);
        //
        // fileLinkLabel
        //
        fileLinkLabel.LinkBehavior = LinkBehavior.HoverUnderline;
        fileLinkLabel.Location = new System.Drawing.Point(232, 78);
        fileLinkLabel.Name = "fileLinkLabel";
        fileLinkLabel.Size = new System.Drawing.Size(50, 19);
        fileLinkLabel.TabIndex = 24;
        fileLinkLabel.TabStop = true;
        fileLinkLabel.Text = "<file>";
        fileLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(insertLink_LinkClicked);
        //
        // lineLinkLabel
        //
        lineLinkLabel.LinkBehavior = LinkBehavior.HoverUnderline;
        lineLinkLabel.Location = new System.Drawing.Point(273, 78);
        lineLinkLabel.Name = "lineLinkLabel";
        lineLinkLabel.Size = new System.Drawing.Size(54, 19);
        lineLinkLabel.TabIndex = 25;
        lineLinkLabel.TabStop = true;
        lineLinkLabel.Text = "<line>";
        lineLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(insertLink_LinkClicked);
        //
        // hitLinkLabel
        //
        hitLinkLabel.LinkBehavior = LinkBehavior.HoverUnderline;
        hitLinkLabel.Location = new System.Drawing.Point(317, 78);
        hitLinkLabel.Name = "hitLinkLabel";
        hitLinkLabel.Size = new System.Drawing.Size(48, 19);
        hitLinkLabel.TabIndex = 26;
        hitLinkLabel.TabStop = true;
        hitLinkLabel.Text = "<hit>";
        hitLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(insertLink_LinkClicked);
        //
        // tabLinkLabel
        //
        tabLinkLabel.LinkArea = new LinkArea(5, 2);
        tabLinkLabel.LinkBehavior = LinkBehavior.HoverUnderline;
        tabLinkLabel.Location = new System.Drawing.Point(356, 78);
        tabLinkLabel.Margin = new Padding(0);
        tabLinkLabel.Name = "tabLinkLabel";
        tabLinkLabel.Size = new System.Drawing.Size(108, 26);
        tabLinkLabel.TabIndex = 29;
        tabLinkLabel.TabStop = true;
        tabLinkLabel.Text = "(use \\t for Tab)";
        tabLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(insertLink_LinkClicked);
        //
        // label4
        //
        label4.Location = new System.Drawing.Point(117, 138);
        label4.Name = "label4";
        label4.Size = new System.Drawing.Size(61, 19);
        label4.TabIndex = 31;
        label4.Text = "Progress:";
        //
        // progressBar1
        //
        progressBar1.Location = new System.Drawing.Point(180, 141);
        progressBar1.Name = "progressBar1";
        progressBar1.Size = new System.Drawing.Size(282, 14);
        progressBar1.TabIndex = 32;
        //
        // ExportResults
        //
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = System.Drawing.SystemColors.Window;
        CancelButton = cancelButton;
        ClientSize = new System.Drawing.Size(485, 215);
        Controls.Add(progressBar1);
        Controls.Add(label4);
        Controls.Add(cancelButton);
        Controls.Add(saveAsButton);
        Controls.Add(copyToClipboardButton);
        Controls.Add(restoreDefaultLinkLabel);
        Controls.Add(label3);
        Controls.Add(label6);
        Controls.Add(tabLinkLabel);
        Controls.Add(hitLinkLabel);
        Controls.Add(lineLinkLabel);
        Controls.Add(fileLinkLabel);
        Controls.Add(folderLinkLabel);
        Controls.Add(label5);
        Controls.Add(lineFormatTextBox);
        Controls.Add(label1);
        Controls.Add(pictureBox1);
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(492, 248);
        Name = "ExportResults";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Export results";
        Paint += new PaintEventHandler(ExportResults_Paint);
        ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
