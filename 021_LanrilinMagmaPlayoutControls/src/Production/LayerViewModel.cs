using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.Helpers;
using MvvmFoundation.Wpf;

namespace Lanrilin.Magma.Playout.Controls.Production
{
    /// <summary>
    /// One layer of the production panel. The preview and program graphics are also written to the
    /// layer's channels, where the shell and the plug-ins read them; a layer without a preview
    /// channel still keeps its preview graphic here.
    /// </summary>
    public class LayerViewModel : ObservableObject
    {
        private Graphic m_previewGraphic;
        private Graphic m_programGraphic;
        private bool m_isMixerOpen;

        /// <summary>
        /// The layer named as default in the configuration (layers@default) starts as the default
        /// layer.
        /// </summary>
        public LayerViewModel(GraphicsLayer layer)
        {
            Layer = layer;
            IsDefault = !string.IsNullOrEmpty(layer.Label) && layer.Label == LayerChannelManager.GetDefaultLayerLabel();
        }

        public GraphicsLayer Layer { get; private set; }

        public string Label => Layer.Label;

        public Graphic PreviewGraphic
        {
            get { return m_previewGraphic; }
            set
            {
                m_previewGraphic = value;
                if (Layer.Preview != null)
                    Layer.Preview.Graphic = value;
                RaisePropertyChanged("PreviewGraphic");
            }
        }

        public Graphic ProgramGraphic
        {
            get { return m_programGraphic; }
            set
            {
                m_programGraphic = value;
                if (Layer.Program != null)
                    Layer.Program.Graphic = value;
                RaisePropertyChanged("ProgramGraphic");
            }
        }

        public bool IsMixerOpen
        {
            get { return m_isMixerOpen; }
            set
            {
                if (m_isMixerOpen == value)
                    return;
                m_isMixerOpen = value;
                RaisePropertyChanged("IsMixerOpen");
            }
        }

        public bool IsDefault { get; private set; }
    }
}
