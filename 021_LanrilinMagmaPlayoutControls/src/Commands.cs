/*
 * Defines a fixed set of WPF routed UI commands as static properties and gathers them into one
 * list. The static constructor runs once, before the first read of any static member, and builds
 * every command and then the list, so List is already complete whenever it is read. Each command
 * gets a display text and a separate name that equals its property name. Code that needs every
 * command can iterate List instead of naming each property.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace Lanrilin.Magma.Playout.Controls{
    /// <summary>
    /// Shared graphics, server, rundown, editor and call-up commands. The static constructor creates
    /// each one with its property name as Name, the key by which the shell dispatches it.
    /// </summary>
    public class Commands{
        /// <summary>
        /// Holds every command declared below, in the same order as the properties. The setter is
        /// private and only the static constructor assigns it. A command added as a new property
        /// must also be added to the initializer at the end of the constructor, or it will not
        /// appear here.
        /// </summary>
        public static List<RoutedUICommand> List { get; private set; }

        /// <summary>
        /// Graphic-level commands. Each property is assigned once in the static constructor and
        /// never replaced afterwards, so a handler can compare an incoming command by reference
        /// against these properties.
        /// </summary>
        public static RoutedUICommand ShowDataNavigation { get; private set; }
        public static RoutedUICommand OnAir { get; private set; }
        public static RoutedUICommand Clear { get; private set; }
        public static RoutedUICommand ClearBack { get; private set; }
        public static RoutedUICommand Play { get; private set; }
        public static RoutedUICommand Continue { get; private set; }
        public static RoutedUICommand Stop { get; private set; }

        /// <summary>
        /// Server commands. Enable, Disable and Toggle are three distinct command objects, so a
        /// binding for one of them does not respond to the other two.
        /// </summary>
        public static RoutedUICommand EnableServer { get; private set; }
        public static RoutedUICommand DisableServer { get; private set; }
        public static RoutedUICommand ToggleServer { get; private set; }
        public static RoutedUICommand EditServer { get; private set; }
        public static RoutedUICommand DeleteServer { get; private set; }

        /// <summary>
        /// RefreshGraphic and RefreshAllGraphics are separate objects, so the single-graphic and
        /// all-graphics refresh can be bound and enabled independently.
        /// </summary>
        public static RoutedUICommand RefreshGraphic { get; private set; }
        public static RoutedUICommand Background { get; private set; }
        public static RoutedUICommand ClearBackground { get; private set; }
        public static RoutedUICommand RefreshAllGraphics { get; private set; }

        public static RoutedUICommand MoveToNewGroup { get; private set; }
        public static RoutedUICommand RenameGroup { get; private set; }

        /// <summary>
        /// One toggle command per panel, so each panel toggle can carry its own gesture or menu
        /// entry.
        /// </summary>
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
        /// Call-up code actions other than digit entry; in List they follow directly after the ten
        /// digit commands.
        /// </summary>
        public static RoutedUICommand CallUpCodeEditInNavigation { get; private set; }
        public static RoutedUICommand CallUpCodeOnAir { get; private set; }

        /// <summary>
        /// Video sync commands; they are the last three entries of List.
        /// </summary>
        public static RoutedUICommand VideoSync { get; private set; }
        public static RoutedUICommand VideoSyncRestore { get; private set; }
        public static RoutedUICommand VideoSyncReset { get; private set; }

        /// <summary>
        /// Order matters here: every property must be assigned before the List initializer runs,
        /// because the initializer copies the property values as they are at that moment. A
        /// property still unassigned at that point would be stored in List as null.
        /// </summary>
        static Commands()
        {
            // The arguments are display text, name and owner type. The name always equals the
            // property name, but the text can differ: RundownJump gets the text "Jump To" and the
            // name "RundownJump". Code that matches commands by property name has to compare Name,
            // not Text.
            ShowDataNavigation = new RoutedUICommand("Show Data Navigation", "ShowDataNavigation", typeof(Commands));
            OnAir = new RoutedUICommand("On Air", "OnAir", typeof(Commands));
            Clear = new RoutedUICommand("Clear", "Clear", typeof(Commands));
            ClearBack = new RoutedUICommand("Clear Back", "ClearBack", typeof(Commands));
            Play = new RoutedUICommand("Play", "Play", typeof(Commands));
            Continue = new RoutedUICommand("Continue", "Continue", typeof(Commands));
            Stop = new RoutedUICommand("Stop", "Stop", typeof(Commands));
            EnableServer = new RoutedUICommand("Enable Server", "EnableServer", typeof(Commands));
            DisableServer = new RoutedUICommand("Disable Server", "DisableServer", typeof(Commands));
            ToggleServer = new RoutedUICommand("Toggle Server", "ToggleServer", typeof(Commands));
            EditServer = new RoutedUICommand("Edit Server", "EditServer", typeof(Commands));
            DeleteServer = new RoutedUICommand("Delete Server", "DeleteServer", typeof(Commands));
            RefreshGraphic = new RoutedUICommand("Refresh Graphic", "RefreshGraphic", typeof(Commands));
            Background = new RoutedUICommand("Background", "Background", typeof(Commands));
            ClearBackground = new RoutedUICommand("Clear Background", "ClearBackground", typeof(Commands));
            RefreshAllGraphics = new RoutedUICommand("Refresh All Graphics", "RefreshAllGraphics", typeof(Commands));
            MoveToNewGroup = new RoutedUICommand("Move to New Group", "MoveToNewGroup", typeof(Commands));
            RenameGroup = new RoutedUICommand("Rename Group", "RenameGroup", typeof(Commands));
            TogglePlayerPanel = new RoutedUICommand("Toggle Player Panel", "TogglePlayerPanel", typeof(Commands));
            ToggleProductionPanel = new RoutedUICommand("Toggle Production Panel", "ToggleProductionPanel", typeof(Commands));
            ToggleRundownPanel = new RoutedUICommand("Toggle Rundown Panel", "ToggleRundownPanel", typeof(Commands));
            ToggleTemplatesPanel = new RoutedUICommand("Toggle Templates Panel", "ToggleTemplatesPanel", typeof(Commands));
            // Rundown texts differ from their names more than the others do; for example
            // RundownRec shows "Record Rundown" and RundownItemMoveUp shows just "Move Up".
            RundownPlay = new RoutedUICommand("Play Rundown", "RundownPlay", typeof(Commands));
            RundownStop = new RoutedUICommand("Stop Rundown", "RundownStop", typeof(Commands));
            RundownJump = new RoutedUICommand("Jump To", "RundownJump", typeof(Commands));
            RundownLoop = new RoutedUICommand("Loop Rundown", "RundownLoop", typeof(Commands));
            RundownRec = new RoutedUICommand("Record Rundown", "RundownRec", typeof(Commands));
            RundownItemMoveUp = new RoutedUICommand("Move Up", "RundownItemMoveUp", typeof(Commands));
            RundownItemMoveDown = new RoutedUICommand("Move Down", "RundownItemMoveDown", typeof(Commands));
            // Editor texts put the action first, so EditorLoad reads "Load in Editor" while its
            // name stays "EditorLoad".
            EditorLoad = new RoutedUICommand("Load in Editor", "EditorLoad", typeof(Commands));
            EditorClear = new RoutedUICommand("Clear Editor", "EditorClear", typeof(Commands));
            EditorPlay = new RoutedUICommand("Play in Editor", "EditorPlay", typeof(Commands));
            EditorContinue = new RoutedUICommand("Continue in Editor", "EditorContinue", typeof(Commands));
            EditorStop = new RoutedUICommand("Stop in Editor", "EditorStop", typeof(Commands));
            // Each digit is its own command object rather than one command with a parameter, so a
            // key or button can be bound to a single digit and the digit is known from which
            // command fired.
            CallUpCodeDigit0 = new RoutedUICommand("Call-up Code Digit 0", "CallUpCodeDigit0", typeof(Commands));
            CallUpCodeDigit1 = new RoutedUICommand("Call-up Code Digit 1", "CallUpCodeDigit1", typeof(Commands));
            CallUpCodeDigit2 = new RoutedUICommand("Call-up Code Digit 2", "CallUpCodeDigit2", typeof(Commands));
            CallUpCodeDigit3 = new RoutedUICommand("Call-up Code Digit 3", "CallUpCodeDigit3", typeof(Commands));
            CallUpCodeDigit4 = new RoutedUICommand("Call-up Code Digit 4", "CallUpCodeDigit4", typeof(Commands));
            CallUpCodeDigit5 = new RoutedUICommand("Call-up Code Digit 5", "CallUpCodeDigit5", typeof(Commands));
            CallUpCodeDigit6 = new RoutedUICommand("Call-up Code Digit 6", "CallUpCodeDigit6", typeof(Commands));
            CallUpCodeDigit7 = new RoutedUICommand("Call-up Code Digit 7", "CallUpCodeDigit7", typeof(Commands));
            CallUpCodeDigit8 = new RoutedUICommand("Call-up Code Digit 8", "CallUpCodeDigit8", typeof(Commands));
            CallUpCodeDigit9 = new RoutedUICommand("Call-up Code Digit 9", "CallUpCodeDigit9", typeof(Commands));
            CallUpCodeEditInNavigation = new RoutedUICommand("Edit Call-up Code in Navigation", "CallUpCodeEditInNavigation", typeof(Commands));
            CallUpCodeOnAir = new RoutedUICommand("Call-up Code On Air", "CallUpCodeOnAir", typeof(Commands));
            VideoSync = new RoutedUICommand("Video Sync", "VideoSync", typeof(Commands));
            VideoSyncRestore = new RoutedUICommand("Restore Video Sync", "VideoSyncRestore", typeof(Commands));
            VideoSyncReset = new RoutedUICommand("Reset Video Sync", "VideoSyncReset", typeof(Commands));

            // Collects the commands in declaration order into a plain List that is filled once
            // here.
            List = new List<RoutedUICommand>()
            {
                ShowDataNavigation,
                OnAir,
                Clear,
                ClearBack,
                Play,
                Continue,
                Stop,
                EnableServer,
                DisableServer,
                ToggleServer,
                EditServer,
                DeleteServer,
                RefreshGraphic,
                Background,
                ClearBackground,
                RefreshAllGraphics,
                MoveToNewGroup,
                RenameGroup,
                TogglePlayerPanel,
                ToggleProductionPanel,
                ToggleRundownPanel,
                ToggleTemplatesPanel,
                RundownPlay,
                RundownStop,
                RundownJump,
                RundownLoop,
                RundownRec,
                RundownItemMoveUp,
                RundownItemMoveDown,
                EditorLoad,
                EditorClear,
                EditorPlay,
                EditorContinue,
                EditorStop,
                CallUpCodeDigit0,
                CallUpCodeDigit1,
                CallUpCodeDigit2,
                CallUpCodeDigit3,
                CallUpCodeDigit4,
                CallUpCodeDigit5,
                CallUpCodeDigit6,
                CallUpCodeDigit7,
                CallUpCodeDigit8,
                CallUpCodeDigit9,
                CallUpCodeEditInNavigation,
                CallUpCodeOnAir,
                VideoSync,
                VideoSyncRestore,
                VideoSyncReset
            };
        }
    }
}
