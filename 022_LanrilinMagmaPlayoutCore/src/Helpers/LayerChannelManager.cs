/*
 * Keeps one process-wide mapping between user-facing labels and engine layer and channel names,
 * plus a default layer, default channel, production workflow mode and default language id. The
 * maps are filled by ReadFromConfig from the application XML or, when that XML turns on discovery
 * mode, by a later PopulateFromDiscovery call with names found at runtime, so ReadFromConfig has
 * to run first. Every public member is static and forwards to a single lazily created instance.
 * Label-to-name lookups go straight to the dictionaries, while name-to-label lookups scan their
 * values. The graphic helpers use that reverse lookup to fill a graphic's Layer and Channel labels
 * from its JSON on-air command.
 */
namespace Lanrilin.Magma.Playout.Core.Helpers {
    using Lanrilin.Framework.Logging;
    using Lanrilin.Magma.Common.GraphicMessage;
    using Lanrilin.Magma.Playout.Core.Extensions;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.XPath;

    /// <summary>
    /// Utility class to translate layers and channels to/from their related labels
    /// </summary>
    public sealed class LayerChannelManager {
        #region Singleton Business
        /// <summary>
        /// Lazy with the default mode runs the factory only once, even when several threads touch
        /// Instance first at the same time.
        /// </summary>
        private static readonly Lazy<LayerChannelManager> _instanceBuilder =
			new Lazy<LayerChannelManager>(() => new LayerChannelManager());

        /// <summary>
        /// Filled only by the config read, each entry with a freshly generated id; discovery leaves
        /// both description lists untouched.
        /// </summary>
        private readonly List<GraphicsLayerDesc> _layersDesc = new List<GraphicsLayerDesc>();
        private readonly List<GraphicsChannelDesc> _channelsDesc = new List<GraphicsChannelDesc>();

        /// <summary>
        /// Stay null until config or discovery fills them; until then the label lookups find nothing.
        /// </summary>
        Dictionary<string, string> _labelToLayer;
        Dictionary<string, string> _labelToChannel;
        /// <summary>
        /// Set by DoReadFromConfig; DoPopulateFromDiscovery returns at once unless it is true.
        /// </summary>
        private bool _discoveryModeEnabled;
        /// <summary>
        /// These hold engine names, not labels, and stay empty if the config's default label has no
        /// mapping or if discovery mode is on.
        /// </summary>
        string _defaultLayer = string.Empty;
        string _defaultChannel = string.Empty;
        /// <summary>
        /// Holds the enum's default value until a config read reaches the workflow section, which
        /// then sets FIRM or FLEXY.
        /// </summary>
        ProductionWorkflowMode _productionWorkflow;
        string _defaultLanguageId = string.Empty;

		private LayerChannelManager() { }

		static LayerChannelManager Instance { get { return _instanceBuilder.Value; } }
        #endregion

        #region Static Members

        internal static string GetDefaultLayer() {
            return Instance._defaultLayer;
        }

        internal static string GetDefaultChannel() {
            return Instance._defaultChannel;
        }

        #endregion

        #region Public Static properties
        public static string DefaultLayer { get { return GetDefaultLayer(); } }
        public static string DefaultChannel { get { return GetDefaultChannel(); } }
        #endregion

        #region Config data
        public static void ReadFromConfig(XDocument appCfg) {
            Instance.DoReadFromConfig(appCfg);
        }

        public static void PopulateFromDiscovery(List<string> channels, List<string> layers) {
            Instance.DoPopulateFromDiscovery(channels, layers);
        }

        public static bool DiscoveryModeEnabled { get { return GetDiscoveryModeEnabled(); } }
        public static ProductionWorkflowMode ProductionWorkflow { get { return GetProductionWorkflow(); } }
        public static string DefaultLanguageId { get { return GetDefaultLanguageId(); } }
        #endregion

