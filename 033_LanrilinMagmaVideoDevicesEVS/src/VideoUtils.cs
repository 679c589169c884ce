using Lanrilin.Magma.Playout.Core.VideoDevices;

namespace Lanrilin.Magma.VideoDevices.EVS
{
	public static class VideoUtils
	{
		/// <summary>
		/// Returns the given device cast to T, or null; the loop body runs at most once, checking
		/// only that device.
		/// </summary>
		public static T FindAdapterOfType<T>(IVideoDevice video)
			where T : class, IVideoDevice
		{
			for (IVideoDevice dev = video; dev != null; dev = null)
			{
				if (dev is T)
					return (dev as T);
			}
			return null;
		}
	}
}
