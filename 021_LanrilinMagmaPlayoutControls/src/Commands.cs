using System.Collections.Generic;
using System.Windows.Input;

namespace Lanrilin.Magma.Playout.Controls{
    /// <summary>
    /// Shared graphics, server, rundown, editor and call-up commands. Every property has a private
    /// setter, and this file assigns none of them, so each stays null until something in this class
    /// sets it.
    /// </summary>
    public class Commands{
        /// <summary>
        /// Unlike CommandsVideo.List this is typed as List&lt;RoutedUICommand&gt;, so callers can
        /// index it and read its count directly.
        /// </summary>
        public static List<RoutedUICommand> List { get; private set; }

        public static RoutedUICommand ShowDataNavigation { get; private set; }
        public static RoutedUICommand OnAir { get; private set; }
        public static RoutedUICommand Clear { get; private set; }
        public static RoutedUICommand ClearBack { get; private set; }
        public static RoutedUICommand Play { get; private set; }
        public static RoutedUICommand Continue { get; private set; }
        public static RoutedUICommand Stop { get; private set; }

        public static RoutedUICommand EnableServer { get; private set; }
        public static RoutedUICommand DisableServer { get; private set; }
        public static RoutedUICommand ToggleServer { get; private set; }
        public static RoutedUICommand EditServer { get; private set; }
        public static RoutedUICommand DeleteServer { get; private set; }

        public static RoutedUICommand RefreshGraphic { get; private set; }
        public static RoutedUICommand Background { get; private set; }
        public static RoutedUICommand ClearBackground { get; private set; }
        public static RoutedUICommand RefreshAllGraphics { get; private set; }

        public static RoutedUICommand MoveToNewGroup { get; private set; }
        public static RoutedUICommand RenameGroup { get; private set; }

        public static RoutedUICommand TogglePlayerPanel { get; private set; }
        public static RoutedUICommand ToggleProductionPanel { get; private set; }
        public static RoutedUICommand ToggleRundownPanel { get; private set; }
        public static RoutedUICommand ToggleTemplatesPanel { get; private set; }
        
        // RUNDOWN
        public static RoutedUICommand RundownPlay { get; private set; }
        public static RoutedUICommand RundownStop { get; private set; }
        public static RoutedUICommand RundownJump { get; private set; }
        public static RoutedUICommand RundownLoop { get; private set; }
        public static RoutedUICommand RundownRec { get; private set; }
        public static RoutedUICommand RundownItemMoveUp { get; private set; }
        public static RoutedUICommand RundownItemMoveDown { get; private set; }

        // EDITOR
        public static RoutedUICommand EditorLoad { get; private set; }
        public static RoutedUICommand EditorClear { get; private set; }
        public static RoutedUICommand EditorPlay { get; private set; }
        public static RoutedUICommand EditorContinue { get; private set; }
        public static RoutedUICommand EditorStop { get; private set; }

        // CALLUP CODE
        public static RoutedUICommand CallUpCodeDigit0 { get; private set; }
        public static RoutedUICommand CallUpCodeDigit1 { get; private set; }
        public static RoutedUICommand CallUpCodeDigit2 { get; private set; }
        public static RoutedUICommand CallUpCodeDigit3 { get; private set; }
        public static RoutedUICommand CallUpCodeDigit4 { get; private set; }
        public static RoutedUICommand CallUpCodeDigit5 { get; private set; }
        public static RoutedUICommand CallUpCodeDigit6 { get; private set; }
        public static RoutedUICommand CallUpCodeDigit7 { get; private set; }
        public static RoutedUICommand CallUpCodeDigit8 { get; private set; }
        public static RoutedUICommand CallUpCodeDigit9 { get; private set; }

        /// <summary>
        /// These act on the call-up code entered with the digit commands: one opens it in
        /// navigation, the other takes it to air.
        /// </summary>
        public static RoutedUICommand CallUpCodeEditInNavigation { get; private set; }
        public static RoutedUICommand CallUpCodeOnAir { get; private set; }

        public static RoutedUICommand VideoSync { get; private set; }
        public static RoutedUICommand VideoSyncRestore { get; private set; }
        public static RoutedUICommand VideoSyncReset { get; private set; }
    }
}
