/*
 * Shows a crash dump to the user and lets them send it, copy it, email it or dismiss the dialog,
 * with an option to switch the add-in off for the session. The static entry points forward every
 * call to the replaceable Current reporter. The constructor fills the dump box, either from a dump
 * already attached to the exception or from one built on the spot, and pre-fills the email from
 * settings. Send posts the dump, email and comments as a form and closes on an accepted reply.
 * Both Send and Don't send apply the emergency-stop checkbox through the owning reporter, and Send
 * also stores the email back into settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using ESSInterfaces;

namespace PelneLin
{
	// ReSharper disable once InconsistentNaming
	public class CrashDialog : FormWithSensibleFont
	{
		/// <summary>
		/// Process-wide reporter behind the static entry points below; replacing it redirects every
		/// crash dialog and the emergency-stop state.
		/// </summary>
		public static ICrashReporter Current = new CrashReporter();

		/// <summary>
		/// Each static member reads Current at call time, so assigning a new reporter takes effect
		/// on the next call.
		/// </summary>
		public static bool emergencyStop => Current.isEmergencyStopped();

		public static bool emergencyStopWithWarning(OnWarning onWarning) => Current.emergencyStopWithWarning(onWarning);

		public static void reEnable() => Current.reEnable();

		public static bool ShowCrashDialog_Fatal(Exception e) => Current.ShowCrashDialog_Fatal(e);

		public static bool ShowCrashDialog_NonFatal(Exception e) => Current.ShowCrashDialog_NonFatal(e);

		public static void ShowCrashDialog_Indexer(Exception e, Action<bool> keepGoing)
		{
			Current.ShowCrashDialog_Indexer(e, keepGoing);
		}

		public static void ShowCrashDialog_Client(Exception e, bool isFatal)
		{
			Current.ShowCrashDialog_Client(e, isFatal);
		}

		readonly CrashReporter _reporter;
		/// <summary>
		/// Both close paths pass this flag unchanged to SetEmergencyStop; the dialog itself does
		/// nothing else with it.
		/// </summary>
		readonly bool _clientOrigin;

		/// <summary>
		/// Shared across dialogs; the 18-second timeout makes a hung send fall into the catch below
		/// rather than leave the button reading "Sending...".
		/// </summary>
		private static readonly HttpClient _httpClient = new HttpClient
		{
			Timeout = TimeSpan.FromSeconds(18)
		};

		/// <summary>
		/// crashingThreadName and parentStack are only used when the exception carries no prebuilt
		/// dump.
		/// </summary>
		internal CrashDialog(CrashReporter reporter, Exception e, StackTrace parentStack, string crashingThreadName, bool clientOrigin)
		{
			InitializeComponent();
			_reporter = reporter;
			_clientOrigin = clientOrigin;
			emailTextBox.Text = Settings.crashEmail;
			string crashDumpText;
			// A dump already attached to the exception under this key is shown as is instead of
			// being rebuilt here.
			if (e.Data.Contains("com.solmeria.crashdump"))
				crashDumpText = (string)e.Data["com.solmeria.crashdump"];
			else
				crashDumpText = CoreUtils.buildCrashDump(this, crashingThreadName, e, parentStack, "");
			// Line endings are normalised to CRLF so the multiline TextBox breaks lines; bare "\n"
			// would show as one line.
			crashDump.Text = crashDumpText.Replace("\r", "").Replace("\n", "\r\n");
		}

		/// <summary>
		/// As an async void handler, any exception escaping here would be unobserved, so every
		/// awaited step sits inside a try.
		/// </summary>
		private async void sendAndCloseButton_Click(object sender, EventArgs ev)
		{
			sendAndCloseButton.Text = "Sending...";
			try
			{
				// Only an exactly empty field becomes "(none)"; text made only of spaces is sent
				// as typed.
				string email = emailTextBox.Text == "" ? "(none)" : emailTextBox.Text;
				string comments = commentsTextBox.Text == "" ? "(none)" : commentsTextBox.Text;
				var parameters = new Dictionary<string, string>
				{
					{"dump", crashDump.Text},
					{"email", email},
					{"comments", comments}
				};
				using (var response = await _httpClient.PostAsync("http://crashreports.example/cgi-bin/crash.py", new FormUrlEncodedContent(parameters)))
				{
					string responseText = await response.Content.ReadAsStringAsync();
					await Utils.MessageBox_ShowAsync(responseText, Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
					// The dialog closes only when the server's reply starts with this text; any
					// other reply leaves it open so the user can retry or use "Don't send".
					if (responseText.StartsWith("Crash report received"))
					{
						// Emergency stop is applied only after a confirmed send, so a failed send
						// does not also disable the add-in.
						if (emergencyStopCheckBox.Checked)
						{
							_reporter.SetEmergencyStop(_clientOrigin);
						}
						DialogResult = DialogResult.OK;
					}
					else
					{
						sendAndCloseButton.Text = "Send";
					}
				}
			}
			catch (Exception)
			{
				sendAndCloseButton.Text = "Send";
				await Utils.MessageBox_ShowAsync("There was a problem sending the crash report - could you please email the crash report instead, and then click \"Don't send\"?  Thanks!",
				                 Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			// Only reached when the POST completed without throwing, whether or not the server
			// accepted the report.
			try
			{
				// Settings are reloaded before the email is written so that only this field
				// changes; failures here are swallowed because the report has already gone.
				Settings.PartialLoad();
				// The raw text is stored, not "(none)", so clearing the field also clears the
				// saved email.
				Settings.crashEmail = emailTextBox.Text;
				await Utils.SaveSettingsAsync();
			}
			catch (Exception)
			{
				// Ignore exceptions.
			}
		}

		/// <summary>
		/// Closes with Cancel and sends nothing, but still honours the emergency-stop checkbox. The
		/// awaited completed task only gives the async method an await.
		/// </summary>
		private async void closeWithoutSending_Click(object sender, EventArgs e)
		{
			if (emergencyStopCheckBox.Checked)
			{
				_reporter.SetEmergencyStop(_clientOrigin);
			}
			DialogResult = DialogResult.Cancel;
			await System.Threading.Tasks.Task.CompletedTask;
		}

		/// <summary>
		/// Example: with the email " a@b " the clipboard gets the dump followed by "\r\nEmail:
		/// a@b".
		/// </summary>
		private async void copyButton_Click(object sender, EventArgs e)
		{
			string toClipboard = crashDump.Text;
			// The email is appended only when non-blank; comments are never copied.
			if (emailTextBox.Text.Trim() != "")
			{
				toClipboard += "\r\nEmail: " + emailTextBox.Text.Trim();
			}
			Utils.copyToClipboard(toClipboard);
			await System.Threading.Tasks.Task.CompletedTask;
		}

		private async void emailLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// The crash dump is not put in the body; the user is asked to paste it, e.g. after
			// using the copy button.
			Utils.openExternal("mailto:crash@crashreports.example"
			                   + "?subject=Solmeria%20Source%20Search%20crash"
			                   + "&body=Hi,"
			                   + "%0d%0a%0d%0aSolmeria%20Source%20Search%20has%20just%20crashed:"
			                   + "%0d%0a%0d%0a===%20Please%20paste%20the%20crash%20dump%20here,"
			                   + "%0d%0a    with%20any%20more%20information%20that%20might%20help.%20==="
			                   + "%0d%0a");
			await System.Threading.Tasks.Task.CompletedTask;
		}

		/// <summary>
		/// Background drawing is handed to the shared helper for every paint of the form.
		/// </summary>
		private void CrashDialog_Paint(object sender, PaintEventArgs e)
		{
			Utils.PaintDialogBackground(sender, e);
		}

		/// <summary>
		/// Lays out the form. The Send button has TabIndex 0, so it comes first in the tab order.
		/// The controls anchored to the bottom keep the buttons and fields under the dump box when
		/// the form is resized.
		/// </summary>
		private void InitializeComponent()
		{
			this.explanation = new System.Windows.Forms.Label();
			this.pleaseEmail1 = new System.Windows.Forms.Label();
			this.emailLink = new System.Windows.Forms.LinkLabel();
			this.pleaseEmail2 = new System.Windows.Forms.Label();
			this.crashDump = new System.Windows.Forms.TextBox();
			this.copyButton = new System.Windows.Forms.Button();
			this.sendAndCloseButton = new System.Windows.Forms.Button();
			this.heading = new System.Windows.Forms.Label();
			this.iconLabel = new System.Windows.Forms.Label();
			this.emergencyStopCheckBox = new System.Windows.Forms.CheckBox();
			this.closeWithoutSending = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.emailTextBox = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.commentsTextBox = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// explanation
			// 
			this.explanation.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			                                                                | System.Windows.Forms.AnchorStyles.Right));
			this.explanation.BackColor = System.Drawing.Color.Transparent;
			this.explanation.Location = new System.Drawing.Point(114, 44);
			this.explanation.Name = "explanation";
			this.explanation.Size = new System.Drawing.Size(541, 21);
			this.explanation.TabIndex = 3;
			this.explanation.Text = "PelneLin has crashed.  (Don\'t worry - your IDE is still OK.)";
			// 
			// pleaseEmail1
			// 
			this.pleaseEmail1.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			                                                                  | System.Windows.Forms.AnchorStyles.Right));
			this.pleaseEmail1.BackColor = System.Drawing.Color.Transparent;
			this.pleaseEmail1.Location = new System.Drawing.Point(114, 67);
			this.pleaseEmail1.Name = "pleaseEmail1";
			this.pleaseEmail1.Size = new System.Drawing.Size(538, 17);
			this.pleaseEmail1.TabIndex = 4;
			this.pleaseEmail1.Text = "Below is a crash dump showing where the crash happened.  If you could send it to us by clicking";
			// 
			// emailLink
			// 
			this.emailLink.BackColor = System.Drawing.Color.Transparent;
			this.emailLink.Location = new System.Drawing.Point(233, 100);
			this.emailLink.Name = "emailLink";
			this.emailLink.Size = new System.Drawing.Size(120, 15);
			this.emailLink.TabIndex = 7;
			this.emailLink.TabStop = true;
			this.emailLink.Text = "crash@crashreports.example";
			this.emailLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.emailLink_LinkClicked);
			// 
			// pleaseEmail2
			// 
			this.pleaseEmail2.BackColor = System.Drawing.Color.Transparent;
			this.pleaseEmail2.Location = new System.Drawing.Point(114, 100);
			this.pleaseEmail2.Name = "pleaseEmail2";
			this.pleaseEmail2.Size = new System.Drawing.Size(123, 15);
			this.pleaseEmail2.TabIndex = 6;
			this.pleaseEmail2.Text = "you could email it to:";
			// 
			// crashDump
			// 
			this.crashDump.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			                                                                 | System.Windows.Forms.AnchorStyles.Left)
			                                                                | System.Windows.Forms.AnchorStyles.Right)));
			this.crashDump.BackColor = System.Drawing.SystemColors.Window;
			this.crashDump.Location = new System.Drawing.Point(118, 125);
			this.crashDump.Multiline = true;
			this.crashDump.Name = "crashDump";
			this.crashDump.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.crashDump.Size = new System.Drawing.Size(538, 133);
			this.crashDump.TabIndex = 9;
			this.crashDump.WordWrap = false;
			// 
			// copyButton
			// 
			this.copyButton.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.copyButton.AutoSize = true;
			this.copyButton.Location = new System.Drawing.Point(114, 456);
			this.copyButton.Name = "copyButton";
			this.copyButton.Size = new System.Drawing.Size(185, 27);
			this.copyButton.TabIndex = 15;
			this.copyButton.Text = "Copy crash dump to clipboard";
			this.copyButton.UseVisualStyleBackColor = true;
			this.copyButton.Click += new System.EventHandler(this.copyButton_Click);
			// 
			// sendAndCloseButton
			// 
			this.sendAndCloseButton.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.sendAndCloseButton.Location = new System.Drawing.Point(566, 456);
			this.sendAndCloseButton.Name = "sendAndCloseButton";
			this.sendAndCloseButton.Size = new System.Drawing.Size(92, 27);
			this.sendAndCloseButton.TabIndex = 0;
			this.sendAndCloseButton.Text = "Send";
			this.sendAndCloseButton.UseVisualStyleBackColor = true;
			this.sendAndCloseButton.Click += new System.EventHandler(this.sendAndCloseButton_Click);
			// 
			// heading
			// 
			this.heading.AutoSize = true;
			this.heading.BackColor = System.Drawing.Color.Transparent;
			this.heading.Location = new System.Drawing.Point(136, 17);
			this.heading.Name = "heading";
			this.heading.Size = new System.Drawing.Size(60, 19);
			this.heading.TabIndex = 2;
			this.heading.Text = "Oh No!";
			// 
			// iconLabel
			// 
			this.iconLabel.BackColor = System.Drawing.Color.Transparent;
			this.iconLabel.Image = ((System.Drawing.Image) (PelneLin.Properties.Resources.error));
			this.iconLabel.Location = new System.Drawing.Point(114, 17);
			this.iconLabel.Name = "iconLabel";
			this.iconLabel.Size = new System.Drawing.Size(19, 18);
			this.iconLabel.TabIndex = 1;
			// 
			// emergencyStopCheckBox
			// 
			this.emergencyStopCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.emergencyStopCheckBox.BackColor = System.Drawing.Color.Transparent;
			this.emergencyStopCheckBox.Location = new System.Drawing.Point(117, 424);
			this.emergencyStopCheckBox.Name = "emergencyStopCheckBox";
			this.emergencyStopCheckBox.Size = new System.Drawing.Size(535, 21);
			this.emergencyStopCheckBox.TabIndex = 14;
			this.emergencyStopCheckBox.Text = "Disable PelneLin for this session (check this if you\'re getting repe" +
			                                 "ated crashes)";
			this.emergencyStopCheckBox.UseVisualStyleBackColor = false;
			// 
			// closeWithoutSending
			// 
			this.closeWithoutSending.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.closeWithoutSending.Location = new System.Drawing.Point(451, 456);
			this.closeWithoutSending.Name = "closeWithoutSending";
			this.closeWithoutSending.Size = new System.Drawing.Size(104, 27);
			this.closeWithoutSending.TabIndex = 16;
			this.closeWithoutSending.Text = "Don\'t send";
			this.closeWithoutSending.UseVisualStyleBackColor = true;
			this.closeWithoutSending.Click += new System.EventHandler(this.closeWithoutSending_Click);
			// 
			// label1
			// 
			this.label1.BackColor = System.Drawing.Color.Transparent;
			this.label1.Location = new System.Drawing.Point(114, 84);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(540, 17);
			this.label1.TabIndex = 5;
			this.label1.Text = "\"Send\" we\'d be much obliged!  If sending the crash report doesn\'t work, we\'d be v" +
			                   "ery grateful if";
			// 
			// label2
			// 
			this.label2.BackColor = System.Drawing.Color.Transparent;
			this.label2.Location = new System.Drawing.Point(352, 100);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(309, 15);
			this.label2.TabIndex = 8;
			this.label2.Text = "Thanks!  (You can redact the crash dump below.)";
			// 
			// emailTextBox
			// 
			this.emailTextBox.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
			                                                                  | System.Windows.Forms.AnchorStyles.Right)));
			this.emailTextBox.Location = new System.Drawing.Point(463, 387);
			this.emailTextBox.Name = "emailTextBox";
			this.emailTextBox.Size = new System.Drawing.Size(193, 23);
			this.emailTextBox.TabIndex = 13;
			// 
			// label3
			// 
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label3.BackColor = System.Drawing.Color.Transparent;
			this.label3.Location = new System.Drawing.Point(113, 388);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(345, 18);
			this.label3.TabIndex = 12;
			this.label3.Text = "Your email (optional) so we can tell you if we fix the problem:";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = PelneLin.Properties.Resources.indexfolder_48;
			this.pictureBox1.Location = new System.Drawing.Point(19, 14);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(48, 48);
			this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
			this.pictureBox1.TabIndex = 17;
			this.pictureBox1.TabStop = false;
			// 
			// commentsTextBox
			// 
			this.commentsTextBox.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
			                                                                       | System.Windows.Forms.AnchorStyles.Right))));
			this.commentsTextBox.Location = new System.Drawing.Point(118, 296);
			this.commentsTextBox.Multiline = true;
			this.commentsTextBox.Name = "commentsTextBox";
			this.commentsTextBox.ScrollBars = ScrollBars.Vertical;
			this.commentsTextBox.Size = new System.Drawing.Size(538, 73);
			this.commentsTextBox.TabIndex = 11;
			// 
			// label4
			// 
			this.label4.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label4.BackColor = System.Drawing.Color.Transparent;
			this.label4.Location = new System.Drawing.Point(114, 275);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(540, 18);
			this.label4.TabIndex = 10;
			this.label4.Text = "Please tell us what you were doing at the time of the crash, and anything else tha" +
			                   "t seems relevant:";
			// 
			// CrashDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(675, 498);
			this.Controls.Add(this.sendAndCloseButton);
			this.Controls.Add(this.closeWithoutSending);
			this.Controls.Add(this.copyButton);
			this.Controls.Add(this.emergencyStopCheckBox);
			this.Controls.Add(this.emailTextBox);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.commentsTextBox);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.crashDump);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.emailLink);
			this.Controls.Add(this.pleaseEmail2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.pleaseEmail1);
			this.Controls.Add(this.explanation);
			this.Controls.Add(this.heading);
			this.Controls.Add(this.iconLabel);
			this.Controls.Add(this.pictureBox1);
			this.ShowIcon = false;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(568, 409);
			this.Name = "CrashDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "PelneLin has crashed";
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.CrashDialog_Paint);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private Label explanation;
		private Label pleaseEmail1;
		private LinkLabel emailLink;
		private Label pleaseEmail2;
		private Button copyButton;
		private Button sendAndCloseButton;
		private Label heading;
		private Label iconLabel;
		/// <summary>
		/// crashDump, emergencyStopCheckBox, emailTextBox and commentsTextBox are public, so code
		/// outside this class can read or set them; the other controls are private.
		/// </summary>
		public TextBox crashDump;
		public CheckBox emergencyStopCheckBox;
		private Button closeWithoutSending;
		private Label label1;
		private Label label2;
		public TextBox emailTextBox;
		private Label label3;
		private PictureBox pictureBox1;
		public TextBox commentsTextBox;
		private Label label4;
	}
}
