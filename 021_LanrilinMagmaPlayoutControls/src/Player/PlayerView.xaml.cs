using System.Windows.Controls;

namespace Lanrilin.Magma.Playout.Controls.Player
{
	/// <summary>
	/// Interaction logic for PlayerView.xaml: the player panel, one PlayerComponentView per video
	/// device of its PlayerViewModel.
	/// </summary>
	public partial class PlayerView : UserControl
	{
		public PlayerView()
		{
			InitializeComponent();
		}
	}
}
