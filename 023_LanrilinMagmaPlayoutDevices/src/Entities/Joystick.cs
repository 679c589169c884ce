/*
 * Polls Windows multimedia joysticks from inside a WPF window's message hook and turns their
 * button and point-of-view (POV) states into events. The constructor attaches the hook to the
 * window handle. StartAcquisition then captures each managed joystick to that window, and every
 * window message after that makes MessageHook read each joystick with joyGetPosEx. Held buttons
 * raise JoystickButtonDown and released ones JoystickButtonUp on every pass. JoystickStatusChanged
 * fires only when a button goes from released to pressed, tracked in one array shared by all
 * joysticks.
 */
using Lanrilin.Magma.Playout.Devices.CustomEventArgs;
using Lanrilin.Magma.Playout.Devices.Interfaces;
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Tao.Platform.Windows;
using static System.Math;
using static Lanrilin.Magma.Playout.Devices.CustomEventArgs.JoystickEventArgs;

namespace Lanrilin.Magma.Playout.Devices.Entities
{
	internal class Joystick : IJoystick
	{
		public event EventHandler<JoystickEventArgs> JoystickStatusChanged;
		public event EventHandler<JoystickEventArgs> JoystickButtonDown;
		public event EventHandler<JoystickEventArgs> JoystickButtonUp;

		/// <summary>
		/// Bits 0 to 13 of the button mask; bits 10 to 13 also stand for the four pad directions.
		/// </summary>
		private const int NB_JOYSTICK_BUTTONS = 14;
		private const int JOYSTICK_LEFTANALOG = 1024;
		private const int JOYSTICK_RIGHTANALOG = 2048;
		/// <summary>
		/// POV angles are in hundredths of a degree clockwise from up, and 65535 means the pad is
		/// centred.
		/// </summary>
		private const int JOYSTICK_NOARROW = 65535;
		private const int JOYSTICK_LEFTARROW = 27000;
		private const int JOYSTICK_RIGHTARROW = 9000;
		private const int JOYSTICK_UPARROW = 36000;
		private const int JOYSTICK_DOWNARROW = 18000;

		private IntPtr m_Hwnd;
		private int m_ManagedJoysticks;
		private bool m_Started;
		private HwndSource hwndSource;
		private HwndSourceHook hwndSourceHook;

		public Guid DriverGuid => Guid.Empty;
		public Guid Guid { get; private set; }
		public string Name => string.Empty;
		public Guid ProductGuid => Guid.Empty;
		public string ProductName => string.Empty;

		/// <summary>
		/// Indexed by button, not by joystick, so all managed joysticks share it; each slot holds
		/// NoEvent or that button's pressed value.
		/// </summary>
		private JoystickEvent[] m_lastStateJoy = new JoystickEvent[NB_JOYSTICK_BUTTONS];

		public Joystick(IntPtr handle)
		{
			if (handle == IntPtr.Zero)
				throw new ArgumentNullException("Handle cannot be zero");

			Guid = Guid.NewGuid();

			m_Hwnd = handle;
			hwndSource = HwndSource.FromHwnd(m_Hwnd);
			hwndSourceHook = new HwndSourceHook(MessageHook);
			hwndSource.AddHook(hwndSourceHook);

			for (int i = 0; i < NB_JOYSTICK_BUTTONS; i++)
				m_lastStateJoy[i] = JoystickEvent.NoEvent;

			// Starts at the driver's device count; ManagedJoysticks clamps it again on every read
			// and write.
			m_ManagedJoysticks = Tao.Platform.Windows.Winmm.joyGetNumDevs();
		}

		public int MaxNumJoysticks
		{
			get
			{
				return Winmm.joyGetNumDevs();
			}
		}
		public int ManagedJoysticks
		{
			get
			{
				return Min(m_ManagedJoysticks, MaxNumJoysticks);
			}
			set
			{
				m_ManagedJoysticks = Min(value, MaxNumJoysticks);
			}
		}
		public void StartAcquisition()
		{
			if (m_Started)
				throw new NotSupportedException("Joystick control Already started");

			for (int item = 0, num = ManagedJoysticks; item < num; item++)
				Winmm.joySetCapture((int)m_Hwnd, item, 1, false);

			m_Started = true;
		}
		public void StopAcquisition()
		{
			if (!m_Started)
				throw new NotSupportedException("Joystick control not stopped");

			m_Started = false;

			for (int item = 0, num = ManagedJoysticks; item < num; item++)
				Winmm.joyReleaseCapture(item);
		}

		public void Dispose()
		{
			if (m_Started)
				StopAcquisition();
			// Without removing the hook, the window would keep calling MessageHook after disposal.
			hwndSource.RemoveHook(hwndSourceHook);
		}

