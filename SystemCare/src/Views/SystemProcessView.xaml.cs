/*
 * Code-behind for a process list that sorts when a GridView column header is clicked. A click
 * picks a direction, sorts the default collection view of the list's items by that column's
 * binding path, and swaps in an arrow header template. The last header and direction are kept in
 * two fields, so OnTargetUpdated can reapply the same sort when the bound data refreshes.
 * Notifychanges relays property-change notifications through this control's own PropertyChanged
 * event.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using SystemCare.ViewModels;
using System.ComponentModel;
using System.Windows.Data;

namespace SystemCare.Views
{
    /// <summary>
    /// Interaction logic for SystemProcessView.xaml
    /// </summary>
    public partial class SystemProcessView : UserControl
    {
        public SystemProcessView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null until the first header click; OnTargetUpdated skips re-sorting while it is null.
        /// </summary>
        GridViewColumnHeader _lastHeaderClicked ;  // keeps track of last sorted header
        System.ComponentModel.ListSortDirection _lastDirection ; // direction of sort (ascending or descending)

        // event hanlder for header click - this is an easy way to trap header clicks, but it is obviously a little more hardwired than it needs to be
        private void ProcessListView_HeaderSelection(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            if (headerClicked != null)
            {
                // Padding is the filler header to the right of the last real column, so clicks
                // there are ignored.
                if (headerClicked.Role != GridViewColumnHeaderRole.Padding)
                {
                    System.ComponentModel.ListSortDirection direction;

                    // A newly clicked column always starts Descending, and a repeat click flips
                    // direction. Example: column A gives Descending, A again gives Ascending, then
                    // column B gives Descending and A's arrow is cleared.
                    if ((headerClicked != _lastHeaderClicked))
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        if (_lastDirection == ListSortDirection.Ascending)
                        {
                            direction = ListSortDirection.Descending;
                        }
                        else
                        {
                            direction = ListSortDirection.Ascending;
                        }
                    }

                    // Every sortable column must use a Binding as its DisplayMemberBinding; a
                    // column without one makes this line throw.
                    string sortBy = ((System.Windows.Data.Binding)headerClicked.Column.DisplayMemberBinding).Path.Path;
                    Sort(sortBy, direction);

                    if (direction == ListSortDirection.Ascending)
                    {
                        headerClicked.Column.HeaderTemplate =
                          Resources["HeaderTemplateArrowUp"] as DataTemplate;
                    }
                    else
                    {
                        headerClicked.Column.HeaderTemplate =
                          Resources["HeaderTemplateArrowDown"] as DataTemplate;
                    }

                    // Remove arrow from previously sorted header
                    if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
                    {
                        _lastHeaderClicked.Column.HeaderTemplate = null;
                    }

                    _lastHeaderClicked = headerClicked;
                    _lastDirection = direction;
                }
            }
        }

        private void Sort(string sortBy, ListSortDirection direction)
        {
            // The sort is applied to the default view of ItemsSource, so it acts on the view
            // shared by anything bound to that collection; clearing first keeps only one active
            // sort column.
            ICollectionView dataView = CollectionViewSource.GetDefaultView(ProcessListView.ItemsSource != null ? ProcessListView.ItemsSource : ProcessListView.Items);

            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }

        /// <summary>
        /// Re-raises the change under the same property name; a null name, which means all
        /// properties changed, is dropped.
        /// </summary>
        private void Notifychanges(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == null )
            {
                return;
            }

            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(e.PropertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnTargetUpdated(object sender, DataTransferEventArgs e)
        {
            // when the listview is refreshed, resort the incoming items by the last sorted column
            if (_lastHeaderClicked != null)
            {
                string sortBy = ((System.Windows.Data.Binding)_lastHeaderClicked.Column.DisplayMemberBinding).Path.Path;
                Sort(sortBy, _lastDirection);
            }
        }
    }
}
