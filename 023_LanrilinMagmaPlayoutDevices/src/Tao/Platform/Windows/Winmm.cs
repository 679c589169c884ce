/*
 * Declares P/Invoke bindings and constants for the Windows multimedia library (winmm.dll),
 * covering sound playback, timer resolution and joystick input. The constants mirror winmm header
 * values and are passed as flags to, or compared with the results of, the extern methods below.
 * The structs are filled in by the joystick query functions and must match the native layouts
 * field by field. Each import is marked SuppressUnmanagedCodeSecurity, so the runtime skips its
 * code-access stack walk for the unmanaged call on each invocation.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Tao.Platform.Windows
{
    /// <summary>
    /// Provides managed bindings to the Windows multimedia library (winmm.dll).
    /// </summary>
    internal static class Winmm
    {
        /// <summary>
        /// Every DllImport below uses this name, so the bindings resolve to winmm.dll from the
        /// standard system search path.
        /// </summary>
        private const string WINMM_NATIVE_LIBRARY = "winmm.dll";

        /// <summary>
        /// StdCall is the calling convention of the Win32 winmm exports; a mismatch would corrupt
        /// the stack on return.
        /// </summary>
        private const CallingConvention CALLING_CONVENTION = CallingConvention.StdCall;


        /// <summary>
        /// PlaySound flags form a bit mask; SND_SYNC is zero, so omitting SND_ASYNC means the call
        /// blocks until the sound ends.
        /// </summary>
        public static readonly Int32 SND_SYNC = (0x0);

        /// <summary>
        /// Flags combine with bitwise OR, for example SND_ASYNC | SND_LOOP = 0x0009 plays a looping
        /// sound in the background.
        /// </summary>
        public static readonly Int32 SND_ASYNC = (0x0001); /* play asynchronously */
        public static readonly Int32 SND_NODEFAULT = (0x0002); /* silence (!default) if sound not found */
        public static readonly Int32 SND_MEMORY = (0x0004); /* pszSound points to a memory file */
        public static readonly Int32 SND_LOOP = (0x0008); /* loop the sound until next sndPlaySound */
        public static readonly Int32 SND_NOSTOP = (0x0010); /* don't stop any currently playing sound */


        /// <summary>
        /// Unlike the low flags, these sit in higher bits so they can be OR-ed with the values
        /// above without overlap.
        /// </summary>
        public static readonly Int32 SND_NOWAIT = (0x2000); /* don't wait if the driver is busy */
        public static readonly Int32 SND_ALIAS = (0x00010000); /* name is a registry alias */
        /// <summary>
        /// SND_ALIAS_ID contains the SND_ALIAS bit (0x00010000) plus 0x00100000, so a test for
        /// SND_ALIAS also matches it.
        /// </summary>
        public static readonly Int32 SND_ALIAS_ID = (0x00110000); /* alias is a predefined ID */
        public static readonly Int32 SND_FILENAME = (0x00020000); /* name is file name */
        /// <summary>
        /// SND_RESOURCE contains the SND_MEMORY bit (0x0004) as part of its value 0x00040004.
        /// </summary>
        public static readonly Int32 SND_RESOURCE = (0x00040004);

        /// <summary>
        /// SND_PURGE and SND_APPLICATION lie between the low flags and SND_NOWAIT without sharing
        /// bits with them.
        /// </summary>
        public static readonly Int32 SND_PURGE = (0x40); /* purge non-static events for task */
        public static readonly Int32 SND_APPLICATION = (0x80); /* look for application specific association */


        /// <summary>
        /// Timer error codes are offsets from TIMERR_BASE, which gives TIMERR_NOCANDO = 96 + 1 =
        /// 97.
        /// </summary>
        public static readonly int TIMERR_BASE = 96;
        public static readonly int TIMERR_NOERROR = 0; /* no error */
        /// <summary>
        /// timeBeginPeriod and timeEndPeriod return this value when the requested period is out of
        /// range.
        /// </summary>
        public static readonly int TIMERR_NOCANDO = TIMERR_BASE + 1;


        /// <summary>
        /// Button bits as reported in JOYINFO.wButtons; each button uses one bit.
        /// </summary>
        public static readonly int JOY_BUTTON1 = 0x0001;
        public static readonly int JOY_BUTTON2 = 0x0002;
        public static readonly int JOY_BUTTON3 = 0x0004;
        public static readonly int JOY_BUTTON4 = 0x0008;
        /// <summary>
        /// Capability bits read from JOYCAPS.wCaps to find out which extra axes and POV modes a
        /// device offers.
        /// </summary>
        public static readonly int JOYCAPS_HASZ = 0x0001;
        public static readonly int JOYCAPS_HASR = 0x0002;
        public static readonly int JOYCAPS_HASU = 0x0004;
        public static readonly int JOYCAPS_HASV = 0x0008;
        public static readonly int JOYCAPS_HASPOV = 0x0010;
        public static readonly int JOYCAPS_POV4DIR = 0x0020;
        public static readonly int JOYCAPS_POVCTS = 0x0040;
        /// <summary>
        /// Flags for JOYINFOEX.dwFlags that choose which fields joyGetPosEx fills in.
        /// </summary>
        public static readonly int JOY_RETURNX = 0x00000001;
        public static readonly int JOY_RETURNY = 0x00000002;
        public static readonly int JOY_RETURNZ = 0x00000004;
        public static readonly int JOY_RETURNR = 0x00000008;
        public static readonly int JOY_RETURNU = 0x00000010;
        /* axis '5' */
        public static readonly int JOY_RETURNV = 0x00000020;
        /* axis '6' */
        public static readonly int JOY_RETURNPOV = 0x00000040;
        /// <summary>
        /// Adding this flag makes dwButtons and dwButtonNumber valid in the result.
        /// </summary>
        public static readonly int JOY_RETURNBUTTONS = 0x00000080;
        /// <summary>
        /// Asks for uncalibrated values instead of positions scaled to the device's calibrated
        /// range.
        /// </summary>
        public static readonly int JOY_RETURNRAWDATA = 0x00000100;
        public static readonly int JOY_RETURNPOVCTS = 0x00000200;
        /// <summary>
        /// The centered and dead-zone flags adjust how the reported position is derived from the
        /// raw reading.
        /// </summary>
        public static readonly int JOY_RETURNCENTERED = 0x00000400;
        public static readonly int JOY_USEDEADZONE = 0x00000800;
        /// <summary>
        /// OR of the eight field flags X through BUTTONS, that is 0x01 through 0x80, giving
        /// 0x000000FF.
        /// </summary>
        public static readonly int JOY_RETURNALL = (JOY_RETURNX | JOY_RETURNY | JOY_RETURNZ | JOY_RETURNR | JOY_RETURNU | JOY_RETURNV | JOY_RETURNPOV | JOY_RETURNBUTTONS);
        /// <summary>
        /// Calibration flags occupy bits above JOY_RETURNALL and are used by calibration tools
        /// instead of normal polling.
        /// </summary>
        public static readonly int JOY_CAL_READALWAYS = 0x00010000;
        public static readonly int JOY_CAL_READXYONLY = 0x00020000;
        public static readonly int JOY_CAL_READ3 = 0x00040000;
        public static readonly int JOY_CAL_READ4 = 0x00080000;
        public static readonly int JOY_CAL_READXONLY = 0x00100000;
        public static readonly int JOY_CAL_READYONLY = 0x00200000;
        public static readonly int JOY_CAL_READ5 = 0x00400000;
        public static readonly int JOY_CAL_READ6 = 0x00800000;
        public static readonly int JOY_CAL_READZONLY = 0x00800000;
        public static readonly int JOY_CAL_READRONLY = 0x02000000;
        public static readonly int JOY_CAL_READUONLY = 0x04000000;
        public static readonly int JOY_CAL_READVONLY = 0x08000000;

        /// <summary>
        /// POV readings count in hundredths of a degree clockwise from forward, so 9000 is 90.00
        /// degrees, to the right.
        /// </summary>
        public static readonly int JOY_POVCENTERED = (-1);
        public static readonly int JOY_POVFORWARD = 0;
        public static readonly int JOY_POVRIGHT = 9000;
        public static readonly int JOY_POVBACKWARD = 18000;
        public static readonly int JOY_POVLEFT = 27000;





        /// <summary>
        /// Generic multimedia error codes count up from MMSYSERR_BASE, so MMSYSERR_BADDEVICEID = 0
        /// + 2 = 2.
        /// </summary>
        public static readonly int MMSYSERR_BASE = 0;
        public static readonly int MMSYSERR_NOERROR = 0;
        public static readonly int MMSYSERR_ERROR = (MMSYSERR_BASE + 1);
        public static readonly int MMSYSERR_BADDEVICEID = (MMSYSERR_BASE + 2);
        public static readonly int MMSYSERR_NOTENABLED = (MMSYSERR_BASE + 3);
        public static readonly int MMSYSERR_ALLOCATED = (MMSYSERR_BASE + 4);
        public static readonly int MMSYSERR_INVALHANDLE = (MMSYSERR_BASE + 5);
        public static readonly int MMSYSERR_NODRIVER = (MMSYSERR_BASE + 6);
        public static readonly int MMSYSERR_NOMEM = (MMSYSERR_BASE + 7);
        public static readonly int MMSYSERR_NOTSUPPORTED = (MMSYSERR_BASE + 8);
        public static readonly int MMSYSERR_BADERRNUM = (MMSYSERR_BASE + 9);
        public static readonly int MMSYSERR_INVALFLAG = (MMSYSERR_BASE + 10);
        public static readonly int MMSYSERR_INVALPARAM = (MMSYSERR_BASE + 11);
        /// <summary>
        /// LASTERROR shares the value 11 with INVALPARAM, which marks it as the upper bound of this
        /// range.
        /// </summary>
        public static readonly int MMSYSERR_LASTERROR = (MMSYSERR_BASE + 11);

        /* general error return values */
        public static readonly int JOYERR_NOERROR = (0); /* no error */
        /// <summary>
        /// Joystick calls return these codes; a check against JOYERR_NOERROR (0) tells whether the
        /// output struct is valid.
        /// </summary>
        public static readonly int JOYERR_PARMS = (165); /* bad parameters */
        public static readonly int JOYERR_NOCANDO = (166); /* request not completed */
        /// <summary>
        /// Returned by joyGetPos and joyGetPosEx when the requested joystick id has no device
        /// attached.
        /// </summary>
        public static readonly int JOYERR_UNPLUGGED = (167); /* joystick is unplugged */

        /* constants used with JOYINFO etc... */
        public static readonly int JOYSTICKID1 = 0;
        /// <summary>
        /// Joystick ids start at zero, so the second device is id 1.
        /// </summary>
        public static readonly int JOYSTICKID2 = 1;


        /// <summary>
        /// Window message ids posted to the window captured with joySetCapture; the Z variants
        /// report movement on the Z axis.
        /// </summary>
        public static readonly int MM_JOY1MOVE = 0x3A0; /* joystick */
        public static readonly int MM_JOY2MOVE = 0x3A1;
        public static readonly int MM_JOY1ZMOVE = 0x3A2;
        public static readonly int MM_JOY2ZMOVE = 0x3A3;





        /// <summary>
        /// Filled in by joyGetDevCaps; because a C# struct defaults to sequential layout, the field
        /// order here must follow the native JOYCAPS.
        /// </summary>
        public struct JOYCAPS
        {
            /// <summary>
            /// Manufacturer and product ids are 16-bit values in the native struct, unlike the
            /// 32-bit fields after them.
            /// </summary>
            public UInt16 wMid;
            public UInt16 wPid;
            /// <summary>
            /// Fixed-size inline character buffer; with no CharSet on the struct it marshals as
            /// ANSI text and is truncated to fit 32 characters including the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public int wXmin;
            public int wXmax;
            public int wYmin;
            public int wYmax;
            public int wZmin;
            public int wZmax;
            /// <summary>
            /// The axis ranges come in min/max pairs, so a reported position can be scaled against,
            /// for example, wXmin..wXmax.
            /// </summary>
            public int wNumButtons;
            public int wPeriodMin;
            public int wPeriodMax;
            public int wRmin;
            public int wRmax;
            public int wUmin;
            public int wUmax;
            public int wVmin;
            public int wVmax;
            /// <summary>
            /// Bit mask to test against the JOYCAPS_HAS* and JOYCAPS_POV* constants.
            /// </summary>
            public int wCaps;
            public int wMaxAxes;
            public int wNumAxes;
            public int wMaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szRegKey;
            /// <summary>
            /// The 260-character buffer matches the Windows MAX_PATH length.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szOEMVxD;
        };


        /// <summary>
        /// Result of joyGetPos, limited to three axes and the first four button bits.
        /// </summary>
        public struct JOYINFO
        {
            public int wXpos;
            public int wYpos;
            public int wZpos;
            public int wButtons;
        };



        /// <summary>
        /// Result of joyGetPosEx; the thirteen 32-bit fields give a native size of 52 bytes.
        /// </summary>
        public struct JOYINFOEX
        {
            /// <summary>
            /// Must be set to the struct size, for example Marshal.SizeOf(typeof(JOYINFOEX)) = 52,
            /// before calling joyGetPosEx, or the call fails with JOYERR_PARMS.
            /// </summary>
            public int dwSize;
            /// <summary>
            /// Must be set to the JOY_RETURN* flags that choose which of the fields below are
            /// filled in.
            /// </summary>
            public int dwFlags;
            public int dwXpos;
            public int dwYpos;
            public int dwZpos;
            public int dwRpos;
            public int dwUpos;
            public int dwVpos;
            public int dwButtons;
            public int dwButtonNumber;
            public int dwPOV;
            public int dwReserved1;
            public int dwReserved2;
        };




        /// <summary>
        /// CharSet.Auto binds to the Unicode PlaySound export on current Windows; the return value
        /// is true when the sound started or played.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "PlaySound", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool PlaySound(string sound, IntPtr mod, Int32 soundFlags);




        /// <summary>
        /// Raises the system timer resolution to the given milliseconds; each call must be matched
        /// by timeEndPeriod with the same value.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "timeBeginPeriod")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 timeBeginPeriod(Int32 period);
        /// <summary>
        /// Releases a resolution request made by timeBeginPeriod; the period must equal the one
        /// passed there.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "timeEndPeriod")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 timeEndPeriod(Int32 period);
        /// <summary>
        /// Milliseconds since Windows started; it wraps around after about 49.7 days, so intervals
        /// should be computed by subtraction.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "timeGetTime")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 timeGetTime();





        /// <summary>
        /// Tells the joystick driver that its configuration changed; the flags are passed straight
        /// to the native call.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "joyConfigChanged")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 joyConfigChanged(Int32 dwFlags);



        /// <summary>
        /// The caller passes the size of JOYCAPS in cbjc so the native code knows how many bytes it
        /// may write.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "joyGetDevCaps")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 joyGetDevCaps(IntPtr uJoyID, ref JOYCAPS pjc, Int32 cbjc);
        /// <summary>
        /// Gives the number of joystick ids the driver supports, not the number of devices actually
        /// plugged in.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "joyGetNumDevs")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 joyGetNumDevs();
        /// <summary>
        /// Fills JOYINFO for the given id and returns a JOYERR_* code such as JOYERR_UNPLUGGED.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "joyGetPos")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 joyGetPos(Int32 uJoyID, ref JOYINFO pji);
        /// <summary>
        /// Fills JOYINFOEX for the given id; dwSize and dwFlags must be set before the call.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "joyGetPosEx")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 joyGetPosEx(Int32 uJoyID, ref JOYINFOEX pji);
        /// <summary>
        /// The threshold is written through the pointer, so the caller must supply memory for a
        /// 32-bit value.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "joyGetThreshold")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 joyGetThreshold(Int32 uJoyID, IntPtr puThreshold);
        /// <summary>
        /// Ends the message capture started by joySetCapture for the given id.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "joyReleaseCapture")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 joyReleaseCapture(Int32 uJoyID);
        /// <summary>
        /// Posts MM_JOY* messages to hwnd every uPeriod milliseconds, or only on change when
        /// fChanged is true.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "joySetCapture")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 joySetCapture(Int32 hwnd, Int32 uJoyID, Int32 uPeriod, bool fChanged);
        /// <summary>
        /// Sets the movement threshold below which a captured joystick produces no move messages.
        /// </summary>
        [DllImport(WINMM_NATIVE_LIBRARY, CallingConvention = CALLING_CONVENTION, EntryPoint = "joySetThreshold")]
        [SuppressUnmanagedCodeSecurity]
        public static extern Int32 joySetThreshold(Int32 uJoyID, Int32 uThreshold);


    }



}
