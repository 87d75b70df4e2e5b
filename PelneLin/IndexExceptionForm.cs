/*
 * A modal dialog that shows the details of a file system error and asks how to proceed. Each of
 * its three buttons stores a choice in the public result field and sets a matching DialogResult,
 * which closes the form. Ignore maps to Cancel, Disable to No and Crash to Yes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelneLin;

public class IndexExceptionForm : FormWithSensibleFont
{
	/// <summary>
	/// Read by the caller after the dialog closes. It stays at its default if the form is closed
	/// without any button.
	/// </summary>
	public IndexExceptionFormResult result;

    private PictureBox pictureBox1;
    private Label label1;
    private Label label2;
    private Label label3;
    private Button ignoreButton;
    private Button pauseButton;
    private Button crashButton;
    public TextBox errorDetailsTextBox;

    public IndexExceptionForm()
	{
		InitializeComponent();
	}

    /// <summary>
    /// ignoreButton is also the form's CancelButton, so pressing Esc picks Ignore.
    /// </summary>
    private async void ignoreButton_Click(object sender, EventArgs e)
    {
        result = IndexExceptionFormResult.IEFR_Ignore;
        DialogResult = DialogResult.Cancel;
        await Task.CompletedTask;
    }

    private async void pauseButton_Click(object sender, EventArgs e)
    {
        result = IndexExceptionFormResult.IEFR_Disable;
        DialogResult = DialogResult.No;
        await Task.CompletedTask;
    }

    private async void crashButton_Click(object sender, EventArgs e)
    {
        result = IndexExceptionFormResult.IEFR_Crash;
        DialogResult = DialogResult.Yes;
        await Task.CompletedTask;
    }

    private void IndexExceptionForm_Paint(object sender, PaintEventArgs e)
    {
        Utils.PaintDialogBackground(sender, e);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        pictureBox1 = new PictureBox();
        label1 = new Label();
        errorDetailsTextBox = new TextBox();
        label2 = new Label();
        label3 = new Label();
        ignoreButton = new Button();
        pauseButton = new Button();
        crashButton = new Button();
        SuspendLayout();
        //
        // pictureBox1
        //
        pictureBox1.Image = PelneLin.Properties.Resources.indexfolder_48;
        pictureBox1.Location = new System.Drawing.Point(20, 15);
        pictureBox1.Name = "pictureBox1";
        pictureBox1.Size = new System.Drawing.Size(48, 48);
        pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
        pictureBox1.TabIndex = 13;
        pictureBox1.TabStop = false;
        //
        // label1
        //
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(122, 17);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(375, 15);
        label1.TabIndex = 14;
        label1.Text = "PelneLin has hit an unexpected file system exception:";
        //
        // errorDetailsTextBox
        //
        errorDetailsTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        errorDetailsTextBox.Location = new System.Drawing.Point(122, 42);
        errorDetailsTextBox.Multiline = true;
        errorDetailsTextBox.Name = "errorDetailsTextBox";
        errorDetailsTextBox.ScrollBars = ScrollBars.Vertical;
        errorDetailsTextBox.Size = new System.Drawing.Size(472, 74);
        errorDetailsTextBox.TabIndex = 3;
        //
        // label2
        //
        label2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        label2.AutoSize = true;
        label2.Location = new System.Drawing.Point(122, 130);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(426, 15);
        label2.TabIndex = 16;
        label2.Text = "Maybe a network drive has gone offline, or a shared index has been deleted,";
        //
        // label3
        //
        label3.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        label3.AutoSize = true;
        label3.Location = new System.Drawing.Point(122, 149);
        label3.Name = "label3";
        label3.Size = new System.Drawing.Size(201, 15);
        label3.TabIndex = 17;
        label3.Text = "or your index has become corrupt?";
        //
        // ignoreButton
        //
        ignoreButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        ignoreButton.Location = new System.Drawing.Point(122, 185);
        ignoreButton.Name = "ignoreButton";
        ignoreButton.Size = new System.Drawing.Size(472, 51);
        ignoreButton.TabIndex = 0;
        ignoreButton.Text = "Ignore the error and carry on\r\n      Either I don't care about the error, or the underlying problem is now fixed.";
        ignoreButton.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        ignoreButton.UseVisualStyleBackColor = true;
        ignoreButton.Click += new EventHandler(ignoreButton_Click);
        //
        // pauseButton
        //
        pauseButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        pauseButton.Location = new System.Drawing.Point(122, 247);
        pauseButton.Name = "pauseButton";
        pauseButton.Size = new System.Drawing.Size(472, 51);
        pauseButton.TabIndex = 1;
        pauseButton.Text = "Disable PelneLin\r\n      I'll use \"PelneLin: Re-enable\" if I want it to come back again.";
        pauseButton.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        pauseButton.UseVisualStyleBackColor = true;
        pauseButton.Click += new EventHandler(pauseButton_Click);
        //
        // crashButton
        //
        crashButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        crashButton.Location = new System.Drawing.Point(122, 309);
        crashButton.Name = "crashButton";
        crashButton.Size = new System.Drawing.Size(472, 51);
        crashButton.TabIndex = 2;
        crashButton.Text = "Submit a crash report\r\n      This error makes no sense - it looks like it's due to a bug in Source Search.";
        crashButton.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        crashButton.UseVisualStyleBackColor = true;
        crashButton.Click += new EventHandler(crashButton_Click);
        //
        // IndexExceptionForm
        //
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = ignoreButton;
        ClientSize = new System.Drawing.Size(635, 393);
        Controls.Add(crashButton);
        Controls.Add(pauseButton);
        Controls.Add(ignoreButton);
        Controls.Add(label3);
        Controls.Add(label2);
        Controls.Add(errorDetailsTextBox);
        Controls.Add(label1);
        Controls.Add(pictureBox1);
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(648, 423);
        Name = "IndexExceptionForm";
        ShowIcon = false;
        ShowInTaskbar = false;
        Text = "PelneLin: File System Exception";
        Paint += new PaintEventHandler(IndexExceptionForm_Paint);
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
