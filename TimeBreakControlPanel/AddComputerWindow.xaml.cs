/*
 * Dialog for typing a host name or picking one from a list of other hosts. SetOtherHosts binds the
 * candidates as the DataContext for the list. A single click copies an item into the text box, and
 * a double click copies it and closes with DialogResult true. GetNewHost then returns the text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace TimeBreakControlPanel
{
    /// <summary>
    /// Interaction logic for AddComputerWindow.xaml
    /// </summary>
    public partial class AddComputerWindow : Window
    {
        public AddComputerWindow()
        {
            InitializeComponent();
        }

        public void SetOtherHosts(IEnumerable<string> other)
        {
            this.DataContext = other;
            
            // With an empty sequence, the list keeps the visibility set in XAML and only the label
            // text changes.
            if (other.Any())
            {
                HostListBox.Visibility = System.Windows.Visibility.Visible;
                LoadingLabel.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                LoadingLabel.Content = "No local computers found.";
            }
        }

        public string GetNewHost()
        {
            return HostNameTextBox.Text;
        }

      

        private void HostListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var listbox = sender as ListBox;
            // ContainerFromElement walks up from the clicked element to the ListBoxItem holding
            // it, so a click on empty space gives null and leaves the text unchanged.
            ListBoxItem itemUnderMouse = ItemsControl.ContainerFromElement(listbox, e.OriginalSource as DependencyObject) as ListBoxItem;

            if (itemUnderMouse != null)
            {
                HostNameTextBox.Text = (string)itemUnderMouse.Content;
            }
        }

        private void MasterButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void HostListBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var listbox = sender as ListBox;
            ListBoxItem itemUnderMouse = ItemsControl.ContainerFromElement(listbox, e.OriginalSource as DependencyObject) as ListBoxItem;

            if (itemUnderMouse != null)
            {
                HostNameTextBox.Text = (string)itemUnderMouse.Content;
            }
            // The dialog closes even when the double click missed every item, keeping whatever
            // text was already typed.
            this.DialogResult = true;
        }
    }
}
