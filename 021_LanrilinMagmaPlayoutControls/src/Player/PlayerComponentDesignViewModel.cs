using System.Collections.ObjectModel;
using Lanrilin.Magma.Playout.Core.VideoDevices;

namespace Lanrilin.Magma.Playout.Controls.Player
{
	/// <summary>
	/// Design-time data only; the collections and status throw, so the designer must not bind to
	/// them.
	/// </summary>
	public class PlayerComponentDesignViewModel : IPlayerComponentViewModel
	{
		public VideoDeviceStatus Status
		{
			get { throw new System.NotImplementedException(); }
			set { throw new System.NotImplementedException(); }
		}
		public string Time
		{
			// Fixed sample timecode in hours:minutes:seconds:frames form.
			get { return "01:02:03:29"; }
		}
		public string Duration
		{
			get { return "01:02:03:29"; }
		}
		
		public string Title
		{
			get { return "[COM1] - Play Out "; }
		}

		public ObservableCollection<string> FolderList
		{
			get { throw new System.NotImplementedException(); }
		}

		public ObservableCollection<VideoClip> ClipList
		{
			get { throw new System.NotImplementedException(); }
		}

		public ObservableCollection<VideoClip> InputList
		{
			get { throw new System.NotImplementedException(); }
		}
	}
}
