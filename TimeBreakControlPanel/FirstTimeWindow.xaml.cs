/*
 * Window whose only code-behind logic brings itself to the front once it has loaded.
 */
using System.Windows;
using System.Windows.Controls;


namespace TimeBreakControlPanel
{
    /// <summary>
    /// Interaction logic for FirstTimeWindow.xaml
    /// </summary>
    public partial class FirstTimeWindow : Window
    {

        public FirstTimeWindow()
        {
            InitializeComponent();
            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Restores the window, pins it on top and activates it, then sets the state and
            // Topmost again after Activate.
            this.WindowState = System.Windows.WindowState.Normal;
            this.Topmost = true;
            this.Activate();
            this.WindowState = System.Windows.WindowState.Normal;
            this.Topmost = true;
        }
        

       
    }
}
