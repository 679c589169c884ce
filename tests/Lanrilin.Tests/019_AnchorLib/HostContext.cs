using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using Lanrilin.Framework.Configuration;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.VideoDevices;

namespace Lanrilin.Tests.AnchorLib
{
    /// <summary>
    /// Stands in for the desk's application context where a plug-in needs its graphic servers: 025's
    /// PlayoutApplicationContext takes them from the main window's view model, which needs WPF. Holds the configuration
    /// and the servers; the rest is not used by the plug-ins tested here.
    /// </summary>
    internal class HostContext : IApplicationContext
    {
        private readonly ObservableCollection<GraphicServer> m_Servers;

        public HostContext(GenericConfiguration config, params GraphicServer[] servers)
        {
            Config = config;
            m_Servers = new ObservableCollection<GraphicServer>(servers);
        }

        public GenericConfiguration Config { get; }
        public ObservableCollection<GraphicServer> GetGraphicServers() => m_Servers;
        public event EventHandler<ApplicationEventArgs> ApplicationEvent;
        public void RaiseApplicationEvent(object source, ApplicationEventArgs args) => ApplicationEvent?.Invoke(source, args);

        public LifetimeComponentFactory Factory => throw new NotSupportedException();
        public XDocument XmlConfig => throw new NotSupportedException();
        public IEnumerable<GraphicServer> GetConnectedGraphicServers() => throw new NotSupportedException();
        public IOnAirProvider GetOnAirProvider() => throw new NotSupportedException();
        public IOnAirGraphicsReader GetOnAirGraphicsReader() => throw new NotSupportedException();
        public Bucket GetBucket(string bucketName = null) => throw new NotSupportedException();
        public void SendOnAir(Graphic gfx, Dictionary<string, object> additionalParameters = null) => throw new NotSupportedException();
        public void AddToBucket(Graphic gfx, string sBucketName = null) => throw new NotSupportedException();
        public void SendGraphicServerCommand(GraphicServerCommand command, string sLayerLabel = null, string sChannelLabel = null, params object[] parameters) => throw new NotSupportedException();
        public Graphic GetCurrentGraphic() => throw new NotSupportedException();
        public object GetCurrentNavigation() => throw new NotSupportedException();
        public Graphic GetLastGraphicOnAir() => throw new NotSupportedException();
        public void SetStatusText(string statusText) => throw new NotSupportedException();
        public void SetStatusTextPush(string statusText) => throw new NotSupportedException();
        public void SetStatusTextTimeout(string statusText) => throw new NotSupportedException();
        public bool CanInvokeScript() => throw new NotSupportedException();
        public object InvokeScript(string sScriptName, params object[] args) => throw new NotSupportedException();
        public object InvokeScriptWithoutWait(string sScriptName, params object[] args) => throw new NotSupportedException();
        public void SeekVideo(DateTime dateTime) => throw new NotSupportedException();
        public IVideoPlayer GetVideoPlayer() => throw new NotSupportedException();
        public IVideoRecorder GetVideoRecorder() => throw new NotSupportedException();
        public void SaveVideo(string id, string name) => throw new NotSupportedException();
        public bool IsRundownAddMode { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public void NavigationChangeUrl(string url) => throw new NotSupportedException();
        public void SetMenuItemChecked(string[] menuPath, bool bNewChecked) => throw new NotSupportedException();
        public bool GetMenuItemChecked(string[] menuPath) => throw new NotSupportedException();
        public void ShowErrorMessage(string message, string caption) => throw new NotSupportedException();
    }
}
