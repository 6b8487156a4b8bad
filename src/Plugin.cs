/*
 * Implements a ReplaySeeker plugin that maps hotkeys to small integers written into another
 * process's memory. Initialize subscribes to core events and loads the configuration. When the
 * plugin is enabled and a replay is known, Enable starts a KeyboardHook and calls FindVar. FindVar
 * opens the single process named ProcessName, walks its memory regions and stores in pointer the
 * first address holding a four-byte marker. A hooked key press that matches a configured hotkey
 * while the replay is focused writes that hotkey's index, 0 to 15, to pointer.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ReplaySeeker;
using ReplaySeeker.Plugins;

using System.Diagnostics;

namespace ReplayHotkeys
{
	public class Plugin : IReplaySeekerPlugin
	{
		[DllImport("kernel32.dll")]
		public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

		[Flags]
		public enum DesiredAccessProcess : uint
		{
			PROCESS_TERMINATE = 0x00000001,
			PROCESS_CREATE_THREAD = 0x00000002,
			PROCESS_VM_OPERATION = 0x00000008,
			PROCESS_VM_READ = 0x00000010,
			PROCESS_VM_WRITE = 0x00000020,
			PROCESS_DUP_HANDLE = 0x00000040,
			PROCESS_CREATE_PROCESS = 0x00000080,
			PROCESS_SET_QUOTA = 0x00000100,
			PROCESS_SET_INFORMATION = 0x00000200,
			PROCESS_QUERY_INFORMATION = 0x00000400,
			SYNCHRONIZE = 0x00100000,
			PROCESS_ALL_ACCESS = 0x1F0FFF
		}
		
		[DllImport("kernel32.dll")]
		public static extern int CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll")]
		public static extern int ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, [Out, In] byte[] buffer, uint size, out IntPtr lpNumberOfBytesRead);
		[DllImport("kernel32.dll")]
		public static extern int WriteProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, [Out, In] byte[] buffer, uint size, out IntPtr lpNumberOfBytesWritten);
		[DllImport("kernel32.dll")]
		public static extern bool GetExitCodeProcess(IntPtr hProcess, out IntPtr exitCode);

		[DllImport("kernel32.dll")]
		static extern uint VirtualQueryEx(IntPtr hProcess, IntPtr lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, IntPtr dwLength);

		const UInt32 dwAllAccess = (uint)DesiredAccessProcess.PROCESS_ALL_ACCESS;
		/// <summary>
		/// Name passed to Process.GetProcessesByName, without extension.
		/// </summary>
		public string ProcessName = "war3";
		private PluginForm form;
		private IReplaySeekerCore core;
		private IReplayManager replay;
		private IConfigProperties config;

		/// <summary>
		/// Maps an int of Keys including modifier flags to a name "p0" to "p15". A later entry
		/// overwrites an earlier one with the same key: if p0 is configured as W (87), p1's default
		/// W replaces it, and W then writes 1.
		/// </summary>
		private ListDictionary dcHotkeys;
		private KeyboardHook kbHook;
		private bool enabled;
		private IntPtr hProc = IntPtr.Zero;
		private byte[] bBuff = new byte[4];
		private uint pointer;
		private byte[] Buff = new byte[0x2000001];
		private IntPtr bAddr;
		private IntPtr bytesRW;
		/// <summary>
		/// Set once a search starts and cleared only by Disable or ReplayNotFound, so a failed
		/// search is not repeated until then.
		/// </summary>
		private bool active;

		public string Name
		{
			get { return "GarreLin"; }
		}

		public string Description
		{
			get { return enabled ? "Enabled" : "Disabled"; }
		}

		public IConfigProperties Config
		{
			get { return config; }
		}

		/// <summary>
		/// The core is told first. Enable or Disable runs only when a replay is known; otherwise
		/// Core_ReplayFound applies the stored flag later.
		/// </summary>
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				enabled = value;

				core.UpdatePluginInfo(this);

				if (replay == null) { return; }

				if (enabled) { Enable(); }
				else { Disable(); }
			}
		}

		private void FindVar()
		{
			if (enabled && !active)
			{
				// Exactly one matching process is required; with none or several, nothing happens.
				if (Process.GetProcessesByName(ProcessName).Length == 1)
				{
					// A successful query closes and zeroes the old handle whatever the exit code,
					// so the process is reopened below.
					if (GetExitCodeProcess(hProc, out bytesRW))
					{
						// An address found in a process that has exited (its exit code is not
						// STILL_ACTIVE, 259) is not valid in the next one.
						if ((int)bytesRW != 259) { pointer = 0; }
						CloseHandle(hProc);
						hProc = IntPtr.Zero;
					}
					// Reached with a nonzero handle only when the exit-code query failed.
					if (hProc != IntPtr.Zero)
					{
						return;
					}
					hProc = OpenProcess(dwAllAccess, true, (uint) Process.GetProcessesByName(ProcessName)[0].Id );
					// Marked before searching, so the scan runs at most once per enable period
					// even if nothing is found.
					active = true;
					// The scan starts at 0x4000000 and stops once the region address passes
					// 0x0FFFFFFF.
					uint i = 0x4000000;
					uint j = 0;
					uint marker = 1987654321;
					byte[] markerBytes = BitConverter.GetBytes(marker);

					bAddr = (IntPtr)i;
					MEMORY_BASIC_INFORMATION mbi = new MEMORY_BASIC_INFORMATION();
					VirtualQueryEx(hProc, bAddr, out mbi, (IntPtr)Marshal.SizeOf(mbi));

					// A RegionSize of 0 from VirtualQueryEx ends the walk.
					while (mbi.RegionSize != 0)
					{
						// Regions whose Protect is 0 are skipped without reading.
						if (mbi.Protect > 0)
						{
							// Each region is read in 4096-byte pages.
							for (i = 0; i < mbi.RegionSize; i += 4096)
							{
								ReadProcessMemory(hProc, (IntPtr)((uint)bAddr + i), Buff, 0x1000, out bytesRW);
								for (j = 0; j < 0x1000; j++)
								{
									if (Buff[j] == markerBytes[0] && Buff[j + 1] == markerBytes[1] && Buff[j + 2] == markerBytes[2] && Buff[j + 3] == markerBytes[3])
									{
										// The address is region base plus page offset plus byte
										// offset; for example, base 0x4010000, page 0x2000 and
										// byte 0x10 give 0x4012010, shown in decimal.
										pointer = ((uint)bAddr + i + j);
										MessageBox.Show("Var found at " + pointer);
										return;
									}
								}
							}
						}
						bAddr = (IntPtr)((uint)bAddr + mbi.RegionSize);
						if ((uint)bAddr > 0x0FFFFFFF)
						{
							MessageBox.Show("Not found T_T ");

							return;
						}
						VirtualQueryEx(hProc, bAddr, out mbi, (IntPtr)Marshal.SizeOf(mbi));
					}
				}
			}
		}

		public bool Initialize(IReplaySeekerCore Core)
		{
			core = Core;
			core.ReplayFound += new ReplayEventHandler(this.Core_ReplayFound);
			core.ReplayNotFound += new ReplayEventHandler(this.Core_ReplayNotFound);
			core.AppClose += new System.EventHandler(this.Core_AppClose);

			config = core.GetPluginConfig(this);
			// Configuration is processed before the form exists; replay is still null here, so
			// setting Enabled only stores the flag.
			ProcessConfig();

			form = new PluginForm(this);
			form.Owner = Core.AppForm;

			return true;
		}

		private void Core_ReplayFound(IReplayManager replay)
		{
			this.replay = replay;

			if (enabled) { Enable(); }
		}

		private void Core_ReplayNotFound(IReplayManager replay)
		{
			this.replay = null;
			// Clearing replay first keeps the Enabled setter from starting the hook again until a
			// new replay is found.
			active = false;
			Disable();
		}

		private void Core_AppClose(object sender, EventArgs e)
		{
			form = null;
		}

		public void OnClick()
		{
			form.Show();
		}

		public void ProcessConfig()
		{
			// Only a stored value of 1 enables the plugin; a missing value reads as 0.
			Enabled = config.GetIntValue("Enabled", 0) == 1;

			dcHotkeys = new ListDictionary();
			AddHotkeyIfExists("p0", "Q");
			AddHotkeyIfExists("p1", "W");
			AddHotkeyIfExists("p2", "E");
			AddHotkeyIfExists("p3", "R");
			AddHotkeyIfExists("p4", "T");
			AddHotkeyIfExists("p5", "Y");
			AddHotkeyIfExists("p6", "U");
			AddHotkeyIfExists("p7", "I");
			AddHotkeyIfExists("p8", "O");
			AddHotkeyIfExists("p9", "P");
			AddHotkeyIfExists("p10", "OemOpenBrackets");
			AddHotkeyIfExists("p11", "OemCloseBrackets");
			AddHotkeyIfExists("p12", "OemPipe");
			AddHotkeyIfExists("p13", "C");
			AddHotkeyIfExists("p14", "M");
			AddHotkeyIfExists("p15", "N");
		}

		/// <summary>
		/// A stored value of 0 counts as unset and falls back to the default, so Keys.None can
		/// never be configured; the default name is parsed by Enum.Parse, e.g. "Q" gives 81.
		/// </summary>
		private void AddHotkeyIfExists(string hotkeyName, string def)
		{
			int value = config.GetIntValue(hotkeyName, 0);

			if (value != 0)
			{
				dcHotkeys[value] = hotkeyName;
			}
			else
			{
				// The default is the name of a Keys value, without modifiers.
				dcHotkeys[(int)Enum.Parse(typeof(Keys), def)] = hotkeyName;
			}
		}

		private void Enable()
		{
			// The hook is created and subscribed only once; later calls restart the same instance.
			if (kbHook != null)
			{
				kbHook.Start();
			}
			else
			{
				kbHook = new KeyboardHook();
				kbHook.KeyDown += new KeyEventHandler(this.kbHook_KeyDown);
			}
			FindVar();
		}

		private void Disable()
		{
			active = false;
			if (kbHook != null) { kbHook.Stop(); }
		}

		private void kbHook_KeyDown(object sender, KeyEventArgs e)
		{
			// The lookup uses the full KeyData, so Shift+Q matches only if that exact combination
			// is configured; ListDictionary returns null for a missing key.
			object action = dcHotkeys[(int)e.KeyData];
			if (action == null) { return; }

			if (!replay.Focused) { return; }

			// Searching here lets the first hotkey press find the address if Enable's search did
			// not run or was reset.
			FindVar();
			
			// Each case writes its index as four bytes in machine byte order, the same order used
			// to build the marker pattern.
			switch (action as string)
			{
				case "p0":
					bBuff = BitConverter.GetBytes(0);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p1":
					bBuff = BitConverter.GetBytes(1);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p2":
					bBuff = BitConverter.GetBytes(2);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p3":
					bBuff = BitConverter.GetBytes(3);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p4":
					bBuff = BitConverter.GetBytes(4);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p5":
					bBuff = BitConverter.GetBytes(5);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p6":
					bBuff = BitConverter.GetBytes(6);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p7":
					bBuff = BitConverter.GetBytes(7);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p8":
					bBuff = BitConverter.GetBytes(8);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p9":
					bBuff = BitConverter.GetBytes(9);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p10":
					bBuff = BitConverter.GetBytes(10);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p11":
					bBuff = BitConverter.GetBytes(11);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p12":
					bBuff = BitConverter.GetBytes(12);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p13":
					bBuff = BitConverter.GetBytes(13);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p14":
					bBuff = BitConverter.GetBytes(14);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
                    break;
				case "p15":
					bBuff = BitConverter.GetBytes(15);
					WriteProcessMemory(hProc, (IntPtr)pointer, bBuff, 0x4, out bytesRW);
					break;
			}
		}
		/// <summary>
		/// Laid out for a 32-bit process; the scan reads only RegionSize and Protect.
		/// </summary>
		private struct MEMORY_BASIC_INFORMATION
		{
			public IntPtr BaseAddress;
			public IntPtr AllocationBase;
			public uint AllocationProtect;
			public uint RegionSize;
			public uint State;
			public uint Protect;
			public uint lType;
		}
	}

	public class HotkeyHelper
	{
		/// <summary>
		/// Modifiers are listed in a fixed order whatever the key flags, so Keys.Q | Keys.Shift |
		/// Keys.Control gives "CTRL + SHIFT + Q", and Keys.None gives "NoneX".
		/// </summary>
		public static string GetHotkeyString(Keys hotkey, string def)
		{
			if (hotkey == Keys.None)
			{
				return "NoneX";
			}

			string text = "";

			if ((hotkey & Keys.Control) != 0)
			{
				hotkey = hotkey ^ Keys.Control;
				text += "CTRL + ";
			}
			if ((hotkey & Keys.Alt) != 0)
			{
				hotkey = hotkey ^ Keys.Alt;
				text += "ALT + ";
			}
			if ((hotkey & Keys.Shift) != 0)
			{
				hotkey = hotkey ^ Keys.Shift;
				text += "SHIFT + ";
			}
			text += hotkey.ToString();

			return text;
		}
	}
}
