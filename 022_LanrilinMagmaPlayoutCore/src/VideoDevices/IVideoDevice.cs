// ReSharper disable once CheckNamespace
namespace Lanrilin.Magma.Playout.Core.VideoDevices
{
    /// <summary>
    /// Defines an object capable of acquiring the status of a playback / recorder video device.
    /// </summary>
    /// <version><![CDATA[1.00.00]]></version>
    public interface IVideoDevice
    {
        #region Properties
        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>The name.</value>
        string Name { get; }
        /// <summary>
        /// Gets the serial port.
        /// </summary>
        /// <value>The serial port.</value>
        string SerialPort { get; }
        /// <summary>
        /// Gets the type device.
        /// </summary>
        /// <value>The type device.</value>
        string TypeDevice { get; }
        /// <summary>
        /// Gets a value indicating whether this <see cref="IVideoDevice"/> is connected.
        /// </summary>
        /// <value><c>true</c> if connected; otherwise, <c>false</c>.</value>
        bool Connected { get; }
        /// <summary>
        /// Gets the status of the video device.
        /// </summary>
        /// <value>The device status.</value>
        VideoDeviceStatus Status { get; }
        #endregion

        #region Events
        /// <summary>
        /// Occurs when [connected changed].
        /// </summary>
        event VideoEventHandler ConnectedChanged;
        /// <summary>
        /// Occurs when [status changed].
        /// </summary>
        event VideoEventHandler StatusChanged;
        #endregion

        #region Methods
        /// <summary>
        /// Opens this instance.
        /// </summary>
        void Open();
        /// <summary>
        /// Closes this instance.
        /// </summary>
        void Close();
        /// <summary>
        /// Starts the operations.
        /// </summary>
        void StartOperations();
        #endregion
    }
}
