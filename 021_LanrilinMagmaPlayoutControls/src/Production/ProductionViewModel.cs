/*
 * Holds the on-air panel's layers and moves graphics between each layer's preview and program
 * slots. Construction reads channel and layer descriptions from LayerChannelManager and gives each
 * layer a preview and a program channel built from the first two channel descriptions. Load puts a
 * copy of a graphic into a slot, and Play, Stop and Continue switch its IsIn flag. An IsIn change
 * on a subscribed graphic comes back through GraphicPropertyChanged to MixGraphicInLayer, which
 * shifts the graphic from preview to program, or out again, according to the FIRM or FLEXY
 * workflow. GetLayers and GetChannelsByLayerLabel expose the layers and channels for reading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Controls.CallUpCodePanel;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.Extensions;
using Lanrilin.Magma.Playout.Core.Helpers;
using Lanrilin.Magma.Playout.Core.Plugins;
using MvvmFoundation.Wpf;

namespace Lanrilin.Magma.Playout.Controls.Production
{
    public class ProductionViewModel : ObservableObject, IOnAirGraphicsReader
    {
        private const string theDefaultPreviewChannellabel = "PREVIEW";
        private const string theDefaultProgramChannellabel = "PROGRAM";
        private const string theShowNextButtonConfigKey = "onairpanel/showNextButton";
        private const string theShowOutButtonConfigKey = "onairpanel/showOutButton";
        private readonly IApplicationContext appContext;

        /// <summary>
        /// Set once by Initialize, and left empty rather than null when no channels or no layers
        /// are described.
        /// </summary>
        public List<LayerViewModel> Layers { get; private set; }

        public CallUpCodePanelViewModel CallUpCodePanelViewModel { get; private set; }

        public ProductionWorkflowMode ProductionWorkflow => LayerChannelManager.ProductionWorkflow;

        /// <summary>
        /// Depends on LayerChannelManager alone and yields only Static or Discovery, never Debug or
        /// Unkown.
        /// </summary>
        public OnAirPanelType OnAirPanelMode
        {
            get
            {
                if (!LayerChannelManager.DiscoveryModeEnabled)
                {
                    return OnAirPanelType.Static;
                }

                return OnAirPanelType.Discovery;
            }
        }

        private string _previewLabel = theDefaultPreviewChannellabel;

        public string PreviewLabel
        {
            get
            {
                return _previewLabel;
            }
            set
            {
                // A value equal under invariant-culture comparison is ignored, so no change
                // notification is raised for it.
                if (string.Equals(value, _previewLabel, StringComparison.InvariantCulture))
                {
                    return;
                }

                _previewLabel = value;
                RaisePropertyChanged("PreviewLabel");
            }
        }

        private string _programLabel = theDefaultProgramChannellabel;

        public string ProgramLabel
        {
            get
            {
                return _programLabel;
            }
            set
            {
                if (string.Equals(value, _programLabel, StringComparison.InvariantCulture))
                {
                    return;
                }

                _programLabel = value;
                RaisePropertyChanged("ProgramLabel");
            }
        }

        public enum OnAirPanelType
        {
            Static,
            Discovery,
            Debug,
            Unkown
        }

        public ProductionViewModel(IApplicationContext applicationContext)
        {
            appContext = applicationContext;
            Initialize();

            CallUpCodePanelViewModel = new CallUpCodePanelViewModel();
        }

        /// <summary>
        /// A preview channel exists only when at least two channel descriptions are given, and it
        /// is always built from the first one.
        /// </summary>
        private static GraphicsChannel BuildPreviewChannel(IReadOnlyList<GraphicsChannelDesc> channels)
        {
            if (channels == null
                || channels.Count < 2)
                return null;

            return new GraphicsChannel(channels[0]);
        }

        /// <summary>
        /// A single description becomes the program channel; with two or more, index 1 is program.
        /// For example, [A] gives program A and no preview, and [A, B, C] gives preview A and
        /// program B and leaves C unused.
        /// </summary>
        private static GraphicsChannel BuildProgramChannel(IReadOnlyList<GraphicsChannelDesc> channels)
        {
            if (channels == null
                || channels.Count == 0)
                return null;

            if (channels.Count < 2)
                return new GraphicsChannel(channels[0]);

            return new GraphicsChannel(channels[1]);
        }

        private void InitializeButtonVisibility()
        {
            // A missing key defaults to true, so both buttons show unless the configuration hides
            // them.
            var showNext = appContext.Config.GetValue(theShowNextButtonConfigKey, true);
            NextButtonVisibility = (showNext) ? Visibility.Visible : Visibility.Collapsed;

            var showOut = appContext.Config.GetValue(theShowOutButtonConfigKey, true);
            OutButtonVisibility = (showOut) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Initialize()
        {
            void DefaultInitialization() => Layers = new List<LayerViewModel>();

            // read channels
            var channels = LayerChannelManager.ReadChannelsDescription();
            // The early return also skips InitializeButtonVisibility, so with no channels or no
            // layers the Next and Out buttons keep their Collapsed default.
            if (channels == null || channels.Count <= 0)
            {
                DefaultInitialization();
                return;
            }

            // read layers
            var layers = LayerChannelManager.ReadLayersDescription();
            if (layers == null || layers.Count <= 0)
            {
                DefaultInitialization();
                return;
            }

            Layers = new List<LayerViewModel>(layers.Count);
            foreach (var layer in layers)
            {
                // The channels are built inside the loop, so each layer gets its own
                // GraphicsChannel objects, even though all of them come from the same
                // descriptions.
                var preview = BuildPreviewChannel(channels);
                var program = BuildProgramChannel(channels);
                var grlayer = new GraphicsLayer(layer, preview, program);
                Layers.Add(new LayerViewModel(grlayer));
            }

            InitializeButtonVisibility();
        }

        // used also by OUT
        public void Clear(LayerViewModel layer, string channelLabel)
        {
            // In FIRM both slots are emptied whatever channelLabel says. In FLEXY only a slot
            // whose channel label equals channelLabel is emptied, and the mixer is closed. Any
            // other workflow removes nothing.
            if (layer?.Layer == null)
            {
                return;
            }

            bool removeFromPreview = false;
            bool removeFromProgram = false;
            if (ProductionWorkflow == ProductionWorkflowMode.FIRM)
            {
                removeFromPreview = true;
                removeFromProgram = true;
            }
            else if (ProductionWorkflow == ProductionWorkflowMode.FLEXY)
            {
                var lay = layer.Layer;
                removeFromPreview = (lay.Preview != null && string.Equals(lay.Preview.Label, channelLabel, StringComparison.InvariantCulture));
                removeFromProgram = (lay.Program != null && string.Equals(lay.Program.Label, channelLabel, StringComparison.InvariantCulture));
                layer.IsMixerOpen = false;
            }

            if (removeFromPreview)
            {
                var graphic = layer.PreviewGraphic;
                if (graphic != null)
                {
                    // IsIn is cleared while GraphicPropertyChanged is still attached, so
                    // MixGraphicInLayer can react before the handler is detached; in FIRM, where
                    // both slots may hold one instance, that reaction may already empty the
                    // program slot, leaving the block below nothing to do.
                    graphic.IsIn = false;
                    graphic.PropertyChanged -= GraphicPropertyChanged;
                    layer.PreviewGraphic = null;
                }
            }

            if (removeFromProgram)
            {
                var graphic = layer.ProgramGraphic;
                if (graphic != null)
                {
                    graphic.IsIn = false;
                    graphic.PropertyChanged -= GraphicPropertyChanged;
                    layer.ProgramGraphic = null;
                }
            }
        }

        /// <summary>
        /// Unlike Play, this leaves IsMixerOpen unchanged. A null graphic falls back to the default
        /// layer and its preview graphic, and if that is null too, only the layer is returned.
        /// </summary>
        public LayerViewModel Continue(Graphic graphic)
        {
            var retval = GetGraphicLayer(graphic);
            graphic = graphic ?? retval?.PreviewGraphic;
            if (graphic != null)
            {
                graphic.IsIn = true;
            }
            return retval;
        }

        public void Load(Graphic graphic)
        {
            if (graphic == null)
            {
                return;
            }

            // find graphic target layer
            var vmLayer = Layers.FirstOrDefault(l => l.Label == graphic.Layer);
            // When no layer label matches and no layer is flagged IsDefault, vmLayer stays null
            // and the graphic is dropped without notice.
            if (vmLayer == null)
            {
                // no layer found, use the default layer
                vmLayer = DefaultLayer;
            }

            if (vmLayer != null)
            {
                // we assume the layer has a defined preview and program channel
                // verify is the target is Program or Preview
                var lay = vmLayer.Layer;
                // A null Channel, or one equal to the program channel's label, targets program;
                // any other name, even one matching no channel, targets preview. With channels [A,
                // B], null or B goes to program, and A or X goes to preview.
                if (graphic.Channel == null
                    || (lay.Program != null && string.Equals(lay.Program.Label, graphic.Channel, StringComparison.InvariantCulture)))
                {
                    if (vmLayer.ProgramGraphic != null)
                    {
                        // The replaced graphic is detached, so its later IsIn changes no longer
                        // drive mixing in this layer.
                        vmLayer.ProgramGraphic.PropertyChanged -= GraphicPropertyChanged;
                    }

                    // The slot holds a clone, so the handler is attached to the copy and changes
                    // to the caller's instance are not tracked here.
                    vmLayer.ProgramGraphic = (Graphic)graphic.Clone();
                    vmLayer.ProgramGraphic.PropertyChanged += GraphicPropertyChanged;

                    if (ProductionWorkflow == ProductionWorkflowMode.FIRM)
                    {
                        // sync expand/collapse
                        vmLayer.ProgramGraphic.IsIn = vmLayer.IsMixerOpen;
                    }
                    else if (ProductionWorkflow == ProductionWorkflowMode.FLEXY)
                    {
                        // direct to program
                        // force in (and inpreview)
                        vmLayer.IsMixerOpen = true;
                        vmLayer.ProgramGraphic.IsIn = true;
                    }
                }
                else
                {
                    if (vmLayer.PreviewGraphic != null)
                    {
                        vmLayer.PreviewGraphic.PropertyChanged -= GraphicPropertyChanged;
                    }

                    vmLayer.PreviewGraphic = (Graphic)graphic.Clone();
                    vmLayer.PreviewGraphic.PropertyChanged += GraphicPropertyChanged;

                    // In FLEXY a preview load keeps whatever IsIn value the clone carries.
                    if (ProductionWorkflow == ProductionWorkflowMode.FIRM)
                    {
                        // sync expand/collapse
                        vmLayer.PreviewGraphic.IsIn = vmLayer.IsMixerOpen;
                    }
                }
            }
        }

        /// <summary>
        /// The layer's mixer is opened before IsIn is set. With a null graphic, Play acts on the
        /// default layer and that layer's preview graphic.
        /// </summary>
        public LayerViewModel Play(Graphic graphic = null)
        {
            var retval = GetGraphicLayer(graphic);
            graphic = graphic ?? retval?.PreviewGraphic;
            if (retval != null)
            {
                retval.IsMixerOpen = true;
            }

            if (graphic != null)
            {
                graphic.IsIn = true;
            }
            return retval;
        }

        /// <summary>
        /// Stop mirrors Play: it closes the mixer and then clears IsIn, with the same fallback to
        /// the default layer's preview graphic.
        /// </summary>
        public LayerViewModel Stop(Graphic graphic = null)
        {
            var retval = GetGraphicLayer(graphic);
            graphic = graphic ?? retval?.PreviewGraphic;
            if (retval != null)
            {
                retval.IsMixerOpen = false;
            }

            if (graphic != null)
            {
                graphic.IsIn = false;
            }
            return retval;
        }

        private Visibility _nextButtonVisibility = Visibility.Collapsed;

        public Visibility NextButtonVisibility
        {
            get { return _nextButtonVisibility; }
            // Only InitializeButtonVisibility assigns this, so the value is settled during
            // construction.
            private set
            {
                if (value == _nextButtonVisibility)
                {
                    return;
                }

                _nextButtonVisibility = value;
                RaisePropertyChanged("NextButtonVisibility");
            }
        }

        private Visibility _outButtonVisibility = Visibility.Collapsed;

        public Visibility OutButtonVisibility
        {
            get { return _outButtonVisibility; }
            private set
            {
                if (value == _outButtonVisibility)
                {
                    return;
                }

                _outButtonVisibility = value;
                RaisePropertyChanged("OutButtonVisibility");
            }
        }

        /// <summary>
        /// The first layer flagged IsDefault, or null when no layer is; it is looked up again on
        /// every access.
        /// </summary>
        private LayerViewModel DefaultLayer => Layers.FirstOrDefault(l => l.IsDefault);

        /// <summary>
        /// Fetched from Logger.Get on each access rather than stored.
        /// </summary>
        private static Logger Log => Logger.Get("Controls");

        /// <summary>
        /// A null graphic gives the default layer. Otherwise the search takes the first layer
        /// holding the graphic in preview, then in program, then the first whose Label equals
        /// graphic.Layer. A non-null graphic that matches none of these gives null, not the default
        /// layer.
        /// </summary>
        private LayerViewModel GetGraphicLayer(Graphic graphic)
        {
            var retval = DefaultLayer;
            if (graphic != null)
            {
                retval = Layers.FirstOrDefault(l => l.PreviewGraphic == graphic);
                if (retval == null)
                {
                    retval = Layers.FirstOrDefault(l => l.ProgramGraphic == graphic);
                }

                if (retval == null)
                {
                    retval = Layers.FirstOrDefault(l => l.Label == graphic.Layer);
                }
            }
            return retval;
        }

        private void GraphicPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var graphic = sender as Graphic;
            // Only IsIn changes are mixed, and all other property changes are ignored.
            if (e.PropertyName == "IsIn")
            {
                MixGraphicInLayer(graphic);
            }
        }

        /// <summary>
        /// graphic must not be null, because IsIn is read from it directly, and workflows other
        /// than FIRM and FLEXY leave the slots untouched. lay comes from GetGraphicLayer, while
        /// vmLay only confirms that the graphic sits in the slot the direction expects; the
        /// warnings are logged when it sits in the other slot.
        /// </summary>
        public void MixGraphicInLayer(Graphic graphic)
        {
            var lay = GetGraphicLayer(graphic);
            switch (ProductionWorkflow)
            {
                case ProductionWorkflowMode.FIRM:
                    if (graphic.IsIn)
                    {
                        // graphic mix from preview to program by isin
                        var vmLay = Layers.FirstOrDefault(l => l.PreviewGraphic == graphic);
                        if (vmLay != null)
                        {
                            // In FIRM mode the same instance sits in both slots. Preview is
                            // unsubscribed so that a single IsIn event is not handled twice.
                            lay.ProgramGraphic = lay.PreviewGraphic;
                            if (lay.ProgramGraphic != null)
                            {
                                lay.ProgramGraphic.PropertyChanged += GraphicPropertyChanged;
                            }

                            if (lay.PreviewGraphic != null)
                            {
                                lay.PreviewGraphic.PropertyChanged -= GraphicPropertyChanged;
                            }
                        }
                        else
                        {
                            Log.WriteWarning("Should not happen: Graphic in on Production channel in FIRM");
                        }
                    }
                    else
                    {
                        // Going out in FIRM mode empties program and resubscribes the preview
                        // graphic, which still holds the same instance.
                        var vmLay = Layers.FirstOrDefault(l => l.ProgramGraphic == graphic);
                        if (vmLay != null)
                        {
                            if (lay.ProgramGraphic != null)
                            {
                                lay.ProgramGraphic.PropertyChanged -= GraphicPropertyChanged;
                            }

                            lay.ProgramGraphic = null;
                            if (lay.PreviewGraphic != null)
                            {
                                lay.PreviewGraphic.PropertyChanged += GraphicPropertyChanged;
                            }
                        }
                        else
                        {
                            Log.WriteWarning("Should not happen: Graphic out on Preview channel in FIRM");
                        }
                    }

                    break;
                case ProductionWorkflowMode.FLEXY:

                    if (graphic.IsIn)
                    {
                        // graphic mix from preview to program by isin
                        var vmLay = Layers.FirstOrDefault(l => l.PreviewGraphic == graphic);
                        if (vmLay != null)
                        {
                            // clone the graphic to have an independent graphic instance
                            lay.ProgramGraphic = (Graphic)lay.PreviewGraphic.Clone();
                            // The clone's IsIn is set before the clone is subscribed, so that
                            // assignment does not come back into this method.
                            lay.ProgramGraphic.IsIn = true;
                            lay.ProgramGraphic.PropertyChanged += GraphicPropertyChanged;

                            // remove graphic from preview
                            lay.PreviewGraphic.PropertyChanged -= GraphicPropertyChanged;
                            lay.PreviewGraphic = null;
                        }
                        else
                        {
                            Log.WriteWarning("Should not happen: Graphic in on Production channel in FLEXY");
                        }
                    }
                    else
                    {
                        var vmLay = Layers.FirstOrDefault(l => l.ProgramGraphic == graphic);
                        // Going out in FLEXY keeps the graphic in the program slot with IsIn
                        // false; it is Clear or a later Load that replaces it.
                        if (vmLay != null)
                        {
                            // remove graphic from program
                            lay.ProgramGraphic.IsIn = false;
                        }
                        else
                        {
                            Log.WriteWarning("Should not happen: Graphic out on Preview channel in FLEXY");
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// A lazy iterator: Layers is read only when enumeration starts, and entries without a
        /// layer model are skipped.
        /// </summary>
        public IEnumerable<GraphicsLayer> GetLayers()
        {
            if (Layers == null)
                yield break;

            foreach (var layer in Layers)
            {
                if (layer == null || layer.Layer == null)
                    continue;

                yield return layer.Layer;
            }
        }

        /// <summary>
        /// Yields at most two channels, preview then program, of the first layer whose Label equals
        /// layerlabel under invariant-culture comparison, and nothing for an unknown label. A layer
        /// built from a single channel description yields only its program channel.
        /// </summary>
        public IEnumerable<GraphicsChannel> GetChannelsByLayerLabel(string layerlabel)
        {
            if (Layers == null)
                yield break;

            // find the layer
            var vm = Layers.Find(lvm => lvm != null ? string.Equals(lvm.Label, layerlabel, StringComparison.InvariantCulture) : false);

            if (vm == null || vm.Layer == null)
                yield break;

            var layer = vm.Layer;
            if (layer.Preview != null)
                yield return layer.Preview;

            if (layer.Program != null)
                yield return layer.Program;
        }
    }
}
