using System.Windows;

namespace Lanrilin.Magma.Playout.Windows
{
    /// <summary>
    /// Interaction logic for MissingConfig.xaml
    /// </summary>
    public partial class MissingConfig : Window
    {
        public MissingConfig()
        {
            InitializeComponent();
        }
    }
}
