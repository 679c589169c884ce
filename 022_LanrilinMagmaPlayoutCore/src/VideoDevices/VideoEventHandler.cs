using System;

// ReSharper disable once CheckNamespace
namespace Lanrilin.Magma.Playout.Core.VideoDevices
{
    /// <summary>
    /// Represents event handler for player and recorder video events. 
    /// </summary>
    /// <param name="sender">The object which raised the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    public delegate void VideoEventHandler(IVideoDevice sender, EventArgs e);

    /// <summary>
    /// Generic form carrying typed event data; T must derive from EventArgs.
    /// </summary>
    public delegate void VideoEventHandler<T>(IVideoDevice sender, T e) where T : EventArgs;
}
