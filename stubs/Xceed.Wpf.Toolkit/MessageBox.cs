// Stands in for the Xceed Extended WPF Toolkit's MessageBox (not served by the NuGet registry): a styleable type
// for XAML, whose Show puts the message up in WPF's own message box, over the owner window when one is given.
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class MessageBox : Control
    {
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, Style messageBoxStyle)
        {
            return owner != null
                ? System.Windows.MessageBox.Show(owner, messageText, caption, button, icon)
                : System.Windows.MessageBox.Show(messageText, caption, button, icon);
        }
    }
}