        #region Layer From/To label
        /// <summary>
        /// Returns an empty string when the label is null, empty or unmapped; use
        /// TryGetLayerFromLabel to tell a missing mapping apart.
        /// </summary>
        public static string GetLayerFromLabel(string label) {
            string layer;
            if (!TryGetLayerFromLabel(label, out layer))
                return string.Empty;

            return layer;
        }
        /// <summary>
        /// Same lookup, but an unmapped label gives the caller's fallback, which may itself be
        /// null.
        /// </summary>
        public static string GetLayerFromLabel(string label, string defaultLayer) {
            string layer;
            if (!TryGetLayerFromLabel(label, out layer))
                return defaultLayer;

            return layer;
        }
        /// <summary>
        /// Null or empty labels are rejected before the map is touched, because a null key would
        /// make TryGetValue throw. Matching uses the dictionary's default case-sensitive comparer,
        /// and a null map (nothing loaded yet) yields false.
        /// </summary>
        public static bool TryGetLayerFromLabel(string label, out string layer) {
            if (string.IsNullOrEmpty(label)) {
                layer = null;
                return false;
            }

            Dictionary<string, string> labelToLayer = Instance._labelToLayer;
            layer = null;
            return labelToLayer != null && labelToLayer.TryGetValue(label, out layer);
        }
        #endregion

        #region Channel From/To label
        public static string GetChannelFromLabel(string label) {
            string channel;
            if (!TryGetChannelFromLabel(label, out channel))
                return string.Empty;

            return channel;
        }
        public static string GetChannelFromLabel(string label, string defaultChannel) {
            string channel;
            if (!TryGetChannelFromLabel(label, out channel))
                return defaultChannel;

            return channel;
        }
        /// <summary>
        /// Same rules as TryGetLayerFromLabel, applied to the channel map.
        /// </summary>
        public static bool TryGetChannelFromLabel(string label, out string channel) {
            if (string.IsNullOrEmpty(label)) {
                channel = null;
                return false;
            }

            Dictionary<string, string> labelToChannel = Instance._labelToChannel;
            channel = null;
            return labelToChannel != null && labelToChannel.TryGetValue(label, out channel);
        }
        #endregion

        #region Label From/To Layer/Channel
        /// <summary>
        /// Reverse lookup by a linear scan of the map's values with an exact, case-sensitive
        /// comparison; if several labels map to one engine layer, the first one enumerated wins.
        /// Example: with map {Main: 10, Over: 20}, layer 20 gives Over and layer 30 gives an empty
        /// string.
        /// </summary>
        public static string GetLabelFromLayer(string layer) {
            LayerChannelManager inst = Instance;
            if (inst._labelToLayer == null)
                return string.Empty;

            foreach (KeyValuePair<string, string> item in inst._labelToLayer) {
                if (string.Equals(item.Value, layer, StringComparison.InvariantCulture))
                    return item.Key;
            }

            return string.Empty;
        }

        /// <summary>
        /// Channel counterpart of GetLabelFromLayer, scanning the channel map's values for an exact
        /// match.
        /// </summary>
        public static string GetLabelFromChannel(string channel) {
            LayerChannelManager inst = Instance;
            if (inst._labelToLayer == null)
                return string.Empty;

            foreach (KeyValuePair<string, string> item in inst._labelToChannel) {
                if (string.Equals(item.Value, channel, StringComparison.InvariantCulture))
                    return item.Key;
            }

            return string.Empty;
        }
        /// <summary>
        /// Turns the default engine layer back into its label; the result is empty when no label
        /// maps to it.
        /// </summary>
        public static string GetDefaultLayerLabel() {
            return GetLabelFromLayer(DefaultLayer);
        }
        public static string GetDefaultChannelLabel() {
            return GetLabelFromChannel(DefaultChannel);
        }
        #endregion

        #region Helpers
        public static bool GetDiscoveryModeEnabled() {
            return Instance._discoveryModeEnabled;
        }

        public static ProductionWorkflowMode GetProductionWorkflow() {
            return Instance._productionWorkflow;
        }

        public static string GetDefaultLanguageId() {
            return Instance._defaultLanguageId;
        }
        #endregion

        #region Graphic Helpers

