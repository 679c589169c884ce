/*
 * Contract for a player view model: observable folder, clip and input lists for binding, a
 * settable device status, and read-only time, duration and title strings.
 */
using Lanrilin.Magma.Playout.Core.VideoDevices;
using MvvmFoundation.Wpf;
using System;
using System.Collections.ObjectModel;

namespace Lanrilin.Magma.Playout.Controls.Player
{
    /// <summary>
    /// Player Component's ViewModel Interface
    /// </summary>
    interface IPlayerComponentViewModel
    {
        ObservableCollection<String> FolderList { get; }
        ObservableCollection<VideoClip> ClipList { get; }
        ObservableCollection<VideoClip> InputList { get; }
        VideoDeviceStatus Status { get; set; }
        String Time { get; }
        String Duration { get; }
        String Title { get; }
    }
}
