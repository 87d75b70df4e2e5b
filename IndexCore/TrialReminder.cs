/*
 * A small dialog that states the trial days left; Enter and Esc both press its single OK button.
 */
using System.Drawing;

namespace PelneLin
{
    /// <summary>
    /// Tells how many days of the trial are left; at 0, that searching needs a licence.
    /// </summary>
    public class TrialReminder : Form
    {
        public int days;

        private Label messageLabel = null!;
        private Button okButton = null!;

        public TrialReminder(int daysRemaining)
        {
            days = daysRemaining;
            InitializeComponent();
            // E.g. 1 gives "1 free trial day left" and 3 gives "3 free trial days left"; at 0, a
            // second paragraph follows.
            messageLabel.Text = $"You have {days} free trial day{(days == 1 ? "" : "s")} left.";
            if (days == 0)
            {
                messageLabel.Text += "\r\n\r\nYou need a licence to keep searching: please buy one and enter its key.";
            }
        }

        private void InitializeComponent()
        {
            messageLabel = new Label();
            okButton = new Button();
            SuspendLayout();
            //
            // messageLabel
            //
            messageLabel.Location = new Point(20, 20);
            messageLabel.Name = "messageLabel";
            messageLabel.Size = new Size(360, 60);
            messageLabel.TabIndex = 0;
            //
            // okButton
            //
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(293, 95);
            okButton.Name = "okButton";
            okButton.Size = new Size(87, 27);
            okButton.TabIndex = 1;
            okButton.Text = "OK";
            //
            // TrialReminder
            //
            AcceptButton = okButton;
            CancelButton = okButton;
            ClientSize = new Size(400, 140);
            Controls.Add(messageLabel);
            Controls.Add(okButton);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "TrialReminder";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Constants.ESS + " trial";
            ResumeLayout(false);
        }
    }
}
