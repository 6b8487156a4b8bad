// Stand-in for the replay host program: the plug-in interfaces that it hands to the plug-ins it
// loads, with only the members that ReplayHotkeys calls.
using System;
using System.Windows.Forms;

namespace ReplaySeeker
{
	public delegate void ReplayEventHandler(IReplayManager replay);

	public interface IReplayManager
	{
		bool Focused { get; }
	}

	public interface IConfigProperties
	{
		int GetIntValue(string key, int retOnFail);
		void SetIntValue(string key, int value);
	}

	public interface IReplaySeekerCore
	{
		event ReplayEventHandler ReplayFound;
		event ReplayEventHandler ReplayNotFound;
		event EventHandler AppClose;

		Form AppForm { get; }

		IConfigProperties GetPluginConfig(Plugins.IReplaySeekerPlugin plugin);
		void UpdatePluginInfo(Plugins.IReplaySeekerPlugin plugin);
	}
}

namespace ReplaySeeker.Plugins
{
	public interface IReplaySeekerPlugin
	{
		string Name { get; }
		string Description { get; }

		bool Initialize(IReplaySeekerCore core);
		void OnClick();
	}
}
