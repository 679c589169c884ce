/*
 * Supplies sample data: the constructor places one custom button in CustomButtoms, so a view bound
 * to it has an item to display.
 */
namespace Lanrilin.Magma.Playout.Controls.Navigation {
	using System.Collections.ObjectModel;

	public class DesignViewModel {
		#region Lifecytle
		public DesignViewModel() {
			CustomButtoms.Add(new CustomButton { Text = "Custom Button sample " });
		}
		#endregion

		#region Properties
		/// <summary>
		/// Collezione dei bottoni custom
		/// </summary>
		public ObservableCollection<CustomButton> CustomButtoms { get; } = new ObservableCollection<CustomButton>();
		#endregion
	}
}
