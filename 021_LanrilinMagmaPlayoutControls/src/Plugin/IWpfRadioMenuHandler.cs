using System;
using System.Windows;

namespace Lanrilin.Magma.Playout.Controls.Plugin
{
    /// <summary>
    /// Plugin menu of mutually exclusive choices under one path. The indices passed to Choose and
    /// returned by GetCurrentValue both refer to positions in the GetRadioOptions array, so that
    /// order must stay stable while the menu is shown.
    /// </summary>
    public interface IWpfRadioMenuHandler
    {
        /// <summary>
        /// Returns the menu's path to be inserted into the Wpf menu
        /// </summary>
        /// <returns>Array with each element being a piece in the path of the menu</returns>
        String[] GetMenuPath();
        /// <summary>
        /// Returns the Radio choices that will be displayed into the menu
        /// </summary>
        /// <returns>Array of string that contains the radio choices</returns>
        String[] GetRadioOptions();
        /// <summary>
        /// Communicates the user choice to the radio implementation.
        /// </summary>
        /// <param name="option">The index of the choice as returned by GetRadioOptions</param>
        /// <returns>True if the choice was accepted, false otherwise</returns>
        Boolean Choose(Int32 option);
        /// <summary>
        /// Method to convey the value that the graphic wants to be checked in the menu
        /// </summary>
        /// <returns>The number of the value to be displayed</returns>
        Int32 GetCurrentValue();
    }
}
