/*
 * A fixed-size welcome dialog showing a hotkey tip, with the keys drawn as bordered silver labels
 * tagged "kbd" and the background painted by Utils.PaintDialogBackground.
 */
using System.Drawing;
using System.Windows.Forms;
using SolmeriaForms;

namespace PelneLin {
	internal class IntroPage : FormWithSensibleFont {
		private System.ComponentModel.IContainer components;
		private Label label1;
		private PictureBox pictureBox1;
		private Label label2;
		private Label label11;
		private Label label12;
		private Label label13;
		private Label label14;
		/// <summary>
		/// This one button is both AcceptButton and CancelButton and returns Cancel, so Enter,
		/// Escape and a click all close the dialog the same way.
		/// </summary>
		private Button button1;
		private Label label3;
		private Label label4;

		public IntroPage() {
			this.InitializeComponent();
		}

		private void IntroPage_Paint(object sender, PaintEventArgs e) {
			Utils.PaintDialogBackground(sender, e);
		}

		protected override void Dispose(bool disposing) {
			if(disposing && this.components != null) {
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IntroPage));
			this.label1 = new Label();
			this.pictureBox1 = new PictureBox();
			this.label2 = new Label();
			this.label11 = new Label();
			this.label12 = new Label();
			this.label13 = new Label();
			this.label14 = new Label();
			this.button1 = new Button();
			this.label3 = new Label();
			this.label4 = new Label();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.BackColor = Color.Transparent;
			this.label1.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new Point(117, 21);
			this.label1.Name = "label1";
			this.label1.Size = new Size(351, 26);
			this.label1.TabIndex = 0;
			this.label1.Text = "Welcome to PelneLin!";
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = Color.Transparent;
			this.pictureBox1.Image = PelneLin.Properties.Resources.indexfolder_48;
			this.pictureBox1.Location = new Point(19, 22);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new Size(48, 48);
			this.pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
			this.pictureBox1.TabIndex = 18;
			this.pictureBox1.TabStop = false;
			// 
			// label2
			// 
			this.label2.BackColor = Color.Transparent;
			this.label2.Location = new Point(118, 52);
			this.label2.Name = "label2";
			this.label2.Size = new Size(466, 19);
			this.label2.TabIndex = 19;
			this.label2.Text = "Because we know you don't read manuals, here's a tip to get you started:";
			// 
			// label11
			// 
			this.label11.BackColor = Color.Transparent;
			this.label11.Location = new Point(118, 84);
			this.label11.Name = "label11";
			this.label11.Size = new Size(423, 19);
			this.label11.TabIndex = 30;
			this.label11.Text = "The most convenient way to use PelneLin is by using";
			// 
			// label12
			// 
			this.label12.BackColor = Color.Silver;
			this.label12.BorderStyle = BorderStyle.FixedSingle;
			this.label12.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label12.Location = new Point(142, 103);
			this.label12.Name = "label12";
			this.label12.Size = new Size(30, 20);
			this.label12.TabIndex = 31;
			this.label12.Text = "Alt";
			this.label12.TextAlign = ContentAlignment.MiddleCenter;
			this.label12.Tag = "kbd";
			// 
			// label13
			// 
			this.label13.BackColor = Color.Transparent;
			this.label13.Location = new Point(202, 106);
			this.label13.Name = "label13";
			this.label13.Size = new Size(347, 19);
			this.label13.TabIndex = 32;
			this.label13.Text = "hotkey.  This copies the word under the cursor (or the";
			// 
			// label14
			// 
			this.label14.BackColor = Color.Transparent;
			this.label14.Location = new Point(118, 124);
			this.label14.Name = "label14";
			this.label14.Size = new Size(439, 19);
			this.label14.TabIndex = 33;
			this.label14.Text = "selected text if you have any) into the Search box and searches for it.";
			// 
			// button1
			// 
			this.button1.DialogResult = DialogResult.Cancel;
			this.button1.Location = new Point(247, 162);
			this.button1.Name = "button1";
			this.button1.Size = new Size(127, 27);
			this.button1.TabIndex = 35;
			this.button1.Text = "Continue";
			this.button1.UseVisualStyleBackColor = true;
			// 
			// label3
			// 
			this.label3.BackColor = Color.Silver;
			this.label3.BorderStyle = BorderStyle.FixedSingle;
			this.label3.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label3.Location = new Point(175, 103);
			this.label3.Name = "label3";
			this.label3.Size = new Size(21, 20);
			this.label3.TabIndex = 36;
			this.label3.Text = "=";
			this.label3.TextAlign = ContentAlignment.MiddleCenter;
			this.label3.Tag = "kbd";
			// 
			// label4
			// 
			this.label4.BackColor = Color.Transparent;
			this.label4.Location = new Point(119, 105);
			this.label4.Name = "label4";
			this.label4.Size = new Size(28, 19);
			this.label4.TabIndex = 37;
			this.label4.Text = "the";
			// 
			// IntroPage
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleDimensions = new SizeF(7F, 15F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = SystemColors.Window;
			this.CancelButton = this.button1;
			this.ClientSize = new Size(555, 212);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.label14);
			this.Controls.Add(this.label13);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label12);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label11);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.pictureBox1);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "IntroPage";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Welcome";
			this.Paint += new PaintEventHandler(this.IntroPage_Paint);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
