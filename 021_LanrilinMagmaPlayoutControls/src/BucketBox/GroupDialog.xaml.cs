/*
 * A dialog that gives one group name to one or more graphics. The first graphic becomes the
 * DataContext, so the dialog shows and edits its Group, and its starting value is kept so Cancel
 * can put it back. OK refuses a blank name and otherwise copies the first graphic's Group to every
 * graphic passed in. When the window loads, the system-menu style bit is cleared, which removes
 * the title-bar close button.
 */
using Lanrilin.Magma.Playout.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Lanrilin.Magma.Playout.Controls.BucketBox
{
    /// <summary>
    /// Interaction logic for GroupDialog.xaml
    /// </summary>
    public partial class GroupDialog : Window
    {

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        // Private member variables
        private const int GWL_STYLE = -16;
        /// <summary>
        /// GWL_STYLE selects the window style word for GetWindowLong/SetWindowLong, and WS_SYSMENU
        /// is the style bit for the system menu and close button.
        /// </summary>
        private const int WS_SYSMENU = 0x80000;

        /// <summary>
        /// The first graphic's Group when the dialog opened; Cancel writes it back because edits
        /// land directly on that graphic.
        /// </summary>
        private String originalDataContextGraphicGroup;
        private IEnumerable<Graphic> graphics;

        /*
         * This function hide the X button on the dialog window.
         * 
         */
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Reads the style, clears only the WS_SYSMENU bit with AND NOT, and writes it back.
            // The handle exists only after the window has been created, so this cannot run in the
            // constructor.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        public GroupDialog(string dialogTitle, IEnumerable<string> groups, params Graphic[] graphics)
        {
            // With no graphics the constructor closes and returns before InitializeComponent, so
            // Owner, DataContext and the combo items are never set.
            if (graphics.Count() == 0)
            {
                Close();
                return;
            }
            Owner = Application.Current.MainWindow;

            // The first graphic stands in for all of them: only its Group is shown and edited
            // until OK is pressed.
            DataContext = graphics.First();
            this.originalDataContextGraphicGroup = graphics.First().Group;
            this.Title = dialogTitle;

            this.graphics = graphics;


            InitializeComponent();
            GroupNameCmb.ItemsSource = groups;
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            ((Graphic)DataContext).Group = originalDataContextGraphicGroup;
            Close();
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            // A null, empty or whitespace group leaves the dialog open and changes no graphic.
            if (string.IsNullOrWhiteSpace(((Graphic)DataContext).Group))
            {
                MessageBox.Show("Insert a Group Name to continue.", "Attention", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Copies the edited name to every graphic, including the first, which already holds
            // it.
            foreach (var graphic in graphics)
            {
                graphic.Group = ((Graphic)DataContext).Group;
            }

            Close();
        }
    }
}
