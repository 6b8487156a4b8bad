/*
 * Shows a small dialog that captures one key combination. With KeyPreview on, the form's KeyDown
 * handler sees each key press before the focused control and records the key together with its
 * held modifiers. The label shows the result through HotkeyHelper. The caller reads Hotkey after
 * the dialog closes and checks DialogResult, which becomes OK only through the OK button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ReplayHotkeys
{
	public class GetHotkeyForm : Form
	{
		private Keys hotkey;

		private System.ComponentModel.IContainer components;
		private Label hotkeyLabel;
		private Label label2;
		private Button okB;
		private Button cancelB;
		private Button resetB;
		/// <summary>
		/// Labels cannot take focus, so this button has the lowest TabIndex of any focusable
		/// control; it has no Click handler.
		/// </summary>
		private Button focusHolderB;

		public GetHotkeyForm(Keys hotkey)
		{
			this.InitializeComponent();
			// Closing the window any other way than OK leaves this No value.
			this.DialogResult = DialogResult.No;

			updateHotkey(hotkey);
		}

		public Keys Hotkey
		{
			get { return this.hotkey; }
		}

		private void updateHotkey(Keys key)
		{
			hotkey = key;
			hotkeyLabel.Text = HotkeyHelper.GetHotkeyString(key, "");
		}

		private void GetHotkeyForm_KeyDown(object sender, KeyEventArgs e)
		{
			// A bare modifier press is ignored, so holding Ctrl before pressing Q keeps the
			// previous hotkey until Q arrives; KeyData then carries Keys.Q | Keys.Control, shown
			// as "CTRL + Q".
			switch (e.KeyCode)
			{
				case Keys.ShiftKey:
				case Keys.ControlKey:
				case Keys.Menu:
					break;
				default:
					updateHotkey(e.KeyData);
					break;
			}
		}

		private void resetB_Click(object sender, EventArgs e)
		{
			updateHotkey(Keys.None);
		}

		private void okB_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
			Close();
		}

		private void cancelB_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.No;
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.hotkeyLabel = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.okB = new System.Windows.Forms.Button();
			this.cancelB = new System.Windows.Forms.Button();
			this.resetB = new System.Windows.Forms.Button();
			this.focusHolderB = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// hotkeyLabel
			//
			this.hotkeyLabel.BackColor = System.Drawing.Color.DimGray;
			this.hotkeyLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.hotkeyLabel.ForeColor = System.Drawing.Color.White;
			this.hotkeyLabel.Location = new System.Drawing.Point(63, 37);
			this.hotkeyLabel.Name = "hotkeyLabel";
			this.hotkeyLabel.Size = new System.Drawing.Size(221, 35);
			this.hotkeyLabel.TabIndex = 2;
			this.hotkeyLabel.Text = "None";
			this.hotkeyLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			//
			// label2
			//
			this.label2.BackColor = System.Drawing.Color.Black;
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.label2.ForeColor = System.Drawing.Color.White;
			this.label2.Location = new System.Drawing.Point(62, 6);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(222, 28);
			this.label2.TabIndex = 0;
			this.label2.Text = "Enter the hotkey";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			//
			// okB
			//
			this.okB.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.okB.Location = new System.Drawing.Point(62, 84);
			this.okB.Name = "okB";
			this.okB.Size = new System.Drawing.Size(98, 23);
			this.okB.TabIndex = 3;
			this.okB.Text = "OK";
			this.okB.UseVisualStyleBackColor = true;
			this.okB.Click += new System.EventHandler(this.okB_Click);
			//
			// cancelB
			//
			this.cancelB.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.cancelB.Location = new System.Drawing.Point(186, 84);
			this.cancelB.Name = "cancelB";
			this.cancelB.Size = new System.Drawing.Size(98, 23);
			this.cancelB.TabIndex = 4;
			this.cancelB.Text = "Cancel";
			this.cancelB.UseVisualStyleBackColor = true;
			this.cancelB.Click += new System.EventHandler(this.cancelB_Click);
			//
			// resetB
			//
			this.resetB.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.resetB.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.resetB.ForeColor = System.Drawing.Color.White;
			this.resetB.Location = new System.Drawing.Point(290, 44);
			this.resetB.Name = "resetB";
			this.resetB.Size = new System.Drawing.Size(54, 23);
			this.resetB.TabIndex = 5;
			this.resetB.Text = "reset";
			this.resetB.UseVisualStyleBackColor = true;
			this.resetB.Click += new System.EventHandler(this.resetB_Click);
			//
			// focusHolderB
			//
			this.focusHolderB.FlatAppearance.BorderSize = 0;
			this.focusHolderB.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Black;
			this.focusHolderB.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Black;
			this.focusHolderB.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.focusHolderB.Location = new System.Drawing.Point(12, 44);
			this.focusHolderB.Name = "focusHolderB";
			this.focusHolderB.Size = new System.Drawing.Size(36, 23);
			this.focusHolderB.TabIndex = 1;
			this.focusHolderB.UseVisualStyleBackColor = true;
			//
			// GetHotkeyForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(347, 123);
			this.Controls.Add(this.focusHolderB);
			this.Controls.Add(this.resetB);
			this.Controls.Add(this.cancelB);
			this.Controls.Add(this.okB);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.hotkeyLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.KeyPreview = true;
			this.Name = "GetHotkeyForm";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Hotkey";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.GetHotkeyForm_KeyDown);
			this.ResumeLayout(false);

		}
	}
}
