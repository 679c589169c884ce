/*
 * Wraps one jog/shuttle controller, in the primary or secondary slot, behind IJogShuttle and
 * relays events from a JogShuttleAdapter to its own JogShuttleEvent. IsDeviceAvailable or
 * StartAcquisition creates the adapter on first use and hooks its event once at creation.
 * StartAcquisition casts the adapter's integer start code to JogShuttleStartResult and throws
 * JogShuttleException for each failure case it lists. StopAcquisition stops, unhooks, disposes and
 * clears the adapter, so a later start builds a fresh one.
 */
using System;
using Lanrilin.Magma.Playout.Devices.Interfaces;


namespace Lanrilin.Magma.Playout.Devices.Entities
{
    internal class JogShuttle : IJogShuttle, IDisposable
    {
        /// <summary>
        /// These GUIDs are generated anew in each process run, so they differ across restarts, and
        /// every instance of the same slot shares them.
        /// </summary>
        public static readonly Guid PrimaryDeviceGuid = Guid.NewGuid();
        public static readonly Guid SecondaryDeviceGuid = Guid.NewGuid();
        public static readonly string PrimaryDeviceName = "JogShuttlePrimary";
        public static readonly string SecondaryDeviceName = "JogShuttleSecondary";

        public event JogShuttleEventHandler JogShuttleEvent;
        protected void OnJogShuttleEvent( JogShuttleEventArgs e )
        {
            JogShuttleEvent?.Invoke(this, e);
        }

        private JogShuttleAdapter _jogShuttlePro;
        private bool _isStarted;

        /// <summary>
        /// The initializer is always overwritten by the constructor.
        /// </summary>
        private readonly JogShuttleDeviceIndex _deviceIndex = JogShuttleDeviceIndex.Primary;
        private Guid _driverGuide = Guid.Empty;
        private Guid _guid = Guid.Empty;
        private string _name = "JogShuttle";
        private Guid _productGuid = Guid.Empty;
        private string _productName = "JogShuttlePRO";

        public JogShuttle(JogShuttleDeviceIndex deviceIndex)
        {
            _deviceIndex = deviceIndex;

            // Any index other than Primary gets the secondary identity.
            if (deviceIndex == JogShuttleDeviceIndex.Primary)
            {
                _guid = PrimaryDeviceGuid;
                _name = PrimaryDeviceName;
            }
            else
            {
                _guid = SecondaryDeviceGuid;
                _name = SecondaryDeviceName;
            }
        }

        /// <summary>
        /// Probes the device by registering and then immediately unregistering the callback. When
        /// acquisition is already started it returns Ok without probing, so a running registration
        /// is not torn down by the probe's Stop. The adapter created here is kept, and a following
        /// StartAcquisition reuses it.
        /// </summary>
        internal JogShuttleStartResult IsDeviceAvailable()
        {
            if (_isStarted) return JogShuttleStartResult.Ok;
            if (_jogShuttlePro == null)
            {
                _jogShuttlePro = new JogShuttleAdapter(_deviceIndex);
                _jogShuttlePro.JogShuttleEvent += jogShuttlePro_JogShuttleEvent;
            }
            // The SDK's integer code is cast directly onto JogShuttleStartResult.
            var lres = (JogShuttleStartResult)_jogShuttlePro.Start();
            _jogShuttlePro.Stop();
            return lres;
        }

        public void StartAcquisition()
        {
            if (_jogShuttlePro == null)
            {
                _jogShuttlePro = new JogShuttleAdapter(_deviceIndex);
                _jogShuttlePro.JogShuttleEvent += jogShuttlePro_JogShuttleEvent;
            }

            var res = (JogShuttleStartResult)_jogShuttlePro.Start();
            JogShuttleException exc = null;
            // A code with no case here leaves exc null, so the method returns normally while
            // _isStarted stays false.
            switch (res)
            {
                case JogShuttleStartResult.Ok:
                    _isStarted = true;
                    break;

                case JogShuttleStartResult.InvalidParametersError:
                    exc = new JogShuttleException("InternalError: Invalid Parameters");
                    break;

                case JogShuttleStartResult.DriverNotFoundError:
                    exc = new JogShuttleException("JogShuttle driver not found!");
                    break;

                case JogShuttleStartResult.AlreadyRegisteredError:
                    exc = new JogShuttleException("InternalError: Already registered.");
                    break;

                case JogShuttleStartResult.SDKNotFoundError:
                    exc = new JogShuttleException("ShuttleSDK64.dll not found.");
                    break;

                case JogShuttleStartResult.UnknownError:
                    exc = new JogShuttleException("Unknown internal error.");
                    break;
            }

            if (exc != null) throw exc;
        }

        /// <summary>
        /// Re-raises the adapter's event with this object as sender instead of the adapter.
        /// </summary>
        private void jogShuttlePro_JogShuttleEvent(object sender, JogShuttleEventArgs e)
        {
            OnJogShuttleEvent(e);
        }

        /// <summary>
        /// Can be called repeatedly: when no adapter exists it only clears the started flag. The
        /// handler is removed before Dispose so no event can reach this object through the
        /// discarded adapter.
        /// </summary>
        public void StopAcquisition()
        {
            if (_jogShuttlePro != null)
            {
                _jogShuttlePro.Stop();
                _jogShuttlePro.JogShuttleEvent -= jogShuttlePro_JogShuttleEvent;
                _jogShuttlePro.Dispose();
                _jogShuttlePro = null;
            }
            _isStarted = false;
        }

        #region IJogShuttle Members
        public Guid DriverGuid
        {
            get { return _driverGuide; }
        }

        public Guid Guid
        {
            get { return _guid; }
        }

        public string Name
        {
            get { return _name; }
        }

        public Guid ProductGuid
        {
            get { return _productGuid; }
        }

        public string ProductName
        {
            get { return _productName; }
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            // StopAcquisition already disposes the adapter and sets it to null.
            StopAcquisition();

            if (_jogShuttlePro != null)
            {
                _jogShuttlePro.Dispose();
                _jogShuttlePro = null;
            }
        }
        #endregion
    }
}
