using System;
using System.Runtime.InteropServices;

namespace Lanrilin.Magma.Playout.Devices.Entities
{
    /// <summary>
    /// Wraps the native ShuttleSDK callback for one device slot and turns its raw event codes into
    /// JogShuttleEventArgs.
    /// </summary>
    internal class JogShuttleAdapter : IDisposable
    {
        /// <summary>
        /// The constructor always overwrites this, so the initializer only matters if another
        /// constructor is added.
        /// </summary>
        private readonly JogShuttleDeviceIndex _currentDeviceNumber = JogShuttleDeviceIndex.Primary;

        #region Constructor
        /// <summary>
        /// The enum value is cast to ushort and passed as the SDK device number, so its numeric
        /// values must match the SDK's device indexes.
        /// </summary>
        public JogShuttleAdapter(JogShuttleDeviceIndex deviceNumber)
        {
            _currentDeviceNumber = deviceNumber;
        }
        #endregion

        #region Constants

        //Devicetype (Device type)
        private const int SHUTTLEXPRESS = 1;            //Device is ShuttleXpress
        private const int SHUTTLEPRO = 2;               //Device is ShuttlePRO
        private const int SHUTTLEPRO2 = 3;              //Device is ShuttlePRO v2
        private const int SHUTTLEPRIMARY = 1;           //Use first device of corresponding type (i.e. ShuttleXpress)
        private const int SHUTTLESECONDARY = 2;         //Use second device of corresponding type (i.e. ShuttleXpress)
        //Rückgabewerte (Return Values)
        private const int SHUTTLESDK_OK = 0;                    //Operation successful
        private const int SHUTTLESDK_ERRPARAM = 1;              //Wrong parameteres
        private const int SHUTTLESDK_ERRDRVNOTFOUND = 2;        //Device driver not found
        private const int SHUTTLESDK_ERRALREADYREGISTERED = 3;  //Device and event already registered
        private const int SHUTTLESDK_ERRREGNOTFOUND = 4;        //No corresponding registration found
        private const int SHUTTLESDK_ERRUNKNOWN = 5;            //Unknown Error
        //Event codes (Event codes)
        //Event-Ranges
        //Buttons all reported in parameter type
        //Shuttle (eindimensional) reported in parameter type
        //Jog (zweidimensional) reported in parameter type
        private const int SHUTTLEEVENTJOG = 0;                      //event Jog
        private const int SHUTTLEEVENTJOGFIRST = 0;                 //first event Jog
        private const int SHUTTLEEVENTJOGLEFT = 0;                  //jog left
        private const int SHUTTLEEVENTJOGRIGHT = 1;                 //jog right
        private const int SHUTTLEEVENTJOGLAST = 1;                  //last event Jog
        private const ulong SHUTTLEEVENTSHUTTLEFIRST = 4;           //first event Shuttle
        private const ulong SHUTTLEEVENTSHUTTLEL8 = 4;              //shuttle left 8
        private const ulong SHUTTLEEVENTSHUTTLEL7 = 5;              //shuttle left 7
        private const ulong SHUTTLEEVENTSHUTTLEL6 = 6;              //shuttle left 6
        private const ulong SHUTTLEEVENTSHUTTLEL5 = 7;              //shuttle left 5
        private const ulong SHUTTLEEVENTSHUTTLEL4 = 8;              //shuttle left 4
        private const ulong SHUTTLEEVENTSHUTTLEL3 = 9;              //shuttle left 3
        private const ulong SHUTTLEEVENTSHUTTLEL2 = 10;             //shuttle left 2
        private const ulong SHUTTLEEVENTSHUTTLEL1 = 11;             //shuttle left 1
        private const ulong SHUTTLEEVENTSHUTTLE = 12;               //event Shuttle
        private const ulong SHUTTLEEVENTSHUTTLEC0 = 12;             //shuttle center
        private const ulong SHUTTLEEVENTSHUTTLER1 = 13;             //shuttle right 1
        private const ulong SHUTTLEEVENTSHUTTLER2 = 14;             //shuttle right 2
        private const ulong SHUTTLEEVENTSHUTTLER3 = 15;             //shuttle right 3
        private const ulong SHUTTLEEVENTSHUTTLER4 = 16;             //shuttle right 4
        private const ulong SHUTTLEEVENTSHUTTLER5 = 17;             //shuttle right 5
        private const ulong SHUTTLEEVENTSHUTTLER6 = 18;             //shuttle right 6
        private const ulong SHUTTLEEVENTSHUTTLER7 = 19;             //shuttle right 7
        private const ulong SHUTTLEEVENTSHUTTLER8 = 20;             //shuttle right 8
        private const ulong SHUTTLEEVENTSHUTTLELAST = 20;           //last event Shuttle
        private const int SHUTTLEEVENTSHUTTLETRANRIGHTFIRST = 24;   //first event ShuttleTransition in right direction
        private const int SHUTTLEEVENTSHUTTLETRANL8L7 = 24;         //shuttle left 8 -> left 7
        private const int SHUTTLEEVENTSHUTTLETRANL7L6 = 25;         //shuttle left 7 -> left 6
        private const int SHUTTLEEVENTSHUTTLETRANL6L5 = 26;         //shuttle left 6 -> left 5
        private const int SHUTTLEEVENTSHUTTLETRANL5L4 = 27;         //shuttle left 5 -> left 4
        private const int SHUTTLEEVENTSHUTTLETRANL4L3 = 28;         //shuttle left 4 -> left 3
        private const int SHUTTLEEVENTSHUTTLETRANL3L2 = 29;         //shuttle left 3 -> left 2
        private const int SHUTTLEEVENTSHUTTLETRANL2L1 = 30;         //shuttle left 2 -> left 1
        private const int SHUTTLEEVENTSHUTTLETRANL1C0 = 31;         //shuttle left 1 -> center
        private const int SHUTTLEEVENTSHUTTLETRANC0R1 = 32;         //shuttle center -> right 1
        private const int SHUTTLEEVENTSHUTTLETRANR1R2 = 33;         //shuttle right 1 -> right 2
        private const int SHUTTLEEVENTSHUTTLETRANR2R3 = 34;         //shuttle right 2 -> right 3
        private const int SHUTTLEEVENTSHUTTLETRANR3R4 = 35;         //shuttle right 3 -> right 4
        private const int SHUTTLEEVENTSHUTTLETRANR4R5 = 36;         //shuttle right 4 -> right 5
        private const int SHUTTLEEVENTSHUTTLETRANR5R6 = 37;         //shuttle right 5 -> right 6
        private const int SHUTTLEEVENTSHUTTLETRANR6R7 = 38;         //shuttle right 6 -> right 7
        private const int SHUTTLEEVENTSHUTTLETRANR7R8 = 39;         //shuttle right 7 -> right 8
        private const int SHUTTLEEVENTSHUTTLETRANRIGHTLAST = 39;    //last event ShuttleTransition in right direction
        private const int SHUTTLEEVENTSHUTTLETRANLEFTFIRST = 42;    //first event ShuttleTransition in left direction
        private const int SHUTTLEEVENTSHUTTLETRANR8R7 = 42;         //shuttle right 8 -> right 7
        private const int SHUTTLEEVENTSHUTTLETRANR7R6 = 43;         //shuttle right 7 -> right 6
        private const int SHUTTLEEVENTSHUTTLETRANR6R5 = 44;         //shuttle right 6 -> right 5
        private const int SHUTTLEEVENTSHUTTLETRANR5R4 = 45;         //shuttle right 5 -> right 4
        private const int SHUTTLEEVENTSHUTTLETRANR4R3 = 46;         //shuttle right 4 -> right 3
        private const int SHUTTLEEVENTSHUTTLETRANR3R2 = 47;         //shuttle right 3 -> right 2
        private const int SHUTTLEEVENTSHUTTLETRANR2R1 = 48;         //shuttle right 2 -> right 1
        private const int SHUTTLEEVENTSHUTTLETRANR1C0 = 49;         //shuttle right 1 -> center
        private const int SHUTTLEEVENTSHUTTLETRANC0L1 = 50;         //shuttle center -> left 1
        private const int SHUTTLEEVENTSHUTTLETRANL1L2 = 51;         //shuttle left 1 -> left 2
        private const int SHUTTLEEVENTSHUTTLETRANL2L3 = 52;         //shuttle left 2 -> left 3
        private const int SHUTTLEEVENTSHUTTLETRANL3L4 = 53;         //shuttle left 3 -> left 4
        private const int SHUTTLEEVENTSHUTTLETRANL4L5 = 54;         //shuttle left 4 -> left 5
        private const int SHUTTLEEVENTSHUTTLETRANL5L6 = 55;         //shuttle left 5 -> left 6
        private const int SHUTTLEEVENTSHUTTLETRANL6L7 = 56;         //shuttle left 6 -> left 7
        private const int SHUTTLEEVENTSHUTTLETRANR7L8 = 57;         //shuttle right 7 -> left 8
        private const int SHUTTLEEVENTSHUTTLETRANLEFTLAST = 57;     //last event ShuttleTransition in left direction
        //Events ShuttlePro
        private const int SHUTTLEEVENTBUTTONFIRST = 60;             //first event Button
        private const int SHUTTLEEVENTBUTTON = 60;                  //event Button
        private const int SHUTTLEEVENTBUTTON1 = 61;                 //ShuttlePro button 1
        private const int SHUTTLEEVENTBUTTON2 = 62;                 //ShuttlePro button 2
        private const int SHUTTLEEVENTBUTTON3 = 63;                 //ShuttlePro button 3
        private const int SHUTTLEEVENTBUTTON4 = 64;                 //ShuttlePro button 4
        private const int SHUTTLEEVENTBUTTON5 = 65;                 //ShuttlePro button 5
        private const int SHUTTLEEVENTBUTTON6 = 66;                 //ShuttlePro button 6
        private const int SHUTTLEEVENTBUTTON7 = 67;                 //ShuttlePro button 7
        private const int SHUTTLEEVENTBUTTON8 = 68;                 //ShuttlePro button 8
        private const int SHUTTLEEVENTBUTTON9 = 69;                 //ShuttlePro button 9
        private const int SHUTTLEEVENTBUTTON10 = 70;                //ShuttlePro button 10
        private const int SHUTTLEEVENTBUTTON11 = 71;                //ShuttlePro button 11
        private const int SHUTTLEEVENTBUTTON12 = 72;                //ShuttlePro button 12
        private const int SHUTTLEEVENTBUTTON13 = 73;                //ShuttlePro button 13
        private const int SHUTTLEEVENTBUTTON14 = 74;                //ShuttlePro button 14
        private const int SHUTTLEEVENTBUTTON15 = 75;                //ShuttlePro button 15
        private const int SHUTTLEEVENTBUTTONLAST = 75;              //last event Button
        
