using System;

// ReSharper disable once CheckNamespace
namespace Lanrilin.Magma.Playout.Core.VideoDevices
{
    /// <summary>
    /// Defines an object capable of handling full video and proxy video option.
    /// </summary>
    public interface IVideoProxy
    {
        /// <summary>
        /// Gets or sets a value indicating whether [proxy enabled].
        /// </summary>
        /// <value><c>true</c> if [proxy enabled]; otherwise, <c>false</c>.</value>
        bool ProxyEnabled { get; set; }

        /// <summary>
        /// Occurs when [proxy enabled changed].
        /// </summary>
        event EventHandler ProxyEnabledChanged;
    }
}
