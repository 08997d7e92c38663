using System.Windows;
using System.Windows.Controls;

namespace ViewWelcomeMessage
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// App
        /// ====
        /// This is the main application object. It starts up with the welcome window.
        /// </summary>
        public App()
            : base()
        {
            // Nothing else to set up here; the welcome window opens through StartupUri in
            // App.xaml.
            return;
        }//EndConstructor App

    }//EndClass App
}//EndNameSpace ViewWelcomeMessage
