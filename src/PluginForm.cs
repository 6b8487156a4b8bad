/*
 * Shows the plug-in's settings: a check box that turns it on or off, and sixteen rows, p0 to p15,
 * each showing its stored hotkey as text. Every change is written into plugin.Config and then
 * applied by plugin.ProcessConfig. Activating a row opens GetHotkeyForm on the stored key, and the
 * result is kept only on OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ReplayHotkeys
{
	public class PluginForm : Form
	{
		private Plugin plugin;

		private CheckBox enabledCB;
		private ListView hotkeysLV;
		private ColumnHeader playerCH;
		private ColumnHeader hotkeyCH;

		public PluginForm(Plugin plugin)
		{
			this.InitializeComponent();
			this.plugin = plugin;

			// The handler is added after the stored value is shown, so showing it stores nothing.
			this.enabledCB.Checked = plugin.Enabled;
			this.enabledCB.CheckedChanged += new System.EventHandler(this.enabledCB_CheckedChanged);

			// The number in each key is the player that its hotkey selects.
			for (int i = 0; i < 16; i++)
			{
				string key = "p" + i;
				// A key with no stored value reads as 0, which is Keys.None.
				ListViewItem item = new ListViewItem(new string[] { key, HotkeyHelper.GetHotkeyString((Keys)plugin.Config.GetIntValue(key, 0), "") });
				item.Name = key;
				this.hotkeysLV.Items.Add(item);
			}
		}

		private void enabledCB_CheckedChanged(object sender, EventArgs e)
		{
			plugin.Config.SetIntValue("Enabled", enabledCB.Checked ? 1 : 0);
			plugin.ProcessConfig();
		}

		private void hotkeysLV_ItemActivate(object sender, EventArgs e)
		{
			// MultiSelect is off, so the activated row is the one selected item.
			ListViewItem item = hotkeysLV.SelectedItems[0];
			using (GetHotkeyForm hotkeyForm = new GetHotkeyForm((Keys)plugin.Config.GetIntValue(item.Name, 0)))
			{
				if (hotkeyForm.ShowDialog(this) == DialogResult.OK)
				{
					// The row's Name is its config key, so this overwrites the value that the
					// constructor read for that row.
					plugin.Config.SetIntValue(item.Name, (int)hotkeyForm.Hotkey);
					plugin.ProcessConfig();
					item.SubItems[1].Text = HotkeyHelper.GetHotkeyString(hotkeyForm.Hotkey, "");
				}
			}
		}

		private void PluginForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// The close box only hides the window, so the host's next OnClick shows it again.
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				this.Hide();
			}
		}

		private void InitializeComponent()
		{
			this.enabledCB = new System.Windows.Forms.CheckBox();
			this.hotkeysLV = new System.Windows.Forms.ListView();
			this.playerCH = new System.Windows.Forms.ColumnHeader();
			this.hotkeyCH = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			//
			// enabledCB
			//
			this.enabledCB.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.enabledCB.ForeColor = System.Drawing.Color.White;
			this.enabledCB.Location = new System.Drawing.Point(12, 9);
			this.enabledCB.Name = "enabledCB";
			this.enabledCB.Size = new System.Drawing.Size(236, 24);
			this.enabledCB.TabIndex = 0;
			this.enabledCB.Text = "Enabled";
			//
			// hotkeysLV
			//
			this.hotkeysLV.BackColor = System.Drawing.Color.Black;
			this.hotkeysLV.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.playerCH, this.hotkeyCH });
			this.hotkeysLV.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.hotkeysLV.ForeColor = System.Drawing.Color.White;
			this.hotkeysLV.FullRowSelect = true;
			this.hotkeysLV.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.hotkeysLV.Location = new System.Drawing.Point(12, 39);
			this.hotkeysLV.MultiSelect = false;
			this.hotkeysLV.Name = "hotkeysLV";
			this.hotkeysLV.Size = new System.Drawing.Size(236, 280);
			this.hotkeysLV.TabIndex = 1;
			this.hotkeysLV.View = System.Windows.Forms.View.Details;
			this.hotkeysLV.ItemActivate += new System.EventHandler(this.hotkeysLV_ItemActivate);
			//
			// playerCH
			//
			this.playerCH.Text = "Player";
			this.playerCH.Width = 60;
			//
			// hotkeyCH
			//
			this.hotkeyCH.Text = "Hotkey";
			this.hotkeyCH.Width = 170;
			//
			// PluginForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(260, 331);
			this.Controls.Add(this.hotkeysLV);
			this.Controls.Add(this.enabledCB);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "PluginForm";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Replay hotkeys";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PluginForm_FormClosing);
			this.ResumeLayout(false);

		}
	}
}