        /// <summary>
        /// Updates the graphic Channel and Layer properties, starting from graphic data (+ default values in case of missing information)
        /// </summary>
        /// <param name="graphic">graphic to update</param>
        /// <param name="onAirData">graphics data description</param>
        public static void UpdateGraphicDataFromCommand(Graphic graphic, string onAirData) {
            // Null or empty data leaves the graphic untouched; malformed JSON makes
            // DeserializeObject throw, and nothing here catches it.
            if (string.IsNullOrEmpty(onAirData))
                return;

            GraphicsCommand graphicCommand = JsonConvert.DeserializeObject<GraphicsCommand>(onAirData);
            if (graphicCommand == null)
                return;

            LayerChannelManager instance = Instance;
            // Channel and layer are filled independently, and each step writes only a property
            // that is still empty, so the order of these two calls does not change the result.
            instance.UpdateGraphicChannelFromCommand(graphic, graphicCommand);
            instance.UpdateGraphicLayerFromCommand(graphic, graphicCommand);
        }

        /// <summary>
        /// Updates graphic data entries (onAirData), starting from graphic Channel and Layer properties
        /// </summary>
        /// <param name="graphic">graphic to use</param>
        /// <param name="onAirData">graphics data description</param>
        public static string UpdateCommandFromGraphicData(Graphic graphic, string onAirData) {
            if (string.IsNullOrEmpty(onAirData))
                return onAirData;

            // NOTE: have to read GraphicsCommand object instead of registry, for data preservation and back compatibility
            GraphicsCommand graphicCommand = JsonConvert.DeserializeObject<GraphicsCommand>(onAirData);
            if (graphicCommand == null)
                return onAirData;

            // Parameters are appended, not replaced, so each call adds another
            // SceneInstanceDescription entry carrying graphic.Name; the command's layer and
            // channel names are not changed here.
            if (graphicCommand.Content.Command.Parameters == null)
                graphicCommand.Content.Command.Parameters = new List<GraphicsParameter>();
            graphicCommand.Content.Command.Parameters.Add(new GraphicsParameter() { Index = 0, Name = "SceneInstanceDescription", Value = graphic.Name });

            return JsonConvert.SerializeObject(graphicCommand);
        }
        /// <summary>
        /// Fills a dictionary that can be used for composing ComboBox.Items
        /// </summary>
        public static void FillLabelLayerPairingDictionary(IDictionary<string, string> collection, Func<KeyValuePair<string, string>, string> keyBuilder = null, Func<KeyValuePair<string, string>, string> valueBuilder = null)
        {
            // Copies each label and engine-layer pair into collection, optionally reshaping key
            // and value; nothing is added while the layer map is still null.
            ApplyFillDictionary(Instance._labelToLayer, collection, keyBuilder, valueBuilder);
        }

        /// <summary>
        /// Fills a dictionary that can be used for composing ComboBox.Items
        /// </summary>
        public static void FillLabelChannelPairingDictionary(IDictionary<string, string> collection, Func<KeyValuePair<string, string>, string> keyBuilder = null, Func<KeyValuePair<string, string>, string> valueBuilder = null)
        {
            ApplyFillDictionary(Instance._labelToChannel, collection, keyBuilder, valueBuilder);
        }
        #endregion

        /// <summary>
        /// Returns the instance's own list rather than a copy, so it reflects later config reads;
        /// it stays empty in discovery mode.
        /// </summary>
        public static IReadOnlyList<GraphicsLayerDesc> ReadLayersDescription()
        {
            return Instance._layersDesc;
        }

        public static IReadOnlyList<GraphicsChannelDesc> ReadChannelsDescription()
        {
            return Instance._channelsDesc;
        }

        #region Members
        private Logger Log { get { return Logger.Get("Windows"); } }
        #endregion

