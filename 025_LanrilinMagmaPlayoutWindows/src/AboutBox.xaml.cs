/*
 * Fills the about window when it loads. It shows the executing assembly's version, then one line
 * for each navigation component and each plugin the shared factory reports, each with the version
 * of the assembly that defines its type. Holding left Shift also lists the referenced assemblies.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Lanrilin.Magma.Playout.Controls;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;
using Lanrilin.Magma.Playout.Core.Plugins;

namespace Lanrilin.Magma.Playout.Windows
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox()
        {
            InitializeComponent();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            lblVersion.Content = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
            lblPluginsVersion.Text = "Navigations: ";

            // Each tuple prints its first item as the name, and the version comes from the
            // assembly of its second item (a Type), giving lines such as "Name v.1.2.0.0".
            foreach (var type in ApplicationLifecycle.Factory.GetAllComponentsTypesImplementingType<IWpfNavigation>())
            {
                lblPluginsVersion.Text += Environment.NewLine + type.Item1 + " v." + type.Item2.Assembly.GetName().Version;
            }

            lblPluginsVersion.Text += Environment.NewLine + Environment.NewLine + "Plugins: ";

            foreach (var type in ApplicationLifecycle.Factory.GetAllComponentsTypesImplementingType<IPlugin>())
            {
                lblPluginsVersion.Text += Environment.NewLine + type.Item1 + " v." + type.Item2.Assembly.GetName().Version;
            }

            // The key is read only once, at load, so Shift must already be held as the window
            // opens, and the state must equal Down exactly.
            if (Keyboard.GetKeyStates(Key.LeftShift) == KeyStates.Down)
            {
                lblPluginsVersion.Text += Environment.NewLine + Environment.NewLine + "Assemblies: ";

                foreach (var assembly in Assembly.GetExecutingAssembly().GetReferencedAssemblies())
                {
                    lblPluginsVersion.Text += Environment.NewLine + assembly.Name + " v." + assembly.Version;
                }
            }
        }
    }
}
