/*
 * Defines the application's own routed commands with their menu text and default gestures. It also
 * gathers them, together with the built-in WPF application and navigation commands, into List,
 * which ApplicationLifecycle searches by Name when applying configured shortcuts.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Lanrilin.Magma.Playout.Controls;

namespace Lanrilin.Magma.Playout.Windows
{
    public class Commands
    {
        /// <summary>
        /// The second argument is the Name that configured shortcuts match against. The underscore
        /// in the text marks the access key.
        /// </summary>
        public static RoutedUICommand Exit { get; private set; } = new RoutedUICommand("E_xit", "Exit", typeof(Commands), new InputGestureCollection(new [] {new KeyGesture(Key.Q, ModifierKeys.Control)}));
        public static RoutedUICommand AddServer { get; private set; } = new RoutedUICommand("_Add Server", "AddServer", typeof(Commands));
        public static RoutedUICommand About { get; private set; } = new RoutedUICommand("_About", "About", typeof(Commands), new InputGestureCollection(new [] {new KeyGesture(Key.F1)}));
        public static RoutedUICommand OpenAnchor { get; private set; } = new RoutedUICommand("Open Anchor", "OpenAnchor", typeof(Commands));
        public static RoutedUICommand LoadTransform { get; private set; } = new RoutedUICommand("Load Transform", "LoadTransform", typeof(Commands));
        public static RoutedUICommand ForceReload { get; private set; } = new RoutedUICommand("F_orce R_eload", "ForceReload", typeof(Commands), new InputGestureCollection(new [] {new KeyGesture(Key.F5, ModifierKeys.Control)}));

        /// <summary>
        /// Static initializers run in textual order, so this list must come after the command
        /// properties or it would hold nulls. It contains the built-in commands so that their
        /// shortcuts can be overridden too.
        /// </summary>
        public static IEnumerable<RoutedCommand> List { get; private set; } = new List<RoutedUICommand>
        {
            ApplicationCommands.New,
            ApplicationCommands.Open,
            ApplicationCommands.Close,
            ApplicationCommands.Save,
            ApplicationCommands.SaveAs,
            NavigationCommands.BrowseBack,
            NavigationCommands.BrowseForward,
            NavigationCommands.BrowseHome,
            NavigationCommands.Refresh,
            NavigationCommands.IncreaseZoom,
            NavigationCommands.DecreaseZoom,
            NavigationCommands.Zoom,

            Exit,
            AddServer,
            About,

            OpenAnchor,
            LoadTransform,
            ForceReload
        };
    }
}
