// Stand-in for the replay host program: a window that loads the plug-ins found beside this exe,
// lists them by Name and Description, calls OnClick on the one activated, keeps each plug-in's
// settings in "<Name>.cfg" and raises ReplayFound / ReplayNotFound while a "war3" process runs.
// There is no game window here to compare with the foreground window, so its replay is always
// Focused.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using ReplaySeeker.Plugins;

namespace ReplaySeeker
{
	public class HostForm : Form, IReplaySeekerCore, IReplayManager
	{
		private Dictionary<IReplaySeekerPlugin, ConfigProperties> configs = new Dictionary<IReplaySeekerPlugin, ConfigProperties>();
		private bool replayRunning;

		private System.ComponentModel.IContainer components;
		private ListView pluginsLV;
		private ColumnHeader nameCH;
		private ColumnHeader descriptionCH;
		private Timer replayTimer;

		public event ReplayEventHandler ReplayFound;
		public event ReplayEventHandler ReplayNotFound;
		public event EventHandler AppClose;

		[STAThread]
		static void Main()
		{
			Application.Run(new HostForm());
		}

		public HostForm()
		{
			this.InitializeComponent();

			foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
			{
				foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
				{
					if (!type.IsAbstract && typeof(IReplaySeekerPlugin).IsAssignableFrom(type))
					{
						IReplaySeekerPlugin plugin = (IReplaySeekerPlugin)Activator.CreateInstance(type);
						if (plugin.Initialize(this))
						{
							ListViewItem item = new ListViewItem(new string[] { plugin.Name, plugin.Description });
							item.Tag = plugin;
							this.pluginsLV.Items.Add(item);
						}
					}
				}
			}
		}

		public Form AppForm
		{
			get { return this; }
		}

		bool IReplayManager.Focused
		{
			get { return true; }
		}

		public IConfigProperties GetPluginConfig(IReplaySeekerPlugin plugin)
		{
			if (!configs.ContainsKey(plugin))
			{
				configs[plugin] = new ConfigProperties(plugin.Name + ".cfg");
			}
			return configs[plugin];
		}

		public void UpdatePluginInfo(IReplaySeekerPlugin plugin)
		{
			foreach (ListViewItem item in pluginsLV.Items)
			{
				if (item.Tag == plugin)
				{
					item.SubItems[1].Text = plugin.Description;
				}
			}
		}

		private void replayTimer_Tick(object sender, EventArgs e)
		{
			bool running = Process.GetProcessesByName("war3").Length > 0;
			if (running == replayRunning) { return; }

			// Set before the event, as a plug-in may show a modal window while this timer ticks on.
			replayRunning = running;
			ReplayEventHandler handler = running ? ReplayFound : ReplayNotFound;
			if (handler != null) { handler(this); }
		}

		private void pluginsLV_ItemActivate(object sender, EventArgs e)
		{
			((IReplaySeekerPlugin)pluginsLV.SelectedItems[0].Tag).OnClick();
		}

		private void HostForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			if (AppClose != null) { AppClose(this, EventArgs.Empty); }
			foreach (ConfigProperties config in configs.Values)
			{
				config.Save();
			}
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
			this.components = new System.ComponentModel.Container();
			this.pluginsLV = new System.Windows.Forms.ListView();
			this.nameCH = new System.Windows.Forms.ColumnHeader();
			this.descriptionCH = new System.Windows.Forms.ColumnHeader();
			this.replayTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			//
			// pluginsLV
			//
			this.pluginsLV.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.nameCH, this.descriptionCH });
			this.pluginsLV.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pluginsLV.FullRowSelect = true;
			this.pluginsLV.MultiSelect = false;
			this.pluginsLV.Name = "pluginsLV";
			this.pluginsLV.TabIndex = 0;
			this.pluginsLV.View = System.Windows.Forms.View.Details;
			this.pluginsLV.ItemActivate += new System.EventHandler(this.pluginsLV_ItemActivate);
			//
			// nameCH
			//
			this.nameCH.Text = "Plug-in";
			this.nameCH.Width = 150;
			//
			// descriptionCH
			//
			this.descriptionCH.Text = "Description";
			this.descriptionCH.Width = 200;
			//
			// replayTimer
			//
			this.replayTimer.Enabled = true;
			this.replayTimer.Interval = 1000;
			this.replayTimer.Tick += new System.EventHandler(this.replayTimer_Tick);
			//
			// HostForm
			//
			this.ClientSize = new System.Drawing.Size(380, 200);
			this.Controls.Add(this.pluginsLV);
			this.Name = "HostForm";
			this.Text = "Replay host stand-in";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.HostForm_FormClosed);
			this.ResumeLayout(false);
		}
	}

	/// <summary>
	/// A plug-in's settings as key=value lines in one file, read when created and written by Save.
	/// </summary>
	public class ConfigProperties : IConfigProperties
	{
		private string path;
		private Dictionary<string, string> values = new Dictionary<string, string>();

		public ConfigProperties(string path)
		{
			this.path = path;
			if (File.Exists(path))
			{
				foreach (string line in File.ReadAllLines(path))
				{
					int i = line.IndexOf('=');
					if (i > 0) { values[line.Substring(0, i)] = line.Substring(i + 1); }
				}
			}
		}

		public int GetIntValue(string key, int retOnFail)
		{
			string text;
			int value;
			return values.TryGetValue(key, out text) && int.TryParse(text, out value) ? value : retOnFail;
		}

		public void SetIntValue(string key, int value)
		{
			values[key] = value.ToString();
		}

		public void Save()
		{
			List<string> lines = new List<string>();
			foreach (KeyValuePair<string, string> pair in values)
			{
				lines.Add(pair.Key + "=" + pair.Value);
			}
			File.WriteAllLines(path, lines);
		}
	}
}
