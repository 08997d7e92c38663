/*
 * Shows a welcome window that forces itself to the foreground when loaded, and whose button
 * handler launches TimeBreakControlPanel.exe and then closes the window, or reports an error if
 * the launch throws.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Diagnostics;
using System.IO;

namespace ViewWelcomeMessage
{
    /// <summary>
    /// The main window class.
    /// </summary>
    public partial class Window1 : Window
    {
        //CONSTRUCTOR
        /// <summary>
        /// Window1
        /// ====
        /// Creates the main window.
        /// </summary>
        public Window1()
        {
            InitializeComponent();
        }//Constructor Window1

        #region HANDLERS

        #region HANDLERS.BUTTON

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The path is built from the application's base directory rather than the working
            // directory, so the control panel executable must sit beside this program.
            String exePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"TimeBreakControlPanel.exe");
            try
            {
                System.Diagnostics.Process.Start(exePath);
                // Reached only if Process.Start did not throw, so a failed launch leaves the
                // window open behind the error box.
                this.Close();
            }
            catch (Exception)
            {
                // Can't start the EXE.
                MessageBox.Show(@"Unable to start the TimeBreak Control Panel. Please start it again from the start menu", @"Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion HANDLERS.BUTTON

        #region HANDLERS.WINDOW
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            //Bring the window out of the background...
            this.Activate();
            // Restoring and pinning the window on top before activating again lets a minimized or
            // background window come forward.
            this.WindowState = System.Windows.WindowState.Normal;
            this.Topmost = true;
            this.Activate();
            if (this.IsVisible == false)
            {
                this.Show();
            }
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }
            this.Activate();
            this.Topmost = true;
            this.Focus();

            return;
        }
        #endregion HANDLERS.WINDOW

        #endregion HANDLERS

    }//Class Window1
}//EndNameSpace ViewWelcomeMessage
