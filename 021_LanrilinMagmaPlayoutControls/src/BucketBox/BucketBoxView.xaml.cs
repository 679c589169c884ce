/*
 * Code-behind for a list that shows the graphics of a bucket and lets the user reorder, drag,
 * copy, cut, paste and delete them. A drag starts in DragGraphic, which passes the source ListBox
 * itself as the drag data. DropGraphic reads that ListBox back and appends or inserts its selected
 * graphics into the view model's Bucket. When the returned effect still includes Move, DragGraphic
 * then removes the originals. Clipboard commands serialize the selection as a Bucket, and paste
 * deserializes it and renames clashing names, while two flags track context-menu state so no drag
 * starts while a menu is open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Xml.Linq;
using Lanrilin.Magma.Playout.Controls.CallUpCodeEdit;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.Helpers;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Magma.Playout.Controls.BucketBox
{
    public partial class BucketBoxView : UserControl
    {
        #region [ Consts ]

        /// <summary>
        /// Private clipboard format name that CopyExecuted writes and that PasteCanExecute and
        /// PasteExecuted check first; the Unicode text copy is the fallback.
        /// </summary>
        private static String DATAFORMAT = "Lanrilin.Magma.Playout.Controls.BucketBox";

        #endregion []
 
        #region [ Events ]

        /// <summary>
        /// Raised by ListBoxMouseDown on a single click when the list already has focus, after the
        /// selection has been cleared.
        /// </summary>
        public event EventHandler<EventArgs> BucketSingleClick;

        /// <summary>
        /// Raised by ListBoxItemMouseLeftButtonDown once a single click has selected an item; the
        /// constructor subscribes GraphicItemSingleClick to it.
        /// </summary>
        public event EventHandler<EventArgs> GraphicSingleClick;
        /// <summary>
        /// Raised by the same handler when ClickCount is 2; the double click itself does not change
        /// the selection.
        /// </summary>
        public event EventHandler<EventArgs> GraphicDoubleClick;

        #endregion

        #region [ Fields ]

        /// <summary>
        /// Set when a submenu opens while the menu is already marked open, so the next submenu
        /// close is skipped once and _bContextMenuIsOpen stays true.
        /// </summary>
        private Boolean _bContextMenuJustReopened = false;
        /// <summary>
        /// True while a context menu or submenu is open; DragGraphic will not start a drag while it
        /// is set.
        /// </summary>
        private Boolean _bContextMenuIsOpen = false;

        #endregion []

        #region [ C'Tors ]

        public BucketBoxView()
        {
            InitializeComponent();       

            // With this subscription, every single click on an item also shows that item's
            // navigation data.
            this.GraphicSingleClick += this.GraphicItemSingleClick;
        }

        #endregion 

        #region [ Properties ]

        /// <summary>
        /// Exposes the inner list, whose SelectedItems the command handlers read and change.
        /// </summary>
        public ListBox ListBox
        {
            get { return this.m_listBox; }
        }

        #endregion 

        #region [ Methods ]

        /// <summary>
        /// Accepts only drag data that is a ListBox and ignores any other format. It picks copy or
        /// move, then either appends the graphics (drop outside any item) or inserts them before
        /// the item under the cursor. Finally it leaves only the dropped graphics selected.
        /// </summary>
        public void DropGraphic(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(ListBox)))
                return;

            var sourceList = (ListBox)e.Data.GetData(typeof(ListBox));
            // Snapshot taken before the bucket changes, because removing items alters
            // SelectedItems.
            var droppedGraphics = sourceList.SelectedItems.Cast<Graphic>().ToArray();

            var destinationList = (ListBox)sender;
            // Null means the drop landed outside any list item, for example on the panel or a
            // header.
            var destinationTemp = FindAnchestor<ListBoxItem>((DependencyObject)e.OriginalSource);
            var viewModel = (BucketBoxViewModel)DataContext;

            // define drop effects, drag source can request copy, clone or move
            if (!e.AllowedEffects.HasFlag(DragDropEffects.Move) || e.KeyStates.HasFlag(DragDropKeyStates.ControlKey))
            {
                // Copy is used when the source does not allow Move or Ctrl is held; each dropped
                // graphic is replaced by its Clone() result, so the originals are not inserted
                // here.
                e.Effects = DragDropEffects.Copy;
                for (var i = 0; i < droppedGraphics.Length; i++)
                    droppedGraphics[i] = (Graphic)droppedGraphics[i].Clone();
            }
            else
                e.Effects = DragDropEffects.Move;

            if (destinationTemp == null)
            {
                // drop on panel area, add at the end of bucket
                foreach (Graphic x in droppedGraphics)
                {
                    // If the element hit is a TextBlock, its text becomes the group of the
                    // appended graphic.
                    if (e.OriginalSource is TextBlock)
                        x.Group = ((TextBlock)e.OriginalSource).Text;
                    viewModel.Bucket.Add(x);
                }
            }
            else
            {
                // Dropping a single item onto itself in the same list changes nothing, and Effects
                // None also stops DragGraphic from removing it afterwards.
                if (sourceList == destinationList && sourceList.SelectedItems.Count == 1 && sourceList.SelectedItems[0] == destinationTemp.Content && (e.Effects == DragDropEffects.Move))
                {
                    // no change, exit
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }
                // find insertion point
                Int32 destIndex = viewModel.Bucket.Count;
                // destIndex starts at the end of the bucket and becomes the index of the graphic
                // under the cursor, so the drop lands before that graphic.
                if (destinationTemp.DataContext is Graphic)
                    destIndex = viewModel.Bucket.IndexOf((Graphic)destinationTemp.DataContext);

                // A move within one list removes the originals first, and each removed item that
                // sat before the target shifts the target down by one. Example: in A,B,C,D,
                // dragging A onto D gives destIndex 3, removing A makes it 2, and the result is
                // B,C,A,D.
                if (sourceList == destinationList)
                {
                    foreach (Graphic graphic in droppedGraphics)
                    {
                        Int32 removedIndex = viewModel.Bucket.IndexOf(graphic);
                        if (removedIndex >= 0 && removedIndex < destIndex)
                            destIndex--;
                        viewModel.Bucket.Remove(graphic);
                    }

                    // Reporting None tells DragGraphic not to remove the graphics again, because
                    // they have already been moved here.
                    e.Effects = DragDropEffects.None;
                }

                // Inserting in reverse at one fixed index keeps the dropped graphics in their
                // original order; each one takes the group of the target item.
                foreach (Graphic x in droppedGraphics.Reverse())
                {
                    if (destinationTemp.DataContext is Graphic)
                        x.Group = (destinationTemp.DataContext as Graphic).Group;

                    viewModel.Bucket.Insert(destIndex, x);
                    destinationList.SelectedItems.Add(x);
                }
            }

            // update selection
            destinationList.SelectedItems.Clear();
            // Rebuilt after the clear so that only the dropped graphics end up selected.
            foreach (Graphic gf in droppedGraphics)
                destinationList.SelectedItems.Add(gf);

            e.Handled = true;
        }

        private static Lanrilin.Framework.Logging.Logger Log
        {
            get { return Lanrilin.Framework.Logging.Logger.Get("Controls"); }
        }

        /// <summary>
        /// Returns the element itself or its nearest visual ancestor whose runtime type is exactly
        /// T, so derived types do not match; returns null once the root has been passed.
        /// </summary>
        private static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            do
            {
                if (current.GetType() == typeof(T))
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }

        /// <summary>
        /// Starts a drag while the left button is held over an item. DoDragDrop blocks until the
        /// drop finishes. Graphics are removed from this bucket only when the returned effect
        /// includes Move.
        /// </summary>
        private void DragGraphic(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                    return;

                // Mouse movement while a context menu or submenu is open must not start a drag.
                if (_bContextMenuIsOpen)
                    return;

                // get ListBoxItem
                var temp = FindAnchestor<ListBoxItem>((DependencyObject)e.OriginalSource);
                if (temp == null) return;

                // Captured before the drag, because the drop target may change the selection.
                var droppedGraphics = m_listBox.SelectedItems.Cast<Graphic>().ToArray();
                
                // drag from ListBox
                var effects = DragDropEffects.Copy;
                // Move is offered only when this list is backed by a bucket view model, because a
                // move has to remove the graphics from its Bucket.
                if (DataContext is BucketBoxViewModel)
                    effects |= DragDropEffects.Move;

                effects = DragDrop.DoDragDrop(this.m_listBox, this.m_listBox, effects);
                System.Windows.Data.CollectionViewSource.GetDefaultView(m_listBox.ItemsSource).Refresh(); // refresh the view so groups visually update

                // A copy, a cancelled drag, or a same-list move (which DropGraphic reports as
                // None) leaves this bucket unchanged.
                if (!effects.HasFlag(DragDropEffects.Move))
                    return;

                var viewModel = (BucketBoxViewModel) DataContext;
                foreach (var graphic in droppedGraphics)
                    viewModel.Bucket.Remove(graphic);
            }
            catch (System.Runtime.InteropServices.COMException)
            { // probably an "Invalid attempt to bind a BitmapImage with a [some memory address]..." thrown by WPF
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception in DragGraphic: {0}", ex);
            }

        }

        /// <summary>
        /// The first click on an unfocused list only gives it focus. Later single clicks clear the
        /// selection and raise BucketSingleClick.
        /// </summary>
        private void ListBoxMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!ListBox.IsFocused)
            {
                ListBox.Focus();
                return;
            }

            if (e.ClickCount == 1)
            {
                // only invoke this once
                ListBox.SelectedItems.Clear();
                if (BucketSingleClick != null)
                    BucketSingleClick(this, new EventArgs());
            }
        }

        /// <summary>
        /// A plain click replaces the selection, while Shift or Ctrl adds the clicked item to it. A
        /// second click raises only GraphicDoubleClick.
        /// </summary>
        private void ListBoxItemMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1)
            {
                if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift) &&
                    !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                    ListBox.SelectedItems.Clear();

                var lbi = FindAnchestor<ListBoxItem>((DependencyObject)e.OriginalSource);

                if (lbi == null)
                    return;

                if (!lbi.IsSelected)
                    lbi.IsSelected = true;

                if (GraphicSingleClick != null)
                    GraphicSingleClick(this, new EventArgs());
            }
            if (e.ClickCount == 2)
            {
                if (GraphicDoubleClick != null)
                    GraphicDoubleClick(this, new EventArgs());
            }
        }

        private void CutCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Cut needs at least one selected graphic; Copy and Delete use the same rule.
            e.CanExecute = ListBox.SelectedItems != null && ListBox.SelectedItems.Count >= 1;
        }

        private void CopyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ListBox.SelectedItems != null && ListBox.SelectedItems.Count >= 1;
        }

        private void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Paste is enabled for the private format, or for Unicode text that starts with a
            // Bucket element and declares the Core data-contract namespace. Otherwise CanExecute
            // keeps its default of false.
            if (Clipboard.ContainsData(DATAFORMAT))
                e.CanExecute = true;
            else if (Clipboard.ContainsData(DataFormats.UnicodeText))
            {
                var data = Clipboard.GetText();
                e.CanExecute = data.StartsWith("<Bucket ") && data.Contains("xmlns=\"http://schemas.datacontract.org/2004/07/Lanrilin.Magma.Playout.Core\"");
            }
        }

        private void DeleteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ListBox.SelectedItems != null && ListBox.SelectedItems.Count >= 1;
        }

        private void SelectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Select all is enabled while the bucket holds at least one graphic.
            e.CanExecute = (DataContext as BucketBoxViewModel).Bucket.Count > 0;
        }

        private void RundownItemMoveUpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Moving up needs exactly one selected item that is not the first displayed row.
            if (ListBox.SelectedItems == null || ListBox.SelectedItems.Count != 1)
            {
                e.CanExecute = false;
                return;
            }
            if (ListBox.SelectedIndex == 0)
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }

        private void RundownItemMoveDownCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Moving down needs exactly one selected item that is not the last displayed row.
            if (ListBox.SelectedItems == null || ListBox.SelectedItems.Count != 1)
            {
                e.CanExecute = false;
                return;
            }
            if (ListBox.SelectedIndex == ListBox.Items.Count - 1)
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }

        private void CutExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Cut is a copy followed by a delete, so it goes through the delete confirmation.
            // Answering No leaves the graphics both on the clipboard and in the bucket.
            CopyExecuted(sender, e);
            DeleteExecuted(sender, e);
        }

        /// <summary>
        /// Wraps the selected graphics in a new Bucket and serializes it. The same string goes on
        /// the clipboard under the private format and as Unicode text, and PasteCanExecute accepts
        /// both.
        /// </summary>
        private void CopyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var bucket = new Lanrilin.Magma.Playout.Core.Bucket();
            foreach (Graphic graphic in ListBox.SelectedItems)
                bucket.Add(graphic);

            var serialized = Serialization.Serialize(bucket).ToString();

            var obj = new DataObject();
            obj.SetData(DATAFORMAT, serialized);
            obj.SetData(DataFormats.UnicodeText, serialized);
            Clipboard.SetDataObject(obj);
        }

        /// <summary>
        /// Reads the private format and falls back to plain text, then deserializes a Bucket. Its
        /// graphics are inserted at the index of the single selected graphic, ahead of it, or
        /// appended. Any failure, including a clipboard error, is logged as a warning.
        /// </summary>
        private void PasteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (Clipboard.ContainsData(DATAFORMAT) || Clipboard.ContainsData(DataFormats.UnicodeText))
                {
                    string data = Clipboard.GetData(DATAFORMAT) as string;
                    if (string.IsNullOrEmpty(data))
                    {
                        data = Clipboard.GetText();
                    }

                    var bucket = Serialization.Create<Lanrilin.Magma.Playout.Core.Bucket>(new MemoryStream(Encoding.UTF8.GetBytes(data)));

                    var viewModel = (DataContext as BucketBoxViewModel);
                    var targetBucket = viewModel.Bucket;
                    // With zero or several graphics selected, pasteIndex is -1 and the graphics
                    // are appended.
                    var selectedGraphic = ListBox.SelectedItems.Count == 1 ? ListBox.SelectedItems[0] as Graphic : null;
                    var pasteIndex = selectedGraphic != null ? targetBucket.IndexOf(selectedGraphic) : -1;

                    ListBox.SelectedItems.Clear();
                    foreach (var graphic in bucket)
                    {
                        var oldName = graphic.Name;
                        var nCopies = 1;
                        // Renames until no graphic in the target bucket has the same name.
                        // Example: pasting "Logo" when "Logo" and "Copy of Logo" exist tries "Copy
                        // of Logo" and then settles on "Copy 2 of Logo".
                        while (targetBucket.Any(g => g.Name == graphic.Name))
                        {
                            if (nCopies == 1)
                                graphic.Name = "Copy of " + oldName;
                            else
                                graphic.Name = string.Format("Copy {0} of {1}", nCopies, oldName);
                            ++nCopies;
                        }

                        graphic.NavigationData = graphic.NavigationData.Clone() as ICloneable;

                        if (pasteIndex != -1)
                        {
                            viewModel.Bucket.Insert(pasteIndex, graphic);
                            // Advancing the index keeps the pasted graphics in clipboard order.
                            ++pasteIndex;
                        }
                        else
                            viewModel.Bucket.Add(graphic);

                        ListBox.SelectedItems.Add(graphic);

                    }
                }
            }
            catch (Exception ex)
            { // Clipboard.GetData(DATAFORMAT) is throwing a COMException: "Requested Clipboard operation did not succeed."
                Log.WriteWarning("Paste on BucketBox exception: {0}", ex);
            }
        }

        /// <summary>
        /// Snapshots the selection and asks for confirmation; the message names one graphic or
        /// gives the count, for example "these 3 graphics". Graphics are removed only on Yes.
        /// </summary>
        private void DeleteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var graphicsToRemove = ListBox.SelectedItems.Cast<Graphic>().ToArray();

            var result = System.Windows.MessageBox.Show(
                "Are you sure you want to permanently delete " + (graphicsToRemove.Count() == 1 ? "this graphic?" : " these " + graphicsToRemove.Count().ToString() + " graphics?"), "Delete " + (graphicsToRemove.Count() == 1 ? "Graphic" : "Multiple Graphics"), MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                foreach (var graphic in graphicsToRemove)
                    (DataContext as BucketBoxViewModel).Bucket.Remove(graphic);
            }
        }

        private void SelectAllExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ListBox.SelectAll();
        }

        private void RundownItemMoveUpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Log.WriteInfo("RundownItemMoveUpExecuted");
            RundownItemMove(-1);
        }

        private void RundownItemMoveDownExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Log.WriteInfo("RundownItemMoveDownExecuted");
            RundownItemMove(1);
        }

        /// <summary>
        /// Moves the selected graphic one row in display order (upDown is -1 or +1). The target is
        /// looked up in the displayed Items, which can be grouped and differ from Bucket order, and
        /// is then mapped back to its bucket index. Crossing into another group reassigns the group
        /// and shifts the insert index by one toward the original position. Within the same group
        /// the graphic takes the target's index.
        /// </summary>
        private void RundownItemMove(Int32 upDown)
        {
            var droppedGraphics = ListBox.SelectedItems.Cast<Graphic>().ToArray();

            var viewModel = (BucketBoxViewModel)DataContext;

            var dropped = droppedGraphics[0];
            var droppedIndex = viewModel.Bucket.IndexOf(dropped);
            var destinationIndex = ListBox.SelectedIndex + upDown;

            // Rows outside the bucket do nothing; the can-execute handlers disable the command at
            // the first and last rows.
            if (destinationIndex <0 || destinationIndex >= viewModel.Bucket.Count)
                return;

            Graphic destInBucket = (Graphic)this.ListBox.Items[destinationIndex];
            Int32 destinationBucketIndex = viewModel.Bucket.IndexOf(destInBucket);
            // The target's bucket index and group are read before removal, so the index refers to
            // the bucket as it was.
            String destinationGroup = viewModel.Bucket[destinationBucketIndex].Group;
            foreach (Graphic graphic in droppedGraphics)
                viewModel.Bucket.Remove(graphic);

            foreach (Graphic graphic in droppedGraphics.Reverse())
            {
                if (graphic.Group != destinationGroup)
                {
                    graphic.Group = destinationGroup;
                    if (destinationBucketIndex < droppedIndex)
                        viewModel.Bucket.Insert(destinationBucketIndex + 1, graphic);
                    else
                        viewModel.Bucket.Insert(destinationBucketIndex - 1, graphic);
                }
                else
                    viewModel.Bucket.Insert(destinationBucketIndex, graphic);
            }

            // update selection
            ListBox.SelectedItems.Clear();
            foreach (Graphic gf in droppedGraphics)
                ListBox.SelectedItems.Add(gf);

            // Updating layout first makes sure a container exists for the selected item before it
            // is focused.
            ListBox.UpdateLayout();
            var i = (ListBoxItem)ListBox.ItemContainerGenerator.ContainerFromItem(ListBox.SelectedItem);
            i.Focus();
        }

        /// <summary>
        /// Marking the move handled stops it from routing further up to handlers such as the drag
        /// start.
        /// </summary>
        private void TextBoxMouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
        }

        private void TextBoxDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Sets the flag from the routed event name, so one handler serves both the opening and the
        /// closing event.
        /// </summary>
        private void ListboxContextMenuEvent(object sender, ContextMenuEventArgs e)
        {
            _bContextMenuIsOpen = e.RoutedEvent.Name.Contains("Opening");
        }

        /// <summary>
        /// A submenu opening while a menu is already open sets the reopen flag, so the matching
        /// close is skipped once.
        /// </summary>
        private void OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            if(_bContextMenuIsOpen)
                _bContextMenuJustReopened = true;

            _bContextMenuIsOpen = true;
        }
        /// <summary>
        /// Uses up a pending reopen first; otherwise the menu counts as closed and drags can start
        /// again.
        /// </summary>
        private void OnSubmenuClosed(object sender, RoutedEventArgs e)
        {
            if (_bContextMenuJustReopened)
            {
                _bContextMenuJustReopened = false;
                return;
            }

            _bContextMenuIsOpen = false;
        }
        /// <summary>
        /// Like the text box handlers, the drop is marked handled so it does not reach the list's
        /// drop handling.
        /// </summary>
        private void MultiSelectComboBoxDrop(object sender, DragEventArgs e)
        {
          e.Handled = true;
        }

        private void MultiSelectComboBoxMouseMove(object sender, MouseEventArgs e)
        {
          e.Handled = true;
        }

      /// <summary>
      /// When a call-up code editor loses focus, its text, or 1000 if the text is not an unsigned
      /// number, is passed to CheckAndGenerateCallUpCode. If the result differs, the user may
      /// accept it; declining marks the focus change handled so focus stays in the editor.
      /// </summary>
      private void CallUpCodeEditViewPreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
      {
        var control = sender as CallUpCodeEditView;
        var graphic = control.DataContext as Core.Graphic;
        BucketBoxViewModel viewModel = (BucketBoxViewModel)DataContext;
        uint result;
        if (!UInt32.TryParse(control.Text, out result)) result = 1000;// default start to 1000 because one would to get 40 grafx (1000-1040) for the first copy in a page referenced by codes 1000-1999
        String actual = viewModel.CheckAndGenerateCallUpCode(graphic, result);

        // The texts also differ when the input was not a plain number, for example "0100" becomes
        // "100" and "abc" becomes "1000".
        if(actual != control.Text)
        {
          if (System.Windows.MessageBox.Show("Your call-up code already exists, set to " + actual + " instead?", "Lanrilin Magma Playout", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
          {
            control.Text = actual;
          }
          else
          {
            e.Handled = true;
          }
        }
      }

      /// <summary>
      /// Passes the first selected graphic to the ShowDataNavigation command, targeted at the
      /// application's main window.
      /// </summary>
      private void GraphicItemSingleClick(object sender, EventArgs e)
      {
          // show Graphic Navigation data on single click
          if (this.ListBox.SelectedItems.Count > 0)
          {
              var graphic = this.ListBox.SelectedItems[0] as Graphic;
              Lanrilin.Magma.Playout.Controls.Commands.ShowDataNavigation.Execute(graphic, Application.Current.MainWindow);
          }
      }

      #endregion 
    }
}
