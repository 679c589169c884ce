/*
 * Adapts a radio-style handler into a menu handler. It declares one parent menu entry with no
 * command or hotkey, then fills it with one checkable subitem per option. Each subitem carries its
 * option index in Tag. A click asks the handler to choose that index and moves the check mark only
 * if the handler accepts.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lanrilin.Magma.Playout.Controls.Plugin
{
	public class WpfRadioMenuHandlerAdapter : IWpfMenuHandler
	{
		private IWpfRadioMenuHandler m_RadioHandler;

		public WpfRadioMenuHandlerAdapter(IWpfRadioMenuHandler radioHandler)
		{
			m_RadioHandler = radioHandler;
		}

		public void Click(object sender, ExecutedRoutedEventArgs e)
		{
			// Do nothing: click is being handled subitems
		}

		public Tuple<string, string[], KeyGesture, bool, bool>[] GetMenuPaths()
		{
			return new Tuple<string, string[], KeyGesture, bool, bool>[]
				{
					new Tuple<string, string[], KeyGesture, bool, bool>
						(null, // No command will be associated with this
						m_RadioHandler.GetMenuPath(),
						null,
						false,
						false) // No hotkey needed at this level
				};
		}

		public void RegisterToEventsAndCreateSubItems(MenuItem menu)
		{
			string[] items = m_RadioHandler.GetRadioOptions();
			int currOption = m_RadioHandler.GetCurrentValue();

			for (int i = 0; i < items.Length; ++i)
			{
				MenuItem mi = new MenuItem();

				mi.Header = items[i];
				// Only the subitem whose index equals the current value is checked, and none is
				// checked if the value is outside the option range.
				mi.IsChecked = i == currOption;
				menu.Items.Add(mi);
				mi.Click += this.MiClick;
				// The index stored in Tag is what MiClick reads back and passes to Choose.
				mi.Tag = i;
			}
		}

		private void MiClick(object sender, System.Windows.RoutedEventArgs e)
		{
			MenuItem clickedItem = sender as MenuItem;

			if (clickedItem == null || clickedItem.Tag == null || !(clickedItem.Tag is int))
				return;

			// The parent is needed so that all sibling subitems can be unchecked below.
			MenuItem parentItem = clickedItem.Parent as MenuItem;
			if (parentItem == null)
				return;

			int choosenOpt = (int) clickedItem.Tag;

			// A refused choice leaves the check marks unchanged. For example, with options A, B
			// and C and B current, clicking C calls Choose(2), and only if that returns true do B
			// become unchecked and C checked.
			if (!m_RadioHandler.Choose(choosenOpt))
				return;

			foreach (MenuItem item in parentItem.Items)
				item.IsChecked = (item == clickedItem);
		}
	}
}
