/*
 * Code-behind for a registry list with the same click-to-sort GridView headers as the process
 * view, plus two additions: the column whose header is CHSPanel is left out of sorting, and column
 * headers cannot shrink below 30 units. The constructor also hooks the view model's
 * MessageBoxRequest, so each request raised there is shown by calling Show on its event args.
 * OnTargetUpdated is empty, so a refresh of the bound data does not reapply the last sort.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;
using SystemCare.ViewModels;
using System.Windows.Data;

namespace SystemCare.Views
{
    /// <summary>
    /// Interaction logic for SystemRegistryView.xaml
    /// </summary>
    public partial class SystemRegistryView : UserControl
    {
        public SystemRegistryView()
        {
            // DataContext must already be a SystemRegistryViewModel when InitializeComponent
            // returns, for example set in the XAML; otherwise the cast yields null and the
            // subscription throws.
            InitializeComponent();
            (DataContext as SystemRegistryViewModel).MessageBoxRequest += RegistryView_MessageBoxRequest;
        }

        private void RegistryView_MessageBoxRequest(object sender, SystemCare.ViewModels.MvvmMessageBoxEventArgs e)
        {
            e.Show();
        }

        GridViewColumnHeader _lastHeaderClicked ;  // keeps track of last sorted header
        System.ComponentModel.ListSortDirection _lastDirection ; // direction of sort (ascending or descending)

        // event hanlder for header click - this is an easy way to trap header clicks, but it is obviously a little more hardwired than it needs to be
        private void RegistryListView_HeaderSelection(object sender, RoutedEventArgs e)
        {
            var headerClicked = e.OriginalSource as GridViewColumnHeader;

            // The CHSPanel column returns before any state changes, so clicking it neither sorts
            // the list nor moves the arrow.
            if (headerClicked != null && headerClicked.Column != null && headerClicked.Column.Header == CHSPanel)
            {
                return;
            }

            if (headerClicked != null)
            {
                if (headerClicked.Role != GridViewColumnHeaderRole.Padding)
                {
                    System.ComponentModel.ListSortDirection direction;

                    // _lastDirection starts as Ascending, the enum default, but it is read only on
                    // a repeat click, so a first click still gives Descending.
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

                    // A column without a Binding as its DisplayMemberBinding makes this
                    // cast-and-read throw, so every sortable column needs one.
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

        private void HandleColumnHeaderSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            // Example: dragging a column to 12 wide sets Width back to 30; exactly 30 also takes
            // this branch and is written as 30 again.
            if (sizeChangedEventArgs.NewSize.Width <= 30)
            {
                sizeChangedEventArgs.Handled = true;
                // Keep the column at its minimum width
                ((GridViewColumnHeader)sender).Column.Width = 30;
            }
        }

        private void Sort(string sortBy, ListSortDirection direction)
        {
            // Clearing before adding leaves a single sort key, and Refresh reorders the items at
            // once.
            ICollectionView dataView = CollectionViewSource.GetDefaultView(RegistryListView.ItemsSource != null ? RegistryListView.ItemsSource : RegistryListView.Items);

            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }

        void OnTargetUpdated(object sender, DataTransferEventArgs e)
        {
        }
    }
}
