/*
 * Launches ViewWelcomeMessage.exe from the application folder when the window loads, reports a
 * failure in a message box, then closes.
 */
using System;
using System.Linq;
using System.Windows;
 
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Start
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        public Window1()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Built from the base directory, not the working directory, so a shortcut started
            // elsewhere still finds the executable.
            string exePath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, @"ViewWelcomeMessage.exe");
            try
            {
                Process.Start(exePath);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to start the TimeBreak Control Panel. Please start it again from the start menu", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Reached on success and failure alike, and the launched process is not waited on.
            this.Close();
        }
    }
}
