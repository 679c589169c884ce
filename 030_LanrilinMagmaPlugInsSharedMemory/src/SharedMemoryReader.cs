/*
 * Reads settings from the application's XML configuration at startup and uses them to build a WPF
 * preview that hosts a Windows Forms shared-buffer viewer beside a property grid for its options.
 * OnStartup needs to run before GetWPFComponent, because the viewer only takes these settings when
 * the grid is built. GetWPFComponent needs to run before ToggleOptions, which changes the width of
 * the column that grid holds the options in.
 */
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Xml.XPath;
using Lanrilin.Magma.Playout.ControlRead;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.Plugins;
using PropertyGrid = System.Windows.Forms.PropertyGrid;
using SWF = System.Windows.Forms;

namespace Lanrilin.Magma.PlugIns.SharedMemoryReader
{
    [Component]
    public class SharedMemoryReader : IPlugin, IWpfPreview
    {
        internal static string Folder => "SharedMemoryReader";
        private IApplicationContext m_AppContext;
        private const int bestRefreshRate = 20;


        private Grid m_grid;

        private string sharedMemoryName;
        private bool invertComponents;
        /// <summary>
        /// Starts at 20 and is replaced in OnStartup only when a refreshRate attribute is present.
        /// </summary>
        private int refreshRate = SharedMemoryReader.bestRefreshRate;

        public SharedMemoryReader(IApplicationContext appContext)
        {
            m_AppContext = appContext;
        }

        public Grid GetWPFComponent()
        {
            // The cached grid is reused only once it has been laid out with a nonzero size;
            // otherwise a new grid and a new viewer are built.
            if (m_grid != null && m_grid.ActualWidth > 0 && m_grid.ActualHeight > 0)
            {
                return m_grid;
            }

            m_grid = new Grid();

            WindowsFormsHost mainHost = new WindowsFormsHost();
            
            var sharedMemoryViewer = new D3dSharedBufferViewer();
            mainHost.Child = sharedMemoryViewer;
            // A null or empty name leaves the viewer's own ShareName as it is.
            if(!string.IsNullOrEmpty(sharedMemoryName))
            {
                sharedMemoryViewer.ShareName = sharedMemoryName;
            }
            sharedMemoryViewer.InvertComponents = invertComponents;
            sharedMemoryViewer.RefreshRate = refreshRate;

            WindowsFormsHost optionHost = new WindowsFormsHost();

            PropertyGrid propertyGrid = new System.Windows.Forms.PropertyGrid();
            propertyGrid.SelectedObject = new D3dSharedBufferViewerIsolatedProperties(sharedMemoryViewer);
            optionHost.Child = propertyGrid;

            var columnDefinition = new ColumnDefinition();
            columnDefinition.Width = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star);
            m_grid.ColumnDefinitions.Add(columnDefinition);
            columnDefinition = new ColumnDefinition();
            // The options column starts at zero pixels, so the property grid is hidden until
            // ToggleOptions widens it.
            columnDefinition.Width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Pixel);
            m_grid.ColumnDefinitions.Add(columnDefinition);
            m_grid.Children.Add(mainHost);

            m_grid.Children.Add(optionHost);
            System.Windows.Controls.Grid.SetRow(optionHost, 0);
            System.Windows.Controls.Grid.SetColumn(optionHost, 1);

            return m_grid;
        }

        public void ToggleOptions()
        {
            // Switches between zero pixels and one star; against the viewer's two stars, the open
            // options panel takes one third of the width.
            if (m_grid.ColumnDefinitions[1].Width.IsStar)
            {
                m_grid.ColumnDefinitions[1].Width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Pixel);
            }
            else
            {
                m_grid.ColumnDefinitions[1].Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
            }
        }

        public void OnStartup()
        {
            // The element's text becomes the share name.
            var xmlNode = m_AppContext.XmlConfig.Root.XPathSelectElement(Folder);
            if (xmlNode != null)
            {
                sharedMemoryName = xmlNode.Value;
                var attr = xmlNode.Attribute("invertComponents");
                if (attr != null)
                {
                    // Only "True", in any letter case, turns inversion on; any other value turns
                    // it off.
                    invertComponents = string.Equals(attr.Value, "True", System.StringComparison.InvariantCultureIgnoreCase);
                }

                attr = xmlNode.Attribute("refreshRate");
                if (attr != null)
                {
                    // If the text does not parse, TryParse sets refreshRate to 0 instead of
                    // keeping the default.
                    int.TryParse(attr.Value, out refreshRate);
                }
            }
        }

        public string ServiceName()
        {
            return "Shared Memory";
        }
    }
}
