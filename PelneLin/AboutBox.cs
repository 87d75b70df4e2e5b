/*
 * A fixed dialog with an icon and the text from CoreUtils.getAboutText; & in that text shows as
 * is, and Enter or Esc closes it through OK.
 */
using System.Drawing;

namespace PelneLin
{
    /// <summary>
    /// Shows the about text: the product, its version and licence.
    /// </summary>
    public class AboutBox : FormWithSensibleFont
    {
        private PictureBox pictureBox1 = null!;
        private Label aboutLabel = null!;
        private Button okButton = null!;

        public AboutBox()
        {
            InitializeComponent();
            aboutLabel.Text = CoreUtils.getAboutText();
        }

        private void InitializeComponent()
        {
            pictureBox1 = new PictureBox();
            aboutLabel = new Label();
            okButton = new Button();
            SuspendLayout();
            //
            // pictureBox1
            //
            pictureBox1.Image = PelneLin.Properties.Resources.indexfolder_48;
            pictureBox1.Location = new Point(19, 14);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(48, 48);
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;
            //
            // aboutLabel
            //
            aboutLabel.Location = new Point(88, 14);
            aboutLabel.Name = "aboutLabel";
            aboutLabel.Size = new Size(420, 160);
            aboutLabel.TabIndex = 1;
            aboutLabel.UseMnemonic = false;
            //
            // okButton
            //
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(421, 186);
            okButton.Name = "okButton";
            okButton.Size = new Size(87, 27);
            okButton.TabIndex = 2;
            okButton.Text = "OK";
            //
            // AboutBox
            //
            AcceptButton = okButton;
            CancelButton = okButton;
            ClientSize = new Size(528, 228);
            Controls.Add(pictureBox1);
            Controls.Add(aboutLabel);
            Controls.Add(okButton);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutBox";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "About " + Constants.ESS;
            ResumeLayout(false);
        }
    }
}
