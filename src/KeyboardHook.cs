/*
 * Installs a process-wide low-level keyboard hook through user32 and turns the intercepted
 * messages into .NET KeyDown, KeyPress and KeyUp events. The constructor calls Start, which
 * registers KeyboardHookProc with SetWindowsHookEx; Stop unhooks it, and the finalizer calls Stop.
 * The hook handle is a static field, so a second instance's Start does nothing while a hook is
 * installed, and any instance's Stop removes it. KeyboardHookProc ends by handing the message to
 * CallNextHookEx, so subscribers observe keys without consuming them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ReplayHotkeys
{
	public class KeyboardHook
	{
		public delegate int HookProc(int nCode, int wParam, IntPtr lParam);

		public const int WH_KEYBOARD_LL = 13;
		private const int WM_KEYDOWN = 0x100;
		private const int WM_KEYUP = 0x101;
		private const int WM_SYSKEYDOWN = 0x104;
		private const int WM_SYSKEYUP = 0x105;

		private const int VK_SHIFT = 0x10;
		private const int VK_LSHIFT = 0xA0;
		private const int VK_RSHIFT = 0xA1;
		private const int VK_CONTROL = 0x11;
		private const int VK_MENU = 0x12;

		private KeyEventHandler KeyDownEvent;
		private KeyPressEventHandler KeyPressEvent;
		private KeyEventHandler KeyUpEvent;
		/// <summary>
		/// Zero means no hook is installed; Start and Stop both test it.
		/// </summary>
		private static int hKeyboardHook;
		/// <summary>
		/// Held in a field so the delegate stays reachable while unmanaged code keeps a pointer to
		/// it; a collected delegate would crash the next callback.
		/// </summary>
		private KeyboardHook.HookProc KeyboardHookProcedure;

		/// <summary>
		/// Set when left or right Shift goes down on the KeyPress path and cleared when either goes
		/// up; it supplies the Shift byte given to ToAscii.
		/// </summary>
		public static bool ShiftToggled = false;

		/// <summary>
		/// Mirrors the low-level keyboard structure that lParam points to; field order must match
		/// for PtrToStructure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class KeyboardHookStruct
		{
			public int vkCode;
			public int scanCode;
			public int flags;
			public int time;
			public int dwExtraInfo;
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern int SetWindowsHookEx(int idHook, KeyboardHook.HookProc lpfn, IntPtr hInstance, int threadId);

		[DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern bool UnhookWindowsHookEx(int idHook);

		[DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern int CallNextHookEx(int idHook, int nCode, int wParam, IntPtr lParam);

		[DllImport("user32")]
		public static extern int ToAscii(int uVirtKey, int uScanCode, byte[] lpbKeyState, byte[] lpwTransKey, int fuState);

		[DllImport("user32")]
		public static extern int GetKeyboardState(byte[] pbKeyState);

		[DllImport("user32")]
		public static extern short GetKeyState(int nVirtKey);

		public KeyboardHook()
		{
			Start();
		}

		~KeyboardHook()
		{
			Stop();
		}

		public event KeyEventHandler KeyDown
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				KeyDownEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				KeyDownEvent -= value;
			}
		}
		public event KeyPressEventHandler KeyPress
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				KeyPressEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				KeyPressEvent -= value;
			}
		}
		public event KeyEventHandler KeyUp
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				KeyUpEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				KeyUpEvent -= value;
			}
		}

		public void Start()
		{
			if (hKeyboardHook == 0)
			{
				KeyboardHookProcedure = new KeyboardHook.HookProc(KeyboardHookProc);
				// Thread id 0 hooks input for all threads on the desktop, not only this process.
				hKeyboardHook = KeyboardHook.SetWindowsHookEx(KeyboardHook.WH_KEYBOARD_LL, KeyboardHookProcedure, Marshal.GetHINSTANCE(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0]), 0);

				if (hKeyboardHook == 0)
				{
					Stop();
				}
			}
		}

		public void Stop()
		{
			if (hKeyboardHook != 0)
			{
				KeyboardHook.UnhookWindowsHookEx(hKeyboardHook);
				hKeyboardHook = 0;
			}
		}

		private int KeyboardHookProc(int nCode, int wParam, IntPtr lParam)
		{
			// Negative codes must be passed on untouched, so only non-negative ones are decoded.
			if (nCode >= 0)
			{
				// The structure is only marshalled when at least one event has subscribers.
				if (KeyDownEvent != null || KeyUpEvent != null || KeyPressEvent != null)
				{
					KeyboardHookStruct MyKeyboardHookStruct = (KeyboardHookStruct)Marshal.PtrToStructure(lParam, typeof(KeyboardHookStruct));

					if (KeyDownEvent != null)
					{
						if (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN)
						{
							Keys keyData = (Keys)MyKeyboardHookStruct.vkCode;

							// Each modifier found down by GetKeyState is ORed in, so vkCode 0x51
							// with Ctrl held yields Keys.Q | Keys.Control.
							if ((GetKeyState(VK_SHIFT) & 0xf0) != 0)
							{
								keyData |= Keys.Shift;
							}
							if ((GetKeyState(VK_CONTROL) & 0xf0) != 0)
							{
								keyData |= Keys.Control;
							}
							if ((GetKeyState(VK_MENU) & 0xf0) != 0)
							{
								keyData |= Keys.Alt;
							}

							KeyEventArgs e = new KeyEventArgs(keyData);
							KeyDownEvent(this, e);
						}
					}

					// Only WM_KEYUP clears the flag; a system key-up leaves it set.
					if (wParam == WM_KEYUP)
					{
						switch (MyKeyboardHookStruct.vkCode)
						{
							case VK_LSHIFT:
							case VK_RSHIFT:
								ShiftToggled = false;
								break;
						}
					}

					if (KeyPressEvent != null && wParam == WM_KEYDOWN)
					{
						byte[] keyState = new byte[256];
						GetKeyboardState(keyState);
						// The tracked flag replaces the real Shift byte, and it is updated only
						// after this line, so a Shift press itself is translated with the earlier
						// state.
						keyState[VK_SHIFT] = (byte)(ShiftToggled ? 0x80 : 0x00);

						switch (MyKeyboardHookStruct.vkCode)
						{
							case VK_LSHIFT:
							case VK_RSHIFT:
								ShiftToggled = true;
								break;
						}

						byte[] chars = new byte[2];

						// Only a result of 1 (one character) raises KeyPress; no character, two
						// characters or a dead key raise nothing.
						if (ToAscii(MyKeyboardHookStruct.vkCode, MyKeyboardHookStruct.scanCode, keyState, chars, MyKeyboardHookStruct.flags) == 1)
						{
							KeyPressEventArgs e = new KeyPressEventArgs((char)chars[0]);
							KeyPressEvent(this, e);
						}
					}

					if (KeyUpEvent != null)
					{
						if (wParam == WM_KEYUP || wParam == WM_SYSKEYUP)
						{
							// Unlike KeyDown, the key-up data carries no modifier flags.
							Keys keyData = (Keys)MyKeyboardHookStruct.vkCode;

							KeyEventArgs e = new KeyEventArgs(keyData);
							KeyUpEvent(this, e);
						}
					}
				}
			}
			return KeyboardHook.CallNextHookEx(hKeyboardHook, nCode, wParam, lParam);
		}
	}
}
