/*
 * A dialog for editing a graphic server. The panel's choice lists are filled before its
 * DataContext is set to the server being edited.
 */
using System.Collections.Generic;
using System.Windows;
using Lanrilin.Magma.Playout.Controls.ServerData;
using Lanrilin.Magma.Playout.Core.GraphicServers;

namespace Lanrilin.Magma.Playout.Windows
{
    public partial class ServerDialog
    {
        public ServerDialog(List<string> languages, List<GraphicServer.EngineType> engines, List<GraphicServer.ServiceType> services, EditPanelGraphicServer server)
        {
            InitializeComponent();
            m_serverDataPanel.SetLanguages(languages);
            m_serverDataPanel.SetEngines(engines);
            m_serverDataPanel.SetServices(services);
            m_serverDataPanel.DataContext = server;
            
        }

        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
