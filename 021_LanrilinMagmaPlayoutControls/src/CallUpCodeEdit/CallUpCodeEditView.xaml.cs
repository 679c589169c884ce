/*
 * Restricts a text box to call-up codes of at most four digits. Typed or pasted text that contains
 * any non-digit is rejected. When the text grows past four characters, only its last four are
 * kept, and PreviousText saves the text held on focus.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lanrilin.Magma.Playout.Controls.CallUpCodeEdit
{
    internal class CallUpCodeEditViewDesignModel
    {
        public string CallUpCode { get; set; } = "9999";
    }

    /// <summary>
    /// Interaction logic for CallUpCodeEditView.xaml
    /// </summary>
    public partial class CallUpCodeEditView : TextBox
    {
        static readonly Regex s_regex = new Regex("[^0-9]+");

        public CallUpCodeEditView()
        {
            InitializeComponent();
        }

        public string PreviousText { get; private set; }

        void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pasted data with no string form is refused outright, while an empty string has no
            // match and is let through.
            if (e.DataObject.GetDataPresent(typeof(string))) {
                if (s_regex.IsMatch((string)e.DataObject.GetData(typeof(string)))) {
                    e.CancelCommand();
                }
            } else {
                e.CancelCommand();
            }
        }

        void TextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = s_regex.IsMatch(e.Text);
        }

        void TextBoxTextChanged(object sender, TextChangedEventArgs e) {
            var tb = sender as TextBox;
            if (tb.Text.Length <= 4) {
                return;
            }
            var index = tb.CaretIndex;

            // Assigning Text raises this handler again, and that call returns at once because the
            // length is now four. For example, "12345" with the caret at 5 becomes "2345", and the
            // caret moves to 4.
            tb.Text = tb.Text.Substring(tb.Text.Length - 4);

            index -= tb.Text.Length - 3;
            if (index < 0) {
                index = 0;
            }

            tb.CaretIndex = index;
        }

        void TextBoxGotFocus(object sender, RoutedEventArgs e)
        {
            PreviousText = this.Text;
        }
    }
}
