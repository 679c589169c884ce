// Stands in for AvalonDock's DockingManager (not served by the NuGet registry): shows its layout, panels as rows
// or columns of equal share, each pane as tabs of its visible anchorables (Title as header, Content as page).
// Panes with nothing visible take no room. Panes cannot be dragged, floated or auto-hidden.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    [ContentProperty("Layout")]
    public class DockingManager : ContentControl
    {
        private readonly List<TabItem> _pages = new List<TabItem>();
        private LayoutRoot _layout;

        public LayoutRoot Layout
        {
            get => _layout;
            set
            {
                if (_layout != null)
                    _layout.ManagerOfRoot = null;
                _layout = value;
                if (_layout != null)
                    _layout.ManagerOfRoot = this;
                Refresh();
            }
        }

        internal void Refresh()
        {
            // A content can stand in one page only: the old pages let theirs go first.
            foreach (var page in _pages)
                page.Content = null;
            _pages.Clear();
            Content = _layout?.RootPanel == null ? null : Build(_layout.RootPanel);
        }

        internal void RefreshTitle(LayoutContent content)
        {
            foreach (var page in _pages.Where(page => page.Tag == content))
                page.Header = content.Title;
        }

        private UIElement Build(LayoutElement element)
        {
            if (element is LayoutAnchorablePane pane)
                return BuildPane(pane);

            var panel = (LayoutPanel)element;
            var grid = new Grid();
            foreach (var part in panel.Children.Select(Build).Where(part => part != null))
            {
                if (panel.Orientation == Orientation.Horizontal)
                {
                    Grid.SetColumn(part, grid.ColumnDefinitions.Count);
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                }
                else
                {
                    Grid.SetRow(part, grid.RowDefinitions.Count);
                    grid.RowDefinitions.Add(new RowDefinition());
                }
                grid.Children.Add(part);
            }
            return grid.Children.Count == 0 ? null : grid;
        }

        private UIElement BuildPane(LayoutAnchorablePane pane)
        {
            var tabs = new TabControl();
            foreach (var anchorable in pane.Children.Where(a => a.IsVisible))
            {
                var page = new TabItem { Header = anchorable.Title, Content = anchorable.Content, Tag = anchorable };
                _pages.Add(page);
                tabs.Items.Add(page);
                if (pane.Children.IndexOf(anchorable) == pane.SelectedContentIndex)
                    tabs.SelectedItem = page;
            }
            if (tabs.Items.Count == 0)
                return null;

            tabs.SelectionChanged += (sender, e) =>
            {
                if (e.OriginalSource == tabs && tabs.SelectedItem is TabItem page)
                    pane.Select((LayoutAnchorable)page.Tag);
            };
            return tabs;
        }
    }
}