        /// <summary>
        /// Not used: the callback returns void to the SDK.
        /// </summary>
        private const int SHUTTLE_REPORT_HANDLED = 260275;
        private const int SHUTTLE_REPORT_NOT_HANDLED = 270476;
        private const int SHUTTLE_HANDLING_FAILED = 0;

        #endregion

        #region Delegates
        /// <summary>
        /// Signature must match the native callback exactly; evn is the event code, status is
        /// nonzero for press or active and zero for release.
        /// </summary>
        private delegate void ShuttleCallbackDlg(uint evn, byte status, ushort type, ushort devicenumber);
        /// <summary>
        /// Holding the delegate in a field keeps it from being garbage collected while native code
        /// still holds a pointer to it; dropping this reference while registered would crash on the
        /// next callback.
        /// </summary>
        private ShuttleCallbackDlg shuttleCallbackDlg;
        #endregion

        #region Eventi pubblici
        public event EventHandler<JogShuttleEventArgs> JogShuttleEvent;
        protected virtual void OnJogShuttleEvent(JogShuttleEventArgs e)
        {
            JogShuttleEvent?.Invoke(this, e);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Returns the raw SDK result code, which callers cast to JogShuttleStartResult, so the two
        /// numbering schemes must stay aligned.
        /// </summary>
        public int Start()
        {
            // Assign the field before registering so the delegate passed to native code is the one
            // kept alive.
            shuttleCallbackDlg = shuttleCallback;
            return Shuttle_Register_Callback(shuttleCallbackDlg, SHUTTLEPRO2, (ushort)_currentDeviceNumber);
        }

        private void shuttleCallback(uint evn, byte status, ushort type, ushort deviceNumber)
        {
            // Shuttle codes 4..20 are centered on 12, so subtracting 12 gives a position from -8
            // to +8; for example code 9 (left 3) becomes -3 and code 20 becomes +8.
            if (evn >= SHUTTLEEVENTSHUTTLEFIRST && evn <= SHUTTLEEVENTSHUTTLELAST) //Check if this is an event of type 'Shuttle'
            {
                // Shuttle and jog events with zero status are dropped; only buttons report
                // releases.
                if (status <= 0) return;
                raiseShuttleChanged((int)(evn - SHUTTLEEVENTSHUTTLE));
            }
            else if (evn >= SHUTTLEEVENTJOGFIRST && evn <= SHUTTLEEVENTJOGLAST) //Check if this is an event of type 'Jog'
            {
                // Jog reports direction only: code 0 becomes -1 and code 1 becomes +1, one event
                // per detent.
                if (status <= 0) return;
                switch (evn)
                {
                    case SHUTTLEEVENTJOGLEFT:
                        raiseJogChanged(-1);
                        break;
                    case SHUTTLEEVENTJOGRIGHT:
                        raiseJogChanged(1);
                        break;
                }
            }
            else if (evn >= SHUTTLEEVENTBUTTONFIRST && evn <= SHUTTLEEVENTBUTTONLAST) //Check if this is an event of type 'Button'
            {
                // Button codes 61..75 minus 60 give 1..15, which relies on JogShuttleButton using
                // those values for buttons 1 to 15.
                if (status > 0) raiseButtonDown((JogShuttleButton)(evn - SHUTTLEEVENTBUTTON));
                else raiseButtonUp((JogShuttleButton)(evn - SHUTTLEEVENTBUTTON));
            }
        }

        private void raiseShuttleChanged(int value)
        {
            OnJogShuttleEvent(new JogShuttleEventArgs(JogShuttleButton.ButtonShuttle, value));
        }

        private void raiseButtonDown(JogShuttleButton button)
        {
            // A value of -1 marks a press; IsButtonDown reads it as Value < 0.
            OnJogShuttleEvent(new JogShuttleEventArgs(button, -1));
        }

        private void raiseButtonUp(JogShuttleButton button)
        {
            // A value of 0 marks a release.
            OnJogShuttleEvent(new JogShuttleEventArgs(button, 0));
        }

        /// <summary>
        /// Set but never read.
        /// </summary>
        private long _lastJogChangeTime = DateTime.UtcNow.Ticks;
        private void raiseJogChanged(int value)
        {
            OnJogShuttleEvent(new JogShuttleEventArgs(JogShuttleButton.ButtonJog, value));
        }

        /// <summary>
        /// Unregister before releasing the delegate, so native code can no longer call through it
        /// once it may be collected.
        /// </summary>
        public void Stop()
        {
            Shuttle_Unregister_Callback(SHUTTLEPRO2, (ushort)_currentDeviceNumber);
            shuttleCallbackDlg = null;
        }
        #endregion

        #region WRAPPER API
        [DllImport("ShuttleSDK64.DLL", CallingConvention = CallingConvention.StdCall)]
        private static extern int Shuttle_Register_Callback(ShuttleCallbackDlg shuttleCallback, ushort type, ushort devno);

        [DllImport("ShuttleSDK64.DLL", CallingConvention = CallingConvention.StdCall)]
        private static extern int Shuttle_Unregister_Callback(ushort type, ushort devno);
        #endregion

        #region IDisposable
        /// <summary>
        /// The finalizer path still unregisters, so the native side does not keep calling a
        /// delegate whose owner is gone.
        /// </summary>
        ~JogShuttleAdapter()
        {
            Dispose(false);
        }

        private bool _bDisposed;

        /// <summary>
        /// Implements the IDisposable interface public Dispose() method
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <param name="disposing">
        /// False if called from a destructor (NOT from a IDisposable.Dispose() implementation); true if called from
        /// Dispose()
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_bDisposed) //Make sure we do not run again
            {
                // The flag is set first so a second call, including a finalizer after a failed
                // Dispose, does nothing.
                _bDisposed = true;

                // Event subscribers are only cleared on explicit Dispose; they are managed objects
                // that may already be finalized on the finalizer path.
                if (disposing)
                   JogShuttleEvent = null;

                // Unregistering when nothing is registered, or when the DLL cannot be loaded, must
                // not stop disposal.
                try
                {
                    Shuttle_Unregister_Callback(SHUTTLEPRO2, (ushort)_currentDeviceNumber);
                }
                catch (Exception)
                {
                    // ignored
                }
                shuttleCallbackDlg = null;
            }
        }
        #endregion
    }
}
