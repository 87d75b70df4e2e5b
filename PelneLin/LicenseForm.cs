/*
 * Lets the user paste a license key, saves every edit into Settings.key, and shows the name and
 * serial that Licensing.readLicense extracts, or "(Unknown)" when it fails.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SolmeriaForms;

namespace PelneLin {
	internal class LicenseForm: FormWithSensibleFont {
		private System.ComponentModel.IContainer components;
		private PictureBox pictureBox1;
		private Label label1;
		private TextBox licenseTextBox;
		private Label label3;
		private Label label4;
		private Button closeButton;
		private Label licenseNameLabel;
		private Label serialLabel;

		public LicenseForm() {
			this.InitializeComponent();

			Settings.PartialLoad();
			this.licenseTextBox.Text = Settings.key;
			// Runs the handler once by hand so the labels match the stored key before any edit;
			// this also saves that key again.
			this.licenseTextBox_TextChanged(null, null);
			if(Settings.isLicensed) {
				this.closeButton.Select();
				this.closeButton.Focus();
			}
		}

		/// <summary>
		/// Runs on every text change and on the constructor's direct call, which passes null for
		/// both arguments; the body never reads them.
		/// </summary>
		private async void licenseTextBox_TextChanged(object sender, EventArgs e) {
			Settings.PartialLoad();
			Settings.key = this.licenseTextBox.Text;
			await Utils.SaveSettingsAsync();
			string licenseName = null;
			string licenseSerial = null;
			string errorMsg = null;
			if(Licensing.readLicense(this.licenseTextBox.Text, ref licenseName, ref licenseSerial, ref errorMsg)) {
				this.licenseNameLabel.Text = licenseName;
				this.serialLabel.Text = licenseSerial;
			} else {
				this.licenseNameLabel.Text = "(Unknown)";
				this.serialLabel.Text = "(Unknown)";
				// No message appears for an empty box or an empty error text, so clearing the key
				// resets the labels without a popup.
				if(this.licenseTextBox.Text != "" && errorMsg != "") {
					await Utils.MessageBox_ShowAsync(errorMsg, Constants.ESS, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}

		private void LicenseForm_Paint(object sender, PaintEventArgs e) {
			Utils.PaintDialogBackground(sender, e);
		}

		protected override void Dispose(bool disposing) {
			if(disposing && this.components != null) {
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseForm));
			this.pictureBox1 = new PictureBox();
			this.label1 = new Label();
			this.licenseTextBox = new TextBox();
			this.label3 = new Label();
			this.label4 = new Label();
			this.closeButton = new Button();
			this.licenseNameLabel = new Label();
			this.serialLabel = new Label();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = PelneLin.Properties.Resources.indexfolder_48;
			this.pictureBox1.Location = new Point(19, 14);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new Size(48, 48);
			this.pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
			this.pictureBox1.TabIndex = 7;
			this.pictureBox1.TabStop = false;
			// 
			// label1
			// 
			this.label1.BackColor = Color.Transparent;
			this.label1.Location = new Point(108, 14);
			this.label1.Name = "label1";
			this.label1.Size = new Size(207, 17);
			this.label1.TabIndex = 8;
			this.label1.Text = "Please paste your license key here:";
			// 
			// licenseTextBox
			// 
			this.licenseTextBox.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
			this.licenseTextBox.Location = new Point(112, 36);
			this.licenseTextBox.Multiline = true;
			this.licenseTextBox.Name = "licenseTextBox";
			this.licenseTextBox.ScrollBars = ScrollBars.Vertical;
			this.licenseTextBox.Size = new Size(538, 377);
			this.licenseTextBox.TabIndex = 9;
			this.licenseTextBox.WordWrap = false;
			this.licenseTextBox.TextChanged += new EventHandler(this.licenseTextBox_TextChanged);
			// 
			// label3
			// 
			this.label3.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.label3.BackColor = Color.Transparent;
			this.label3.Location = new Point(108, 424);
			this.label3.Name = "label3";
			this.label3.Size = new Size(92, 17);
			this.label3.TabIndex = 12;
			this.label3.Text = "License name:";
			// 
			// label4
			// 
			this.label4.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.label4.BackColor = Color.Transparent;
			this.label4.Location = new Point(108, 444);
			this.label4.Name = "label4";
			this.label4.Size = new Size(93, 17);
			this.label4.TabIndex = 13;
			this.label4.Text = "Serial number:";
			// 
			// closeButton
			// 
			this.closeButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.closeButton.DialogResult = DialogResult.Cancel;
			this.closeButton.Location = new Point(563, 433);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new Size(87, 27);
			this.closeButton.TabIndex = 14;
			this.closeButton.Text = "Close";
			this.closeButton.UseVisualStyleBackColor = true;
			// 
			// licenseNameLabel
			// 
			this.licenseNameLabel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.licenseNameLabel.BackColor = Color.Transparent;
			this.licenseNameLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.licenseNameLabel.Location = new Point(204, 424);
			this.licenseNameLabel.Name = "licenseNameLabel";
			this.licenseNameLabel.Size = new Size(350, 20);
			this.licenseNameLabel.TabIndex = 15;
			this.licenseNameLabel.Text = "(Unknown)";
			this.licenseNameLabel.UseMnemonic = false;
			// 
			// serialLabel
			// 
			this.serialLabel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.serialLabel.AutoSize = true;
			this.serialLabel.BackColor = Color.Transparent;
			this.serialLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.serialLabel.Location = new Point(204, 444);
			this.serialLabel.Name = "serialLabel";
			this.serialLabel.Size = new Size(350, 20);
			this.serialLabel.TabIndex = 16;
			this.serialLabel.Text = "(Unknown)";
			this.serialLabel.UseMnemonic = false;
			// 
			// LicenseForm
			// 
			this.AutoScaleDimensions = new SizeF(7F, 15F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = SystemColors.Window;
			this.ClientSize = new Size(665, 473);
			this.Controls.Add(this.closeButton);
			this.Controls.Add(this.serialLabel);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.licenseNameLabel);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.licenseTextBox);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.pictureBox1);
			this.ShowIcon = false;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new Size(581, 340);
			this.Name = "LicenseForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "License key";
			this.Paint += new PaintEventHandler(this.LicenseForm_Paint);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
