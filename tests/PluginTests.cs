/*
 * xUnit tests that drive the plug-in through HostDouble, which keeps the settings in memory, and
 * through its windows. A timer presses keys and buttons on each modal dialog while ShowDialog
 * blocks the test. The replay tests start the native war3 program, or a copy of sleep with that
 * name, and read the lines it prints. Global key presses come from xdotool, so these tests need an
 * X display and that tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using ReplaySeeker;
using ReplaySeeker.Plugins;
using Xunit;

namespace ReplayHotkeys.Tests
{
	/// <summary>
	/// The host as the plug-in sees it, with its settings in memory and a replay whose focus the test sets.
	/// </summary>
	public class HostDouble : IReplaySeekerCore, IReplayManager, IConfigProperties
	{
		/// <summary>
		/// GetPluginConfig returns this object, so tests seed and check keys such as Enabled and p3
		/// here.
		/// </summary>
		public Dictionary<string, int> Values = new Dictionary<string, int>();
		/// <summary>
		/// Counts UpdatePluginInfo calls. One is expected after Initialize when Enabled is stored
		/// as 1.
		/// </summary>
		public int Updates;
		/// <summary>
		/// Volatile, so a change made by the test is seen by code that reads Focused on another
		/// thread.
		/// </summary>
		public volatile bool HasFocus = true;

		public event ReplayEventHandler ReplayFound;
		public event ReplayEventHandler ReplayNotFound;
		/// <summary>
		/// Handlers are dropped, so AppClose never fires in these tests.
		/// </summary>
		public event EventHandler AppClose { add { } remove { } }

		public Form AppForm { get { return null; } }
		public bool Focused { get { return HasFocus; } }
		public IConfigProperties GetPluginConfig(IReplaySeekerPlugin plugin) { return this; }
		public void UpdatePluginInfo(IReplaySeekerPlugin plugin) { Updates++; }
		public int GetIntValue(string key, int retOnFail) { return Values.ContainsKey(key) ? Values[key] : retOnFail; }
		public void SetIntValue(string key, int value) { Values[key] = value; }
		/// <summary>
		/// These invoke the events directly, so a plug-in must already have subscribed through
		/// StartPlugin, or the call throws NullReferenceException.
		/// </summary>
		public void FindReplay() { ReplayFound(this); }
		public void LoseReplay() { ReplayNotFound(this); }
	}

	public class PluginTests
	{
		// Kept for the whole run: a collected KeyboardHook unhooks the one hook that all instances share.
		static readonly List<object> kept = new List<object>();
		/// <summary>
		/// Four folders up from the test output folder; the replay tests start the war3 program
		/// found there.
		/// </summary>
		static readonly string native = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/native/");

		/// <summary>
		/// Initialize must return true, and the plug-in goes into kept so it outlives the test.
		/// </summary>
		static Plugin StartPlugin(HostDouble host)
		{
			Plugin plugin = new Plugin();
			Assert.True(plugin.Initialize(host));
			kept.Add(plugin);
			return plugin;
		}

		/// <summary>Acts on the next modal window, such as a dialog or a message box, once it shows.</summary>
		static IDisposable OnModal(Action<Form> act)
		{
			// A WinForms timer ticks through the message loop that ShowDialog keeps pumping, so
			// the callback runs while the test is blocked inside ShowDialog.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				// ToList copies the open forms first, because act may close one and change
				// Application.OpenForms during the loop.
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				{
					if (form.Modal && form.Visible)
					{
						// Stopped before act, so the same dialog is not acted on twice.
						timer.Stop();
						act(form);
						return;
					}
				}
			};
			timer.Start();
			// The caller disposes the timer with using, so it does not keep ticking if no dialog
			// ever shows.
			return timer;
		}

		static object Call(object target, Type type, string method, params object[] args)
		{
			// Reflection reaches protected handlers such as OnKeyDown and OnItemActivate, whose
			// events cannot be raised from outside the control.
			return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}

		static void Press(Form form, Keys keys)
		{
			Call(form, typeof(Control), "OnKeyDown", new KeyEventArgs(keys));
		}

		static void Click(Form form, string button)
		{
			((Button)form.Controls[button]).PerformClick();
		}

		static void Xdotool(string args)
		{
			// Blocks until xdotool exits, so the keys have been sent before the test goes on.
			Process.Start("xdotool", args).WaitForExit();
		}

		static Process StartGame(string file, string args)
		{
			ProcessStartInfo info = new ProcessStartInfo(file, args);
			// Redirecting standard output lets the test read the game's lines, and that requires
			// UseShellExecute to be false.
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			return Process.Start(info);
		}

		[Fact]
		public void HotkeyStringPrefixesModifiersInOrder()
		{
			// The modifiers come out as CTRL, ALT, SHIFT in that order, whatever order the flags
			// are combined in.
			Assert.Equal("CTRL + ALT + SHIFT + Q", HotkeyHelper.GetHotkeyString(Keys.Q | Keys.Shift | Keys.Alt | Keys.Control, ""));
			Assert.Equal("F5", HotkeyHelper.GetHotkeyString(Keys.F5, ""));
			Assert.Equal("NoneX", HotkeyHelper.GetHotkeyString(Keys.None, ""));
		}

		[Fact]
		public void HotkeyFormTakesAKeyButNoLoneModifier()
		{
			using (GetHotkeyForm form = new GetHotkeyForm(Keys.A))
			using (OnModal(f =>
			{
				Press(f, Keys.Q | Keys.Control | Keys.Alt);
				// These three presses carry only a modifier key. They must not replace Ctrl+Alt+Q,
				// as the assertion below expects.
				Press(f, Keys.ShiftKey | Keys.Shift);
				Press(f, Keys.ControlKey | Keys.Control);
				Press(f, Keys.Menu | Keys.Alt);
				Click(f, "okB");
			}))
			{
				Assert.Equal(DialogResult.OK, form.ShowDialog());
				Assert.Equal(Keys.Q | Keys.Control | Keys.Alt, form.Hotkey);
			}
			using (GetHotkeyForm form = new GetHotkeyForm(Keys.A))
			using (OnModal(f =>
			{
				// resetB is expected to clear the hotkey to None, even though cancelB then closes
				// the dialog without OK.
				Click(f, "resetB");
				Click(f, "cancelB");
			}))
			{
				Assert.NotEqual(DialogResult.OK, form.ShowDialog());
				Assert.Equal(Keys.None, form.Hotkey);
			}
		}

		[Fact]
		public void InitializeAppliesTheStoredEnabled()
		{
			HostDouble host = new HostDouble();
			host.Values["Enabled"] = 1;
			// Description follows the stored Enabled value, and Initialize reports it to the host
			// once.
			Assert.Equal("Enabled", StartPlugin(host).Description);
			Assert.Equal(1, host.Updates);

			// A host with nothing stored gives Disabled, so Enabled defaults to off.
			Assert.Equal("Disabled", StartPlugin(new HostDouble()).Description);
		}

		[Fact]
		public void SettingsWindowStoresHotkeysAndEnabled()
		{
			HostDouble host = new HostDouble();
			Plugin plugin = StartPlugin(host);
			plugin.OnClick();
			Form form = Application.OpenForms.OfType<PluginForm>().First();
			ListView hotkeys = (ListView)form.Controls["hotkeysLV"];

			// Row 3 holds key p3. Selecting it first makes it the row that the activate handler
			// reads.
			hotkeys.Items[3].Selected = true;
			using (OnModal(f =>
			{
				Press(f, Keys.R | Keys.Control);
				Click(f, "okB");
			}))
			{
				// The handler blocks in ShowDialog until the timer presses Ctrl+R and clicks OK.
				Call(hotkeys, typeof(ListView), "OnItemActivate", EventArgs.Empty);
			}
			Assert.Equal((int)(Keys.R | Keys.Control), host.Values["p3"]);
			Assert.Equal("CTRL + R", hotkeys.Items[3].SubItems[1].Text);

			// A dialog closed without OK changes nothing.
			using (OnModal(f => Click(f, "cancelB")))
			{
				Call(hotkeys, typeof(ListView), "OnItemActivate", EventArgs.Empty);
			}
			Assert.Equal((int)(Keys.R | Keys.Control), host.Values["p3"]);

			((CheckBox)form.Controls["enabledCB"]).Checked = true;
			Assert.Equal(1, host.Values["Enabled"]);
			Assert.Equal("Enabled", plugin.Description);

			// Closing only hides it, so the next OnClick shows it again.
			form.Close();
			// form.Close gives CloseReason.UserClosing, so the handler cancels the close and only
			// hides the form.
			Assert.False(form.Visible || form.IsDisposed);
			plugin.OnClick();
			Assert.True(form.Visible);
			// Disposed here by hand, because closing never destroys it.
			form.Dispose();
		}

		[Theory]
		[InlineData(true, "Var found at 100667408")]
		[InlineData(false, "Not found T_T ")]
		public void EnablingDuringAReplayFindsTheMarker(bool marker, string report)
		{
			string sleep = Path.Combine(Path.GetTempPath(), "war3");
			// With marker false, a copy of /bin/sleep named war3 gives a running process with that
			// name but without the marker.
			if (!marker) { File.Copy("/bin/sleep", sleep, true); }
			Process game = marker ? StartGame(native + "war3", "") : StartGame(sleep, "60");
			try
			{
				// Waits for the native program's first line before the plug-in looks at it.
				if (marker) { game.StandardOutput.ReadLine(); }
				HostDouble host = new HostDouble();
				Plugin plugin = StartPlugin(host);
				host.FindReplay();
				string shown = null;
				using (OnModal(f =>
				{
					// Reads the dialog's private msgbox_text field to get the message the plug-in
					// showed.
					shown = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
					f.Close();
				}))
				{
					// Enabling while a replay is found is expected to open the report dialog that
					// OnModal reads and closes.
					plugin.Enabled = true;
				}
				host.LoseReplay();
				Assert.Equal(report, shown);
			}
			finally
			{
				// Killed in finally, so a failed assertion leaves no war3 process running.
				game.Kill();
			}
		}

		[Fact]
		public void HookReportsGlobalKeys()
		{
			List<string> seen = new List<string>();
			KeyboardHook hook = new KeyboardHook();
			kept.Add(hook);
			hook.KeyDown += (s, e) => { lock (seen) { seen.Add("down " + e.KeyData); } };
			hook.KeyUp += (s, e) => { lock (seen) { seen.Add("up " + e.KeyData); } };
			hook.KeyPress += (s, e) => { lock (seen) { seen.Add("press " + e.KeyChar); } };
			// Sends Ctrl+Q and then A as key events outside this process's windows.
			Xdotool("key ctrl+q a");
			// Polls at most 50 times, 100 ms apart, so it waits about five seconds for A to be
			// released.
			for (int i = 0; i < 50 && !seen.Contains("up A"); i++) { Thread.Sleep(100); }
			hook.Stop();

			// KeyDown carries the held Control with Q, KeyUp is expected to report Q alone, and
			// KeyPress gives the lowercase character.
			Assert.Contains("down Q, Control", seen);
			Assert.Contains("up Q", seen);
			Assert.Contains("press a", seen);
		}

		[Fact]
		public void HotkeyWritesThePlayerWhileTheReplayHasFocus()
		{
			Process game = StartGame(native + "war3", "");
			try
			{
				game.StandardOutput.ReadLine();
				HostDouble host = new HostDouble();
				// Only player 3 gets a stored hotkey, Ctrl+R.
				host.Values["p3"] = (int)(Keys.R | Keys.Control);
				Plugin plugin = StartPlugin(host);
				host.FindReplay();
				// Closes the dialog that enabling during a found replay shows.
				using (OnModal(f => f.Close()))
				{
					plugin.Enabled = true;
				}

				host.HasFocus = false;
				Xdotool("key ctrl+r");
				Task<string> written = game.StandardOutput.ReadLineAsync();
				// With Focused false the hotkey must write nothing, so the pending read stays
				// incomplete for a second.
				Assert.False(written.Wait(1000));

				host.HasFocus = true;
				Xdotool("key ctrl+r");
				// The same read task is reused, so the line it gets is the one written once focus
				// returns.
				Assert.True(written.Wait(5000));
				Assert.Equal("3", written.Result);

				// p0 has no stored hotkey, so its default key Q acts.
				Xdotool("key q");
				written = game.StandardOutput.ReadLineAsync();
				Assert.True(written.Wait(5000));
				Assert.Equal("0", written.Result);
				host.LoseReplay();
				game.Kill();
				game.WaitForExit();

				// In the next game the marker is gone before the scan, so the old address is not written.
				game = StartGame(native + "war3", "");
				game.StandardOutput.ReadLine();
				IntPtr done;
				// Writes 42 into the new game before the replay is found. The program's next line
				// shows that the write arrived.
				Plugin.WriteProcessMemory(Plugin.OpenProcess((uint)Plugin.DesiredAccessProcess.PROCESS_ALL_ACCESS, false, (uint)game.Id), (IntPtr)0x6001010, BitConverter.GetBytes(42), 4, out done);
				Assert.Equal("42", game.StandardOutput.ReadLine());
				using (OnModal(f => f.Close()))
				{
					// Finding the replay scans this game and shows a dialog, which OnModal closes.
					host.FindReplay();
				}
				Xdotool("key ctrl+r");
				// No line within a second means Ctrl+R wrote nothing to this game.
				Assert.False(game.StandardOutput.ReadLineAsync().Wait(1000));
				host.LoseReplay();
			}
			finally
			{
				game.Kill();
			}
		}
	}
}
