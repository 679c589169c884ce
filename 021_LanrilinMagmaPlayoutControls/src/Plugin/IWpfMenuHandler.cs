using System;
using System.Linq;
using System.Windows.Input;

namespace Lanrilin.Magma.Playout.Controls.Plugin
{
    /// <summary>
    /// Interface to enable a plugin menu
    /// </summary>
    public interface IWpfMenuHandler
    {
        /// <summary>
        /// Method that is called when the menu is clicked<br/>
        /// The sender object is a System.Windows.Controls.MenuItem and its tag suffix will be returned by GetMenuPath
        /// </summary>
        /// <param name="sender">The menu item, the tag kind it should have can be retrieved from GetMenuPath</param>
        /// <param name="e">Additional information about the event state</param>
        void Click(object sender, ExecutedRoutedEventArgs e);

        /// <summary>
        /// Method that returns a collection of [Path, Relative Position, KeyGesture] for each menu that will be added
        /// </summary>
        /// <returns>
        ///  Returns a collection of [Path, Relative Position, KeyGesture] for each menu that will be added
        /// </returns>
        Tuple<String, String[], KeyGesture, bool, bool>[] GetMenuPaths();
    }
}