        #region Implementation
        void DoReadFromConfig(XDocument appCfg) {
            // Discovery mode needs an onairpanel child of the root whose mode attribute is exactly
            // Discovery, compared case-sensitively.
            bool IsDiscoveryModeEnabled() {
                string modeAttribute = appCfg.Root.XPathSelectElement("onairpanel")?.Attribute("mode")?.Value;
                return !string.IsNullOrEmpty(modeAttribute) &&
                       string.Equals(modeAttribute, "Discovery");
            }

            _discoveryModeEnabled = IsDiscoveryModeEnabled();

            // In discovery mode the maps, defaults, workflow and language id are all left as they
            // are, and the maps are built later by PopulateFromDiscovery.
            if (_discoveryModeEnabled) return;
            XElement layersNode = appCfg.Root.XPathSelectElement("layers");
            XElement channelsNode = appCfg.Root.XPathSelectElement("channels");
            // Both sections must exist; if either is missing, nothing below runs, including the
            // workflow and language reading.
            if (layersNode == null || channelsNode == null)
                return;

            #region Labels To Layer
            // Built only once, so a second ReadFromConfig call keeps the existing map and default
            // layer.
            if (_labelToLayer == null) {
                HashSet<GraphicsLayerDesc> layerDescs = new HashSet<GraphicsLayerDesc>();
                _labelToLayer = new Dictionary<string, string>();

                IEnumerable<XElement> layerNodes = appCfg.Root.XPathSelectElements("layers/layer");
                foreach (XElement layerNode in layerNodes) {
                    // A node whose attributes cannot be read is logged and skipped. The same
                    // happens to a node whose label repeats an earlier one, because Dictionary.Add
                    // then throws, so the first mapping for a label wins.
                    try {
                        string label = layerNode.ReadAttribute("label");
                        string engineLayer = layerNode.ReadAttribute("engineLayer");
                        string description = layerNode.ReadAttributeOrDefault("description", string.Empty);
                        layerDescs.Add(new GraphicsLayerDesc(GraphicsLayerId.New(), engineLayer, label, description));
                        _labelToLayer.Add(label, engineLayer);
                    } catch (Exception ex) {
                        Log.WriteWarning("Magma Playout.ReadConfig couldn't read attributes of layer node [{0}], exception:\n{1}", layerNode.ToString(), ex.ToString());
                    }
                    _layersDesc.Clear();
                    _layersDesc.AddRange(layerDescs);
                }

                // The default attribute names a label, and that label's engine layer becomes
                // _defaultLayer. Example: default Main with Main mapped to 10 sets _defaultLayer
                // to 10; an unmapped label leaves it unchanged.
                string defaultLayerLabel = layersNode.ReadAttribute("default");
                string defaultLayer;
                if (_labelToLayer.TryGetValue(defaultLayerLabel, out defaultLayer))
                    _defaultLayer = defaultLayer;
            }
            #endregion

            #region Labels To Channel
            // Mirrors the layer section, reading engineChannel attributes and the channels
            // element's default label.
            if (_labelToChannel == null) {
                HashSet<GraphicsChannelDesc> channelDescs = new HashSet<GraphicsChannelDesc>();
                _labelToChannel = new Dictionary<string, string>();

                IEnumerable<XElement> channelNodes = appCfg.Root.XPathSelectElements("channels/channel");
                foreach (XElement channelNode in channelNodes) {
                    try {
                        string label = channelNode.ReadAttribute("label");
                        string engineChannel = channelNode.ReadAttribute("engineChannel");
                        string description = channelNode.ReadAttributeOrDefault("description", string.Empty);
                        channelDescs.Add(new GraphicsChannelDesc(GraphicsChannelId.New(), engineChannel, label, description));
                        _labelToChannel.Add(label, engineChannel);
                    } catch (Exception ex) {
                        Log.WriteWarning("Magma Playout.ReadConfig couldn't read attributes of channel node [{0}], exception:\n{1}", channelNode.ToString(), ex.ToString());
                    }
                }
                _channelsDesc.Clear();
                _channelsDesc.AddRange(channelDescs);
                string defaultChannelLabel = channelsNode.Attribute("default").Value;
                string defaultChannel;
                if (_labelToChannel.TryGetValue(defaultChannelLabel, out defaultChannel))
                    _defaultChannel = defaultChannel;
            }
            #endregion

            #region Production Workflow
            // Reset on every call that gets this far. It becomes FLEXY only when the first engines
            // element anywhere in the document has productionWorkflow equal to FLEXY, ignoring
            // case; any other or absent value gives FIRM.
            _productionWorkflow = ProductionWorkflowMode.FIRM;
            XElement enginesElement = appCfg.Root.XPathSelectElement("//engines");
            if (enginesElement != null) {
                XAttribute enginesWorkflowAttribute = enginesElement.Attribute("productionWorkflow");
                if (enginesWorkflowAttribute != null) {
                    _productionWorkflow = string.Equals(enginesWorkflowAttribute.Value, "FLEXY", StringComparison.InvariantCultureIgnoreCase)
                        ? ProductionWorkflowMode.FLEXY
                        : ProductionWorkflowMode.FIRM;
                }
            }
            #endregion

            #region Multilanguage
            // This default stays unless the first languages element in the document has a default
            // attribute, whose text is then taken as is, even when empty.
            _defaultLanguageId = "20";
            XElement languagesElement = appCfg.Root.XPathSelectElement("//languages");
            if (languagesElement != null) {
                XAttribute languagesDefaultAttribute = languagesElement.Attribute("default");
                if (languagesDefaultAttribute != null) {
                    _defaultLanguageId = languagesDefaultAttribute.Value;
                }
            }
            #endregion
        }

