/*
 * Shows and edits a four-digit call-up code with a name, and ties the keyboard shortcuts of two
 * call-up commands to the view model's Enabled flag. The view listens to the model in its
 * DataContext. When Enabled changes, or a new model arrives, UpdateShortcuts moves the gestures of
 * Commands.CallUpCodeOnAir and Commands.CallUpCodeEditInNavigation out to the stashes or back
 * again. The stashes are static, so every panel instance shares them and the latest update decides
 * the state.
 */
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Controls;

namespace Lanrilin.Magma.Playout.Controls.CallUpCodePanel
{
    internal class CallUpCodePanelViewDesignModel
    {
        public string Name { get; set; } = "Coach BRA";

        public string CallUpCode { get; set; } = "9999";
    }

    public class CallUpCodePanelViewModel : MvvmFoundation.Wpf.ObservableObject
    {
        string _sCallUpCode = "0000";
        string _sName = "...";
        bool _bEnabled;

        public CallUpCodePanelViewModel()
        {
        }

        public string Name
        {
            get { return _sName; }
            set { _sName = value;
                RaisePropertyChanged("Name");
            }
        }

        public string CallUpCode
        {
            get { return _sCallUpCode; }
            set { _sCallUpCode = value;
                RaisePropertyChanged("CallUpCode"); 
            }
        }

        public bool Enabled {
            get { return _bEnabled; }
            set {
                _bEnabled = value;
                RaisePropertyChanged("Enabled");
            }
        }

        /// <summary>
        /// Shifts digits in from the right and keeps at most four. For example, with "0000",
        /// appending '7' gives "00007", which is trimmed to "0007". The character is not checked to
        /// be a digit.
        /// </summary>
        public void AppendDigit(char cDigit) {
            var sCallUpCode = CallUpCode + cDigit;
            if (sCallUpCode.Length > 4) {
                sCallUpCode = sCallUpCode.Substring(sCallUpCode.Length - 4);
            }
            CallUpCode = sCallUpCode;
        }
    }

    /// <summary>
    /// Interaction logic for CallUpCodePanelView.xaml
    /// </summary>
    public partial class CallUpCodePanelView : UserControl
    {
        public CallUpCodePanelView()
        {
            InitializeComponent();
            DataContextChanged += CallUpCodePanelViewDataContextChanged;
        }

        /// <summary>
        /// The stashes hold the gestures taken away while the panel is disabled, and stay empty
        /// while it is enabled.
        /// </summary>
        private static InputGestureCollection s_gesturesOnAir = new InputGestureCollection();
        private static InputGestureCollection s_gesturesEditInNavigation = new InputGestureCollection();
        
        static void Move(InputGestureCollection from, InputGestureCollection to)
        {
            // Doing nothing when the source is empty keeps a second disable from clearing the
            // stash with an empty command list, which would lose the stored gestures.
            if (from.Count > 0) {
                to.Clear();
                to.AddRange(from);
                from.Clear();
            }
        }

        /// <summary>
        /// While the panel is disabled the key gestures of the two call-up commands wait in the
        /// stashes, so the keys reach other commands; enabling gives them back.
        /// </summary>
        static void UpdateShortcuts(bool enabled)
        {
            if (enabled) {
                Move(s_gesturesOnAir, Commands.CallUpCodeOnAir.InputGestures);
                Move(s_gesturesEditInNavigation, Commands.CallUpCodeEditInNavigation.InputGestures);
            } else {
                Move(Commands.CallUpCodeOnAir.InputGestures, s_gesturesOnAir);
                Move(Commands.CallUpCodeEditInNavigation.InputGestures, s_gesturesEditInNavigation);
            }
        }

        void CallUpCodePanelViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            var oldModel = e.OldValue as CallUpCodePanelViewModel;
            // Unhooking the old model stops it from changing the shortcuts after it has been
            // replaced.
            if (oldModel != null) {
                oldModel.PropertyChanged -= ModelPropertyChanged;
            }

            var model = (DataContext as CallUpCodePanelViewModel);
            if (model == null) {
                return;
            }

            model.PropertyChanged += ModelPropertyChanged;
            // Applies the new model's state at once, since no Enabled change may follow.
            UpdateShortcuts(model.Enabled);
        }

        void ModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
            var model = (DataContext as CallUpCodePanelViewModel);
            // nameof yields "Enabled" even when model is null, and changes to any other property
            // are ignored.
            if (e.PropertyName == nameof(model.Enabled)) {
                UpdateShortcuts(model.Enabled);
            }
        }
    }
}
