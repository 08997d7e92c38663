/*
 * User control showing a NetworkSettings host list in a grid view. It counts row validation errors
 * so callers can check IsValid before saving. When the size or the items change, it stretches the
 * first column to fill the width left by the others. A row's delete button removes that host from
 * the bound NetworkSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TimeBreakControlPanel.OtherHostsSettings
{
    /// <summary>
    /// Interaction logic for HostList.xaml
    /// </summary>
    public partial class HostList : UserControl
    {
        int _numberOfErrors = 0;

        public HostList()
        {
            // The Items subscription comes after InitializeComponent, so HostListBox exists;
            // adding or removing hosts then resizes the columns.
            InitializeComponent();
            ((INotifyCollectionChanged)HostListBox.Items).CollectionChanged += delegate(object sender, NotifyCollectionChangedEventArgs e) { _resizeListView(); };
        }

        public bool IsValid()
        {
            return _numberOfErrors == 0;
        }

        private void ListViewError(object sender, System.Windows.Controls.ValidationErrorEventArgs e)
        {
            // Each Added event increments the count and each Removed event decrements it, so the
            // count returns to zero once every error is cleared.
            if (e.Action == ValidationErrorEventAction.Added)
            {
                _numberOfErrors++;
            }
            else
            {
                _numberOfErrors--;
            }
        }

        public static childItem FindVisualChild<childItem>(DependencyObject obj)
                where childItem : DependencyObject
        {
            // Depth-first search that tests each child before its descendants, returning the first
            // match in visual-tree order or null.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                if (child != null && child is childItem)
                {
                    return (childItem)child;
                }
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);

                    if (childOfChild != null)
                        return childOfChild;
                }
            }

            return null;
        }

        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _resizeListView();
        }

        private void _resizeListView()
        {
            ListView listView = HostListBox;
            GridView grid = listView.View as GridView;

            double newcolwidth = listView.ActualWidth;

            var scrollviewer = FindVisualChild<ScrollViewer>(listView);
            if (null != scrollviewer)
            {
                var visibility = scrollviewer.ComputedVerticalScrollBarVisibility;
                if (visibility == System.Windows.Visibility.Visible)
                {
                    newcolwidth -= SystemParameters.VerticalScrollBarWidth;
                }
            }

            // The loop starts at 1 so column 0 is excluded. For example, a 400-wide list with a
            // visible 17-wide scrollbar and other columns of 100 and 80 gives column 0 a width of
            // 203.
            for (int i = 1; i < grid.Columns.Count; i++)
            {
                newcolwidth -= grid.Columns[i].ActualWidth;
            }
            // A negative remainder leaves column 0 at its current width.
            if (newcolwidth >= 0)
            {
                grid.Columns[0].Width = newcolwidth;
            }
        }

        private void cmdDeleteUser_Clicked(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            // The button's DataContext is its row's Host, which is removed from the
            // NetworkSettings bound to this control.
            if (btn.DataContext is Host)
            {
                Host h = (Host)btn.DataContext;
                ((NetworkSettings)this.DataContext).Hosts.Remove(h);
            }
        }

    }
}
