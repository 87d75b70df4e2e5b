/*
 * Modal three-way choice for a solution with no index: every button gives DialogResult.OK, so the
 * caller compares resultButton with the public button fields, and Enter picks createButton.
 */
using System.Drawing;

namespace PelneLin
{
    /// <summary>
    /// Asks what to do with a solution that has no index. Each of the three buttons closes the
    /// dialog with OK and is kept in resultButton; closing it any other way leaves resultButton
    /// null.
    /// </summary>
    public class StartupForm : FormWithSensibleFont
    {
        public Button? resultButton;

        private PictureBox pictureBox1 = null!;
        private Label questionLabel = null!;
        public Button createButton = null!;
        public Button useExistingButton = null!;
        public Button dontIndexButton = null!;

        public StartupForm()
        {
            InitializeComponent();
        }

        private void button_Click(object? sender, EventArgs e)
        {
            // This is set before ShowDialog returns, and sender is always one of the three buttons
            // wired below.
            resultButton = (Button)sender!;
        }

        private void InitializeComponent()
        {
            pictureBox1 = new PictureBox();
            questionLabel = new Label();
            createButton = new Button();
            useExistingButton = new Button();
            dontIndexButton = new Button();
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
            // questionLabel
            //
            questionLabel.Location = new Point(88, 14);
            questionLabel.Name = "questionLabel";
            questionLabel.Size = new Size(380, 48);
            questionLabel.TabIndex = 1;
            questionLabel.Text = "This __solution__ has no index yet. Create a new index for it, use an index you already have, or don't index it?";
            //
            // createButton
            //
            createButton.DialogResult = DialogResult.OK;
            createButton.Location = new Point(88, 76);
            createButton.Name = "createButton";
            createButton.Size = new Size(120, 27);
            createButton.TabIndex = 2;
            createButton.Text = "Create";
            createButton.Click += new EventHandler(button_Click);
            //
            // useExistingButton
            //
            useExistingButton.DialogResult = DialogResult.OK;
            useExistingButton.Location = new Point(218, 76);
            useExistingButton.Name = "useExistingButton";
            useExistingButton.Size = new Size(120, 27);
            useExistingButton.TabIndex = 3;
            useExistingButton.Text = "Use existing";
            useExistingButton.Click += new EventHandler(button_Click);
            //
            // dontIndexButton
            //
            dontIndexButton.DialogResult = DialogResult.OK;
            dontIndexButton.Location = new Point(348, 76);
            dontIndexButton.Name = "dontIndexButton";
            dontIndexButton.Size = new Size(120, 27);
            dontIndexButton.TabIndex = 4;
            dontIndexButton.Text = "Don't index";
            dontIndexButton.Click += new EventHandler(button_Click);
            //
            // StartupForm
            //
            AcceptButton = createButton;
            ClientSize = new Size(488, 118);
            Controls.Add(pictureBox1);
            Controls.Add(questionLabel);
            Controls.Add(createButton);
            Controls.Add(useExistingButton);
            Controls.Add(dontIndexButton);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "StartupForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Constants.ESS;
            ResumeLayout(false);
        }
    }
}
