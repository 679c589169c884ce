// Stands in for AvalonDock's layout model (Xceed.Wpf.AvalonDock.Layout; not served by the NuGet registry): a
// root holding panels, panels holding panels and panes side by side or one above the other, panes holding
// anchorable contents. Any change of the model is shown at once by the docking manager that holds the root.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    public abstract class LayoutElement
    {
        public LayoutElement Parent { get; internal set; }

        internal virtual IEnumerable<LayoutElement> Elements => Enumerable.Empty<LayoutElement>();

        internal DockingManager Manager
        {
            get
            {
                var element = this;
                while (element.Parent != null)
                    element = element.Parent;
                return (element as LayoutRoot)?.ManagerOfRoot;
            }
        }

        protected void OnLayoutChanged()
        {
            Manager?.Refresh();
        }
    }

    public abstract class LayoutGroup<T> : LayoutElement where T : LayoutElement
    {
        protected LayoutGroup()
        {
            Children.CollectionChanged += ChildrenCollectionChanged;
        }

        public ObservableCollection<T> Children { get; } = new ObservableCollection<T>();

        internal override IEnumerable<LayoutElement> Elements => Children;

        private void ChildrenCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in e.OldItems?.Cast<LayoutElement>() ?? Enumerable.Empty<LayoutElement>())
                item.Parent = null;
            foreach (var item in e.NewItems?.Cast<LayoutElement>() ?? Enumerable.Empty<LayoutElement>())
                item.Parent = this;
            OnLayoutChanged();
        }
    }

    [ContentProperty("RootPanel")]
    public class LayoutRoot : LayoutElement
    {
        private LayoutPanel _rootPanel;

        internal DockingManager ManagerOfRoot { get; set; }

        public LayoutPanel RootPanel
        {
            get => _rootPanel;
            set
            {
                _rootPanel = value;
                if (value != null)
                    value.Parent = this;
                OnLayoutChanged();
            }
        }

        internal override IEnumerable<LayoutElement> Elements => _rootPanel == null ? Enumerable.Empty<LayoutElement>() : new LayoutElement[] { _rootPanel };
    }

    [ContentProperty("Children")]
    public class LayoutPanel : LayoutGroup<LayoutElement>
    {
        private Orientation _orientation;

        public Orientation Orientation
        {
            get => _orientation;
            set { _orientation = value; OnLayoutChanged(); }
        }
    }

    [ContentProperty("Children")]
    public class LayoutAnchorablePane : LayoutGroup<LayoutAnchorable>
    {
        private int _selectedContentIndex;

        public int SelectedContentIndex
        {
            get => _selectedContentIndex;
            set { _selectedContentIndex = value; OnLayoutChanged(); }
        }

        // The tab the operator picks is remembered without redrawing the layout.
        internal void Select(LayoutAnchorable anchorable)
        {
            _selectedContentIndex = Children.IndexOf(anchorable);
        }
    }

    [ContentProperty("Content")]
    public abstract class LayoutContent : LayoutElement
    {
        private string _title;
        private object _content;

        public string ContentId { get; set; }

        public string Title
        {
            get => _title;
            set { _title = value; Manager?.RefreshTitle(this); }
        }

        public object Content
        {
            get => _content;
            set { _content = value; OnLayoutChanged(); }
        }
    }

    public class LayoutAnchorable : LayoutContent
    {
        private bool _isVisible = true;

        public bool CanAutoHide { get; set; }

        public bool IsVisible
        {
            get => _isVisible;
            set { _isVisible = value; OnLayoutChanged(); }
        }

        public void Hide(bool cancelable = true)
        {
            IsVisible = false;
        }

        public void Show()
        {
            IsVisible = true;
        }

        // Takes the anchorable out of the layout.
        public void Close()
        {
            (Parent as LayoutAnchorablePane)?.Children.Remove(this);
        }
    }

    public static class LayoutExtensions
    {
        public static IEnumerable<LayoutElement> Descendents(this LayoutElement element)
        {
            foreach (var child in element.Elements)
            {
                yield return child;
                foreach (var descendent in child.Descendents())
                    yield return descendent;
            }
        }
    }
}
