/*
 * Registers the service with installer tooling, using the settings in InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace Lanrilin.Magma.Service.Gpio
{
	[RunInstaller(true)] //Required for Installation with InstallUtil.exe
	public partial class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			InitializeComponent();
		}
	}
}