        /// <summary>
        /// The engine layer name is turned back into a label before it is stored, so this method
        /// writes a label, not an engine name. Example: with LayerName empty, default engine layer
        /// 10 and map {Main: 10}, Layer becomes Main; an engine name with no label leaves Layer
        /// untouched.
        /// </summary>
        void UpdateGraphicLayerFromCommand(Graphic graphic, GraphicsCommand command) {
            // if graphic already has information about Layer, do nothing
            if (!string.IsNullOrEmpty(graphic.Layer))
                return;

            if (command == null || command.Content == null)
                return;

            // take command.Content.LayerName, or _defaultLayer as fallback
            string graphicLayer = GetLabelFromLayer(string.IsNullOrEmpty(command.Content.LayerName) ? _defaultLayer : command.Content.LayerName);
            if (string.IsNullOrEmpty(graphicLayer))
                return;

            // update graphic object with information received from json string
            graphic.Layer = graphicLayer;
        }

        /// <summary>
        /// Channel counterpart of UpdateGraphicLayerFromCommand, using ChannelName and the default
        /// engine channel.
        /// </summary>
        void UpdateGraphicChannelFromCommand(Graphic graphic, GraphicsCommand command) {
            // if graphic already has information about Channel, do nothing
            if (!string.IsNullOrEmpty(graphic.Channel))
                return;

            if (command == null || command.Content == null)
                return;

            // take command.Content.ChannelName, or _defaultChannel as fallback
            string graphicChannel = GetLabelFromChannel(string.IsNullOrEmpty(command.Content.ChannelName) ? _defaultChannel : command.Content.ChannelName);
            if (string.IsNullOrEmpty(graphicChannel))
                return;

            // update graphic object with information received from json string
            graphic.Channel = graphicChannel;
        }

        /// <summary>
        /// Rebuilds both maps on each call, discarding earlier contents. Layers get generated
        /// labels L1, L2 and so on in list order, while channels are labelled with their own names.
        /// Example: layers [A, B] give L1 to A and L2 to B; channels [X, X] collapse to one entry,
        /// X to X, because the indexer overwrites. Defaults and description lists are not set.
        /// </summary>
        void DoPopulateFromDiscovery(List<string> channels, List<string> layers) {
            // Ignored unless the last ReadFromConfig turned on discovery mode.
            if (!_discoveryModeEnabled)
                return;

            _labelToLayer = new Dictionary<string, string>();
            for (int i = 0; i < layers.Count; i++) {
                _labelToLayer[$"L{i + 1}"] = layers[i];
            }

            _labelToChannel = new Dictionary<string, string>();
            for (int i = 0; i < channels.Count; i++) {
                _labelToChannel[channels[i]] = channels[i];
            }
        }

        /// <summary>
        /// Copies source pairs into destination, applying the optional builders to each pair, and
        /// adds nothing when either dictionary is null. It uses Add, so a key already in
        /// destination, or two pairs the key builder maps to one key, throws the duplicate-key
        /// exception partway through and leaves the earlier pairs in place.
        /// </summary>
        static void ApplyFillDictionary(
            IDictionary<string, string> source,
            IDictionary<string, string> destination,
            Func<KeyValuePair<string, string>, string> keyBuilder = null,
            Func<KeyValuePair<string, string>, string> valueBuilder = null)
        {
            if (source == null || destination == null)
                return;

            foreach (var item in source)
            {
                destination.Add(
                    keyBuilder != null ? keyBuilder(item) : item.Key,
                    valueBuilder != null ? valueBuilder(item) : item.Value
                );
            }
        }
        #endregion
    }
}
