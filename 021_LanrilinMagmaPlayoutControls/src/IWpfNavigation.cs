using System;
using System.Windows.Controls;
using Lanrilin.Magma.Playout.Core;

namespace Lanrilin.Magma.Playout.Controls
{
    /// <summary>
    /// This interface implements a simple navigation control for embedding 
    /// (preferably Html based) Wpf components
    /// </summary>
    public interface IWpfNavigation
    {
        /// <summary>
        /// Gets the Graphics's Home graphic
        /// </summary>
        /// <returns>The home graphic</returns>
        Graphic GetHome();

        void AttachNavigationToHome(IWpfNavigation navigation);

        /// <summary>
        /// Initializes the IWpfNavigation object and binds it to a WpfNavigationController
        /// </summary>
        /// <param name="wpfNavigationController">The navController to be bound</param>
        void Init(WpfNavigationController wpfNavigationController);

        /// <summary>
        /// When the shell needs to navigate to a different Graphic.
        /// It applies to all the IWpfNavigationController in case there are more than one
        /// </summary>
        /// <param name="graphic">
        /// The graphic to be navigated to
        /// </param>
        /// <param name="forceRefresh">
        /// If the browser is to refresh the button even if it's already loaded.
        /// This is done for example by Wpf Previews to display different information in the Momento history.
        /// </param>        
        void NavigateTo(Graphic graphic, bool forceRefresh);

        /// <summary>
        /// Checks if the uri is compatible with the current navigator
        /// </summary>
        /// <param name="path">
        /// The uri to be checked
        /// </param>
        /// <returns>
        /// True if it can handle it, false otherwise
        /// </returns>
        bool CanHandle(Uri path);

        /// <summary>
        /// Checks if the path contained in graphic is a compatible
        /// </summary>
        /// <param name="graphic">
        /// The graphic to be checked
        /// </param>
        /// <returns>
        /// True if it can handle it, false otherwise
        /// </returns>
        bool CanHandle(Graphic graphic);

        /// <summary>
        /// When the shell needs to navigate to a Graphic stored with a given path.
        /// This method applies to all the IWpfNavigationController in case there are more than one.
        /// </summary>
        /// <param name="path">
        /// The uri to be navigated to
        /// </param>
        /// <returns>
        /// True if navigation was successful
        /// </returns>
        bool NavigateTo(Uri path);

        /// <summary>
        /// To be called whenever the current target object has done some further navigation.
        /// It checks if the new information is handleable by the module, and if so it pushes it into the Momento
        /// </summary>
        /// <param name="sUrl">The new Url that has been reached</param>
        /// <param name="sHtml">The new Html that has been reached</param>
        /// <returns>True if navigation was possible and successful</returns>
        bool NavigatedTo(String sUrl, String sHtml);

        /// <summary>
        /// Decides whether moving from oldGraphic to newGraphic may share one history entry rather
        /// than adding a new one.
        /// </summary>
        bool CanClusterInHistory(Graphic oldGraphic, Graphic newGraphic);

        /// <summary>
        /// Receives the name of the UI mode the shell has switched to.
        /// </summary>
        void OnUIModeChanged(String uiModeName);
    }
}
