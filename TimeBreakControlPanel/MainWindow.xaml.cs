/*
 * Main window of the control panel. It binds to a service status monitor, switches the TimeBreak
 * service on or off through a progress window, and opens the rule setup page and the local
 * documentation in a browser. When the window loads, and again after it renders, an empty stored
 * password hash brings up a modal password dialog. A start or stop builds a task list from the
 * monitor's current status and runs it, then refreshes the monitor and closes the progress window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading;
using ServiceControl;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;

namespace TimeBreakControlPanel
{
   using Common;
   using CommonConfig;

   /// <summary>
   /// Interaction logic for MainWindow.xaml
   /// </summary>
   public partial class MainWindow : Window
   {
      /// <summary>
      /// Also the window's DataContext, so XAML bindings read from it; _createTaskList picks start
      /// or stop from its CurrentStatus.
      /// </summary>
      private ServiceStatusMonitor _monitor = new ServiceStatusMonitor();

      public MainWindow ()
      {
         this.InitializeComponent ();

         this.DataContext = _monitor;
      }

      /// <summary>
      /// Only an empty-string hash counts as unset; ShowDialog blocks the caller until the dialog
      /// closes.
      /// </summary>
      private void _sjekkOmTomtPassord ()
      {
         string hashedPassord = DBCommunicationsSingleton.DbComm.GetNonPersistableSettings ().GetHashedPassord ();
         if ( hashedPassord == "" )
         {
            PassordVindu vindu = new PassordVindu ();
            vindu.DisableClose ();
            vindu.ShowDialog ();
         }
      }

      void EditNetworkSettings_Click ( object sender , RoutedEventArgs e )
      {
         EditNetworkSettingsWindow vindu = new EditNetworkSettingsWindow ();
         vindu.ShowDialog ();
      }

      private void Button_Click ( object sender , RoutedEventArgs ev )
      {
         PassordVindu vindu = new PassordVindu ();
         vindu.ShowDialog ();
      }
      
      private void StartStopService_Click ( object sender , RoutedEventArgs e )
      {
         ProgressWindow.TaskList taskList = this._createTaskList ();
         ProgressWindow.ProgressWindow window = new ProgressWindow.ProgressWindow ();
         window.DataContext = taskList;
         window.Show ();

         Action close = new Action ( window.Close );
         // Subscribed before Start so the completion event cannot be missed; Dispatcher.Invoke
         // runs Close on the window's thread wherever the event is raised.
         taskList.OnAllTasksDone += ( object s , EventArgs ev ) =>
         {
            Thread.Sleep ( 500 );
            _monitor.Update ();
            window.Dispatcher.Invoke ( close );
         };

         taskList.Start ();
      }
      
      
      private ProgressWindow.TaskList _createTaskList ()
      {
         ProgressWindow.TaskList taskList = new ProgressWindow.TaskList ();

         ServiceControl.Control.ServiceStatus status = _monitor.CurrentStatus;

         // Auto-start is false when a running service is about to be stopped and true in every
         // other state; it is set at once, before any task has run.
         bool autoStartupDesired = !(status == ServiceControl.Control.ServiceStatus.Running);
         ServiceControl.Control.SetAutoStartup ( autoStartupDesired );

         // Example: Running adds only the stop task; StartPending or ContinuePending add stop and
         // then start, a restart; Stopped and any other status add only start.
         if (
            status == ServiceControl.Control.ServiceStatus.Running ||
            status == ServiceControl.Control.ServiceStatus.StartPending ||
            status == ServiceControl.Control.ServiceStatus.ContinuePending
            )
         {
            taskList.AddTask ( "Stopping TimeBreak service" , new ProgressWindow.TaskInfo
            {
               TaskAction = () => ServiceControl.Control.StopService ( 2000 ) ,
               ErrorMessageOnException = ( e ) => "Error: Could not stop the TimeBreak service: " + e.Message + "." ,
               SkipRemainingTasksOnException = false ,
               SkipIfEarlierException = false
            } );
         }

         if ( status != ServiceControl.Control.ServiceStatus.Running )
         {
            taskList.AddTask ( "Starting TimeBreak service" , new ProgressWindow.TaskInfo
            {
               TaskAction = () => ServiceControl.Control.StartService ( 2000 ) ,
               ErrorMessageOnException = ( e ) => "Error: Could not start the TimeBreak service: " + e.Message + "." ,
               SkipRemainingTasksOnException = false ,
               SkipIfEarlierException = false
            } );
         }

         return taskList;
      }
      private void RegelSetupButton_Click ( object sender , RoutedEventArgs e )
      {
         // The URL goes to Process.Start, which opens it through its registered handler.
         string url = "http://127.0.0.1:" + PortNr.GetCurrentPortNr ();
         System.Diagnostics.Process.Start ( url );
      }

      private void Window_Loaded ( object sender , RoutedEventArgs e )
      {
         this._sjekkOmTomtPassord ();
      }

      private void Window_ContentRendered ( object sender , EventArgs e )
      {
         this._sjekkOmTomtPassord ();
      }

      private void DocsButton_Click ( object sender , RoutedEventArgs e )
      {
         string path = Path.GetDirectoryName ( Assembly.GetExecutingAssembly ().Location );
         string fullDocumentationPath = path + "\\Documentation\\Overview.html";
         Navigate(fullDocumentationPath);
      }

      private static string GetDefaultBrowserPath ()
      {
         string key = @"HTTP\shell\open\command";
         string value;
         using ( RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey ( key , false ) )
         {
            // The command must hold a quoted executable path; splitting on quotes and taking
            // element 1 returns it, e.g. "C:\b\b.exe" -- "%1" gives C:\b\b.exe.
            value = ((string)registryKey.GetValue ( null , null )).Split ( '\"' )[ 1 ];
         }
         return value;
      }

      private static void Navigate ( string url )
      {
         Process.Start ( GetDefaultBrowserPath () , string.Format ( "\"file:///{0}\"" , url ) );
      }

   }
}