		/// <summary>
		/// Runs for every window message, since msg is never checked, and returns zero without
		/// setting handled, so other handlers still see the message.
		/// </summary>
		private IntPtr MessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (!m_Started)
				return IntPtr.Zero;
			JoystickEvent joystickPressedNotify = JoystickEvent.NoEvent;
			for (int item = 0, num = ManagedJoysticks; item < num; item++)
			{
				Tao.Platform.Windows.Winmm.JOYINFOEX pji;
				pji = new Tao.Platform.Windows.Winmm.JOYINFOEX();
				pji.dwSize = Marshal.SizeOf(typeof(Tao.Platform.Windows.Winmm.JOYINFOEX));
				pji.dwFlags = Tao.Platform.Windows.Winmm.JOY_RETURNALL;
				// A joystick that returns an error, such as an unplugged one, is skipped for this
				// pass.
				var n = Winmm.joyGetPosEx(Winmm.JOYSTICKID1 + item, ref pji);
				if (n == Winmm.JOYERR_NOERROR)
				{
					int currentState = pji.dwButtons;
					// With no button down, the POV value is used as the state instead; a POV of
					// 0 (up) is replaced with 36000 so it is told apart from "nothing pressed".
					if (currentState == 0 && (currentState = pji.dwPOV) == 0)
						currentState = JOYSTICK_UPARROW;
					// A direction angle stands for its pad button below (left 11, down 12,
					// right 13, up 14), not for the button bits of its value.
					int buttons = currentState == pji.dwButtons ? currentState : currentState % JOYSTICK_RIGHTARROW == 0 ? 1 << (13 - currentState / JOYSTICK_RIGHTARROW % 4) : 0;

					//filter axis events
					if (currentState != JOYSTICK_NOARROW)
					{
						for (int k = 0; k < NB_JOYSTICK_BUTTONS; k++)
						{
							// Bit k is button k+1, reached by adding k to JoyButton1Pressed. For
							// example, POV left 27000 gives 1 << (13 - 3) = 1024, so k = 10 and
							// JoyButton11. Down and up events repeat on every pass, and only a
							// change to pressed sets the notification.
							int bit = (int)Pow(2, k);
							if ((buttons & bit) == bit)
							{
								var joystickButtonDown = JoystickButtonDown;
								joystickButtonDown?.Invoke(this, new JoystickEventArgs { EventType = JoystickEvent.JoyButton1Pressed + k, JoystickID = item });

								if (m_lastStateJoy[k] != JoystickEvent.JoyButton1Pressed + k)
								{
									joystickPressedNotify = JoystickEvent.JoyButton1Pressed + k;
									m_lastStateJoy[k] = JoystickEvent.JoyButton1Pressed + k;
								}
							}
							else
							{
								m_lastStateJoy[k] = JoystickEvent.NoEvent;

								var joystickButtonUp = JoystickButtonUp;
								joystickButtonUp?.Invoke(this, new JoystickEventArgs { EventType = JoystickEvent.JoyButton1Pressed + k, JoystickID = item });
							}
						}

						if (joystickPressedNotify != JoystickEvent.NoEvent)
						{
							var joystickStatusChanged = JoystickStatusChanged;
							if (joystickStatusChanged != null)
							{
								// Exact arrow angles map again to their pad buttons. A raw mask of
								// exactly 1024 or 2048 (button 11 or 12 alone) becomes NoEvent,
								// but the event is still raised.
								switch (currentState)
								{
									case JOYSTICK_LEFTARROW:
										joystickPressedNotify = JoystickEvent.JoyButton11Pressed;
										break;
									case JOYSTICK_RIGHTARROW:
										joystickPressedNotify = JoystickEvent.JoyButton13Pressed;
										break;
									case JOYSTICK_UPARROW:
										joystickPressedNotify = JoystickEvent.JoyButton14Pressed;
										break;
									case JOYSTICK_DOWNARROW:
										joystickPressedNotify = JoystickEvent.JoyButton12Pressed;
										break;
									case JOYSTICK_LEFTANALOG:
									case JOYSTICK_RIGHTANALOG:
										joystickPressedNotify = JoystickEvent.NoEvent;
										break;
								}
								joystickStatusChanged(this, new JoystickEventArgs { EventType = joystickPressedNotify, JoystickID = item });
							}
						}
						// The pass ends at the first joystick whose state is not centred, so later
						// joysticks are read only when earlier ones are centred or fail.
						return IntPtr.Zero;
					}

					// For initial Joystick status
					for (int k = 0; k < NB_JOYSTICK_BUTTONS; k++)
                    {
						// A centred pad with no buttons clears every stored press and raises an up
						// event for all fourteen buttons.
						m_lastStateJoy[k] = JoystickEvent.NoEvent;
						var joystickButtonUp = JoystickButtonUp;
						joystickButtonUp?.Invoke(this, new JoystickEventArgs { EventType = JoystickEvent.JoyButton1Pressed + k, JoystickID = item });
					}
				}
			}
			return IntPtr.Zero;
		}

	}
}
