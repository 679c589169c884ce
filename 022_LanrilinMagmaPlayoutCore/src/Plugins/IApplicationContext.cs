namespace Lanrilin.Magma.Playout.Core.Plugins
{
	using System.Collections.ObjectModel;
	using System.Xml.Linq;
	using System.Collections.Generic;
	using System;


	using Framework.Configuration;

	using ComponentModel.Factory;
	using GraphicServers;
	using VideoDevices;

	/// <summary>
	/// Defines a collection of basic properties and methods used on plugins.
	/// </summary>
	public interface IApplicationContext
	{
		/// <summary>
		/// Application configuration as seen by plugins, including extended configuration data.
		/// </summary>
		GenericConfiguration Config { get; }
		/// <summary>
		/// Factory used by plugins to obtain components with managed lifetime.
		/// </summary>
		LifetimeComponentFactory Factory { get; }
		/// <summary>
		///     The base configuration (original XML config without adding extended config data)
		/// </summary>
		XDocument XmlConfig { get; }

		/// <summary>
		/// Returns the live observable collection of all graphic servers, connected or not.
		/// </summary>
		ObservableCollection<GraphicServer> GetGraphicServers();
		/// <summary>
		/// Returns only servers currently connected, a subset of GetGraphicServers.
		/// </summary>
		IEnumerable<GraphicServer> GetConnectedGraphicServers();

		/// <summary>
		/// Provider used to put graphics on air.
		/// </summary>
		IOnAirProvider GetOnAirProvider();
		/// <summary>
		/// Reader for graphics currently on air.
		/// </summary>
		IOnAirGraphicsReader GetOnAirGraphicsReader();

		/// <summary>
		/// Raises the specified ApplicationEventHandler event.
		/// </summary>
		/// <param name="source">The sender.</param>
		/// <param name="args">An ApplicationEventArgs object that contains the data.</param>
		void RaiseApplicationEvent(object source, ApplicationEventArgs args);
		/// <summary>
		/// Event fired when Bucket contents is changed. Contains the new contents of the Bucket.
		/// </summary>
		event EventHandler<ApplicationEventArgs> ApplicationEvent;

		/// <summary>
		/// Returns the named bucket; a null name selects the default bucket.
		/// </summary>
		Bucket GetBucket(string bucketName = null);

		/// <summary>
		/// Sends a graphic on air; additional parameters are optional and may be null.
		/// </summary>
		void SendOnAir(Graphic gfx, Dictionary<string, Object> additionalParameters = null);
		/// <summary>
		/// Adds a graphic to the named bucket, or to the default bucket when the name is null.
		/// </summary>
		void AddToBucket(Graphic gfx, string sBucketName = null);
		/// <summary>
		/// Sends a command to graphic servers; null layer or channel labels leave the target
		/// unrestricted, and extra parameters are passed with the command.
		/// </summary>
		void SendGraphicServerCommand(GraphicServerCommand command,
			string sLayerLabel = null,
			string sChannelLabel = null,
			params object[] parameters);

		/// <summary>
		/// Provides current graphic.
		/// </summary>
		/// <returns>A graphic ready to be manipulated by the caller.</returns>
		Graphic GetCurrentGraphic();

		/// <summary>
		/// Provides current navigation.
		/// </summary>
		/// <returns>A data model ready to be manipulated by the caller.</returns>
		Object GetCurrentNavigation();
		/// <summary>
		/// Provides the output last graphic sent or currently on air.
		/// </summary>
		/// <returns>A graphic ready to be manipulated by the caller.</returns>
		Graphic GetLastGraphicOnAir();
		
		/// <summary>
		/// Replaces the status bar text.
		/// </summary>
		void SetStatusText(string statusText);
		/// <summary>
		/// Pushes status text on top of the current one.
		/// </summary>
		void SetStatusTextPush(string statusText);
		/// <summary>
		/// Shows status text that is cleared after a timeout.
		/// </summary>
		void SetStatusTextTimeout(string statusText);

		/// <summary>
		/// Check this before InvokeScript or InvokeScriptWithoutWait to know whether scripts can
		/// run.
		/// </summary>
		bool CanInvokeScript();
		/// <summary>
		/// Invokes the defined user script.
		/// </summary>
		/// <param name="sScriptName">Name of the script to invoke.</param>
		/// <param name="args">A list of arguments used as parameters byt the script.</param>
		Object InvokeScript(string sScriptName, params object[] args);
		/// <summary>
		/// Invokes the defined user script starting a new thread to execute script (return value is not available).
		/// </summary>
		/// <param name="sScriptName">Name of the script to invoke.</param>
		/// <param name="args">A list of arguments used as parameters byt the script.</param>
		Object InvokeScriptWithoutWait(string sScriptName, params object[] args);
		/// <summary>
		/// Seeks the video to the frame matching the given date and time.
		/// </summary>
		void SeekVideo(DateTime dateTime);
		/// <summary>
		/// Provide the reference to the video player object.
		/// </summary>
		/// <returns>A reference to the video player object.</returns>
		IVideoPlayer GetVideoPlayer();
		/// <summary>
		/// Provide the reference to the video recorder object.
		/// </summary>
		/// <returns>A reference to the video recorder object.</returns>
		IVideoRecorder GetVideoRecorder();
		/// <summary>
		/// Saves the current recording .
		/// </summary>
		/// <param name="id">The ID of the video to save.</param>
		/// <param name="name">The name of the video to save.</param>
		void SaveVideo(string id, string name);
		
		/// <summary>
		/// Indicates if playout bucket has ADD mode.
		/// </summary>
		bool IsRundownAddMode {get; set;}

		/// <summary>
		/// Request the view to navigate to the specified address.
		/// </summary>
		/// <param name="url"></param>
		void NavigationChangeUrl(string url);
		/// <summary>
		/// Checks or unchecks the menu item reached by following the menu path, one label per
		/// level.
		/// </summary>
		void SetMenuItemChecked(string[] menuPath, bool bNewChecked);
		/// <summary>
		/// Reads the checked state of the menu item at the given path.
		/// </summary>
		bool GetMenuItemChecked(string[] menuPath);

		/// <summary>
		/// Displays a message to inform user of an exception. 
		/// </summary>
		/// <param name="message">The text <see cref="System.String"/> used to compose the message body.</param>
		/// <param name="caption">The text <see cref="System.String"/> used to compose the message caption.</param>
		/// <remarks>This method is called by plugins to notify User of an exception.</remarks>
		void ShowErrorMessage(string message, string caption);
	}
}
