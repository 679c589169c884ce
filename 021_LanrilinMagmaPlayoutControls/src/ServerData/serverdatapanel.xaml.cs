/*
 * Code-behind for the server data form. It fills the engine, language and service list controls
 * from lists the caller supplies. Each list is assigned as the ItemsSource rather than copied, and
 * a plain List does not raise change notifications, so later edits to it don't appear without a
 * new call.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Lanrilin.Magma.Playout.Core.GraphicServers;

namespace Lanrilin.Magma.Playout.Controls.ServerData
{
	public partial class ServerDataPanel : UserControl
	{
		public ServerDataPanel()
		{
			InitializeComponent();
		}

		public void SetEngines(List<GraphicServer.EngineType> engines)
		{
			this.m_engines.ItemsSource = engines;
		}

		public void SetLanguages(List<string> languages)
		{
			this.m_languages.ItemsSource = languages;
		}

		public void SetServices(List<GraphicServer.ServiceType> services)
		{
			this.m_services.ItemsSource = services;
		}
	}
}
