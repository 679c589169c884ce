/*
 * View model holding the Bucket shown by the templates view. It raises a property-change
 * notification for Bucket only when a different instance is assigned.
 */
using MvvmFoundation.Wpf;
using Lanrilin.Magma.Playout.Core;

namespace Lanrilin.Magma.Playout.Controls.Templates
{
	public class TemplatesViewModel : ObservableObject
	{
		#region Model properties
		private Bucket m_bucket;
		public Bucket Bucket
		{
			get { return m_bucket; }
			set
			{
				// Reference comparison, so assigning the same instance again raises no
				// notification.
				if (m_bucket != value)
				{
					m_bucket = value;
					RaisePropertyChanged("Bucket");
				}
			}
		}
		#endregion
		public TemplatesViewModel(Bucket bucket)
		{
			Bucket = bucket;
		}
	}
}
