/*
 * A drop-down of checkboxes for picking several strings from ItemsSource, plus an "All" entry.
 * Setting ItemsSource rebuilds the private node list as "All" followed by one node per item, then
 * marks the current SelectedItems. Setting SelectedItems marks the nodes and rebuilds Text. A
 * checkbox click collects the ticked titles into a new SelectedItems list, which runs that same
 * callback again. Selected values that ItemsSource lacks are appended as unavailable nodes, so
 * they still show and stay selected. Text is "All", a comma-joined list, or DefaultText when
 * nothing is picked.
 */
using Lanrilin.Magma.Playout.Controls.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Lanrilin.Magma.Playout.Controls.BucketBox
{
    /// <summary>
    /// Interaction logic for MultiSelectComboBox.xaml
    /// </summary>
    /// <remarks>
    ///     The node list contains all items of the ItemSource list. Each node has the property IsAvailable to indicate
    ///     whether it is still available as a choice. This is required in the Tag Edit Mode, as the Graphic might have
    ///     some Tags that are not contained in this ComboBox. Note that the ItemSource list contains only the available
    ///     tags as per Rundown standards.
    /// </remarks>
    public partial class MultiSelectComboBox : UserControl
    {
        #region DependencyProperties

        /// <summary>
        /// Callbacks fire only when a different list is assigned; adding to the existing list in
        /// place does not rebuild the nodes.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(List<string>), typeof(MultiSelectComboBox), new FrameworkPropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// A newly assigned list runs OnSelectedItemsChanged. SetSelectedItems relies on this to
        /// refresh the nodes and Text after each click.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
           DependencyProperty.Register("SelectedItems", typeof(List<string>), typeof(MultiSelectComboBox), new FrameworkPropertyMetadata(null, OnSelectedItemsChanged));

        /// <summary>
        /// Computed by SetText from the ticked nodes. It is left unset by user typing in this code.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(MultiSelectComboBox), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Shown in Text whenever SetText ends up with an empty string.
        /// </summary>
        public static readonly DependencyProperty DefaultTextProperty =
            DependencyProperty.Register("DefaultText", typeof(string), typeof(MultiSelectComboBox), new UIPropertyMetadata(string.Empty));

        #endregion



        #region ObservableCollection
        /// <summary>
        /// Bound to MultiSelectCombo. Order: "All" (only when ItemsSource is non-empty), then the
        /// ItemsSource items, then unavailable selected values.
        /// </summary>
        private ObservableCollection<Node> _nodeList;

        #endregion

        #region Class

        // Each node is an object that has the collection information as well as IsSelected.
        // The IsSelected value is used to store whether the collection is in the selected item list.
        public class Node : INotifyPropertyChanged
        {
            private string _title;
            private bool _isSelected;
            private bool _isAvailable;

            public Node(string title)
            {
                Title = title;
                // Nodes start available; only UpdateSelectedItemsFromItemSource marks one
                // unavailable.
                IsAvailable = true;
            }

            public string Title
            {
                get => _title;

                set
                {
                    _title = value;
                    NotifyPropertyChanged(nameof(Title));
                }
            }

            public bool IsSelected
            {
                get => _isSelected;

                set
                {
                    _isSelected = value;
                    NotifyPropertyChanged(nameof(IsSelected));
                }
            }

            public bool IsAvailable
            {
                get => _isAvailable;

                set
                {
                    _isAvailable = value;
                    NotifyPropertyChanged(nameof(IsAvailable));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void NotifyPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion


        public MultiSelectComboBox()
        {
            InitializeComponent();

            _nodeList = new ObservableCollection<Node>();
        }

        #region Event

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (MultiSelectComboBox)d;
            control.DisplayInControl();
        }

        /// <summary>
        /// Order matters: unknown values are first added as nodes so that SelectNodes can tick
        /// them, and Text is built from the final tick states.
        /// </summary>
        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (MultiSelectComboBox)d;

            control.UpdateSelectedItemsFromItemSource();
            control.SelectNodes();
            control.SetText();
        }

        #endregion
        #region Property

        public List<string> ItemsSource
        {
            get => (List<string>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public List<string> SelectedItems
        {
            get => (List<string>)GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string DefaultText
        {
            get => (string)GetValue(DefaultTextProperty);
            set => SetValue(DefaultTextProperty, value);
        }

        #endregion

        #region Display

        // Display the collections in the control.
        private void DisplayInControl()
        {
            // Clearing drops all tick states and unavailable nodes; they are rebuilt from
            // SelectedItems below.
            _nodeList.Clear();
            if (ItemsSource == null) { return; }

            if (ItemsSource.Count > 0)
            {
                _nodeList.Add(new Node("All"));
            }

            foreach (var nodeData in ItemsSource)
            {
                var newNode = new Node(nodeData);

                _nodeList.Add(newNode);
            }

            // Does nothing until SelectedItems has been set; the later SelectedItems callback then
            // fills in the ticks.
            UpdateSelectedItemsFromItemSource();

            MultiSelectCombo.ItemsSource = _nodeList;
        }

        private void UpdateSelectedItemsFromItemSource()
        {
            if (ItemsSource == null || SelectedItems == null)
            {
                return;
            }

            // Expands "All" in place in the caller's list. Example: ItemsSource [A,B,C] with
            // SelectedItems [All,B] becomes [All,B,A,C]. "All" itself stays and ticks the All
            // node.
            if(SelectedItems.Contains("All"))
            {
                // workaround for running graphics - selecting all values is not enough as we need the separate items 
                SelectedItems.AddRange(ItemsSource.Where(item => !SelectedItems.Contains(item)));
            }

            foreach (var selectedItem in SelectedItems)
            {

                // The match is case-sensitive, so "tag" and "Tag" count as different items.
                var itemFound = _nodeList.FirstOrDefault(aNode => string.Equals(aNode.Title, selectedItem, StringComparison.InvariantCulture));

                // A later pass finds this node by title and ticks it, so a value is added only
                // once even if this method runs twice.
                if (itemFound == null)
                {
                    // this item is not available as per settings/standards, as it has been set
                    var node = new Node(selectedItem);
                    node.IsAvailable = false;

                    _nodeList.Add(node);
                }
                else
                {
                    itemFound.IsSelected = true;
                }
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var cb = (CheckBox)sender;

            if (cb.Content.ToString() == "All")
            {
                
                // Ticking or unticking All changes only available nodes; unavailable selected
                // values keep their state.
                foreach (var node in _nodeList.Where(node => node.IsAvailable))
                {
                    node.IsSelected = cb.IsChecked.Value;
                }
            }
            else
            {

                // Unticking any item clears All. Ticking the last item sets All later, when
                // SelectNodes runs from the SelectedItems callback.
                if (_nodeList.Any(node => !node.IsSelected))
                {
                    _nodeList.FirstOrDefault(i => i.Title == "All").IsSelected = false; // remove the tick mark from All
                }
            }

            SetSelectedItems();
        }

        #endregion



        #region Helper Methods

        private void SetSelectedItems()
        {
            if (SelectedItems != null)
            {
                // Empties the old list in place before it is replaced, so anything else holding
                // that list sees it cleared.
                SelectedItems.Clear();
            }

            var list = new List<string>();

            foreach (var node in _nodeList)
            {
                // Ticked unavailable nodes are kept, so values outside ItemsSource survive a
                // click.
                if (node.IsSelected && node.Title != "All" && ItemsSource.Count > 0)
                {
                    list.Add(node.Title);
                }
            }

            // A new list reference makes OnSelectedItemsChanged run, which re-ticks nodes and
            // rebuilds Text.
            SelectedItems = list;
        }

        private void SetText()
        {
            if (SelectedItems != null)
            {
                var sb = new StringBuilder();

                // A ticked All node replaces everything with "All". Otherwise titles are joined in
                // node order, e.g. B and C ticked gives "B,C," and then the trim gives "B,C".
                foreach (var node in _nodeList)
                {
                    if (node.IsSelected && node.Title == "All")
                    {
                        sb = new StringBuilder();
                        sb.Append("All");
                        break;
                    }

                    if (node.IsSelected && node.Title != "All")
                    {
                        sb.Append(node.Title);
                        sb.Append(',');
                    }

                }
                Text = sb.ToString().TrimEnd(new char[] { ',' });
            }

            // set DefaultText if nothing else selected
            if (string.IsNullOrEmpty(Text))
            {
                Text = DefaultText;
            }
        }

        /// <summary>
        /// check if node is of generic title.
        /// </summary>
        /// <returns>true if node is not null and has the specified title</returns>
        private static bool IsNodeOfTitle(Node node, string title)
        {
            if (node == null)
                return false;
            return string.Equals(node.Title, title, StringComparison.InvariantCulture);
        }

        private void SelectNodes()
        {

            if (SelectedItems == null)
            {
                return;
            }

            // SelectNode sets each node's tick as a side effect and returns it, with All always
            // counted as true. Example: nodes All,A,B with SelectedItems [A] gives 2 of 3, so All
            // is unticked.
            bool isAllSelected = _nodeList.CountIf(node => SelectNode(node)) == _nodeList.Count;

            // also select All node if all items have been selected
            var allNode = _nodeList.FirstOrDefault(node => IsNodeOfTitle(node, "All"));
            if (allNode != null)
            {
                allNode.IsSelected = isAllSelected;
            }
        }

        private bool SelectNode(Node node)
        {
            // All is left unchanged and counts as selected, so that only the real items decide
            // isAllSelected.
            if (IsNodeOfTitle(node, "All"))
                return true;

            // A node is ticked exactly when some entry in SelectedItems equals its title.
            node.IsSelected = SelectedItems.Find(item => IsNodeOfTitle(node, item)) != null;
            return node.IsSelected;
        }
        #endregion
    }
}
