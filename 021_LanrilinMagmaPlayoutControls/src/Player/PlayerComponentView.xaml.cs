/*
 * Code-behind for the player control. The refresh button reaches the view model through
 * DataContext and asks it to reload its clip list.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lanrilin.Magma.Playout.Controls.Player
{
	/// <summary>
	/// Interaction logic for PlayerComponentView.xaml
	/// </summary>
	public partial class PlayerComponentView : UserControl
	{
		public PlayerComponentView()
		{
			InitializeComponent();
		}

		private PlayerComponentViewModel GetViewModel()
		{
			// A hard cast, so a DataContext of any other type, such as the design model, throws
			// here.
			return (PlayerComponentViewModel)this.DataContext;
		}

		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
			// The null-conditional call skips the refresh while no DataContext is set.
			GetViewModel()?.RefreshClipList();
		}

		private void MaskedTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{

		}
	}
}
