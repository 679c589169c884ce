/*
 * Code-behind for a list of graphics. Selected graphics can be dragged out as a copy, copied to
 * the clipboard as a serialized Bucket, or selected all at once through commands. Mouse clicks
 * raise single-click and double-click events. A flag set by the context menu handler stops a drag
 * from starting while the menu is open. A button inside an item raises AddToRundown with that
 * item's Graphic.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.Helpers;

namespace Lanrilin.Magma.Playout.Controls.Templates
{
	public partial class TemplatesView
	{
		/// <summary>
		/// Custom clipboard format name under which CopyExecuted stores the serialized Bucket.
		/// </summary>
		private static string DATAFORMAT = "Lanrilin.Magma.Playout.Controls.BucketBox";

		/// <summary>
		/// True between a context menu opening and closing, and read by DragGraphic to suppress
		/// dragging.
		/// </summary>
		private bool _bContextMenuIsOpen;

		public ListBox ListBox
		{
			get { return this.m_listBox; }
		}
		public event EventHandler<EventArgs> BucketSingleClick;
		public event EventHandler<EventArgs> GraphicSingleClick;
		public event EventHandler<EventArgs> GraphicDoubleClick;
		public event EventHandler<Graphic> AddToRundown;
		

		public TemplatesView()
		{
			InitializeComponent();
		}
        private static Logger Log
        {
            get { return Logger.Get("Controls"); }
        }
		/// <summary>
		/// Walks up the visual tree, starting with the given element itself, and returns the first
		/// element of type T, or null once the root is passed.
		/// </summary>
		private static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
		{
			do
			{
				if (current is T)
				{
					return (T)current;
				}
				current = VisualTreeHelper.GetParent(current);
			}
			while (current != null);
			return null;
		}

		#region Event Handlers
		private void DragGraphic(object sender, MouseEventArgs e)
		{
			try
			{
				if (e.LeftButton == MouseButtonState.Pressed && !_bContextMenuIsOpen)
				{
					// A press that started over empty list space, not over an item, starts no
					// drag.
					if (FindAnchestor<ListBoxItem>((DependencyObject)e.OriginalSource) == null)
					{
						return;
					}
					ListBox listBox = (ListBox)sender;
					Graphic[] selectedItems = listBox.SelectedItems.Cast<Graphic>().ToArray<Graphic>();
					DragDropEffects allowedEffects = DragDropEffects.Copy;

					// DoDragDrop blocks until the drop ends. It offers the ListBox itself as the
					// data and allows only Copy.
					allowedEffects = DragDrop.DoDragDrop(listBox, listBox, allowedEffects);                  
					// The default view is refreshed after the drop so that sorting and filtering
					// are applied again.
					CollectionViewSource.GetDefaultView(listBox.ItemsSource).Refresh();
				}
			}
			catch (COMException)
			{
				//silent
			}
			catch (Exception ex)
			{
                Log.WriteError("Exception in DragGraphic: {0}", ex);				
			}
		}
		private void ListBoxMouseDown(object sender, MouseButtonEventArgs e)
		{
			// When the list already has focus, a single click clears the selection and raises
			// BucketSingleClick; otherwise the click only gives the list focus.
			if (this.ListBox.IsFocused)
			{
				if (e.ClickCount == 1)
				{
					this.ListBox.SelectedItems.Clear();
					if (this.BucketSingleClick != null)
					{
						this.BucketSingleClick(this, new EventArgs());
					}
				}
			}
			else
			{
				this.ListBox.Focus();
			}
		}

		private void ListBoxItemMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A plain click replaces the selection. With Shift or Ctrl held the selection is kept,
			// so the clicked item is added to it.
			if (e.ClickCount == 1 && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift) && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
			{
				this.ListBox.SelectedItems.Clear();
			}
			if (e.ClickCount == 1)
			{
				ListBoxItem listBoxItem = FindAnchestor<ListBoxItem>((DependencyObject)e.OriginalSource);
				if (listBoxItem == null)
				{
					return;
				}
				if (!listBoxItem.IsSelected)
				{
					listBoxItem.IsSelected = true;
				}
				if (this.GraphicSingleClick != null)
				{
					this.GraphicSingleClick(this, new EventArgs());
				}
			}
			// A double click arrives as a ClickCount 1 press followed by a ClickCount 2 press, so
			// GraphicSingleClick fires before GraphicDoubleClick.
			if (this.GraphicDoubleClick != null && e.ClickCount == 2)
			{
				this.GraphicDoubleClick(this, new EventArgs());
			}
		}
		private void CopyCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = (this.ListBox.SelectedItems != null && this.ListBox.SelectedItems.Count >= 1);
		}
		private void SelectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Expects the DataContext to be a TemplatesViewModel, and enables the command only
			// when its Bucket is not empty.
			e.CanExecute = (this.DataContext as TemplatesViewModel).Bucket.Count > 0;
		}
		private void CopyExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			Bucket bucket = new Bucket();

			foreach (Graphic graphic in this.ListBox.SelectedItems)
			{
				bucket.Add(graphic);
			}
			// The same serialized text is stored under the custom format and as Unicode text, so
			// plain-text targets can paste it too.
			string text = Serialization.Serialize<Bucket>(bucket).ToString();
			DataObject dataObject = new DataObject();
			dataObject.SetData(TemplatesView.DATAFORMAT, text);
			dataObject.SetData(DataFormats.UnicodeText, text);
			Clipboard.SetDataObject(dataObject);
		}
		private void SelectAllExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			this.ListBox.SelectAll();
		}
		private void ListboxContextMenuEvent(object sender, ContextMenuEventArgs e)
		{
			// Handles both opening and closing. For example, "ContextMenuOpening" sets the flag to
			// true and "ContextMenuClosing" sets it to false.
			_bContextMenuIsOpen = e.RoutedEvent.Name.Contains("Opening");
		}

		private void AddToRundownClick(object sender, RoutedEventArgs e)
		{
			if (AddToRundown != null)
			{
				// The Graphic comes from the button's DataContext, and the event is still raised
				// with null when the sender is not a Button or its context is not a Graphic.
				AddToRundown.Invoke(this, (sender as Button)?.DataContext as Graphic);
			}
		}
		#endregion
	}
}
