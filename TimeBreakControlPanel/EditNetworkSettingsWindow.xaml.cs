/*
 * A WPF dialog for editing this machine's port number and its list of other hosts. All edits go
 * into one NetworkSettings object that is also the DataContext. While the dialog is open, a
 * HostChecker runs over the listed hosts using the stored hashed password. Add fills the candidate
 * list from a background thread. OK compares the edits with the stored values and, if any differ,
 * runs a TaskList in a ProgressWindow that stops the service, applies the changes and restarts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;

using ServiceControl;
using TimeBreakControlPanel.OtherHostsSettings;
using TimeBreakControlPanel.ProgressWindow;
using CommonConfig;

namespace TimeBreakControlPanel
{
	/// <summary>
	/// Interaction logic for EditNetworkSettingsWindow.xaml
	/// </summary>
	public partial class EditNetworkSettingsWindow : Window
	{
		NetworkSettings _settings;    // all changes are done in _settings until "OK" is clicked. Then a ProgressWindow is shown while the changes are made

		static RoutedCommand _okCommand = null;
		/// <summary>
		/// Created on first read and then reused, so every window shares one command instance.
		/// </summary>
		public static RoutedCommand OKCommand
		{
			get
			{
				if (_okCommand == null)
				{
					_okCommand = new RoutedCommand("OKCommand", typeof(EditNetworkSettingsWindow));
				}
				return _okCommand;
			}
		}

		public EditNetworkSettingsWindow()
		{
			InitializeComponent();
			_settSettings();
			// Set after _settSettings so the bindings see the loaded settings, not null.
			this.DataContext = _settings;
			// Stops the checker whichever way the window is closed.
			Closed += (s, e) => _removeHostChecker();
		}

		private void _settSettings()
		{
			Common.DBCommunicationsSingleton.DbComm.ClearSettingsCache();

			_settings = new NetworkSettings(
				CommonConfig.PortNr.GetCurrentPortNr(),
				Common.DBCommunicationsSingleton.DbComm.GetNonPersistableSettings().GetOtherHosts());
			
			// The checker started here is stopped by _removeHostChecker on OK, Cancel and when the
			// window is closed.
			_addHostChecker();
		}

		private void _addHostChecker()
		{
			string hashedPassword = Common.DBCommunicationsSingleton.DbComm.GetNonPersistableSettings().GetHashedPassord();
			_checker = new HostChecker(
				_settings.Hosts, 
				hashedPassword,
				TimeSpan.FromSeconds(2), 
				TimeSpan.FromSeconds(2));
			_checker.Run();
		}

		private void _removeHostChecker()
		{
			_checker.Stop();
		}

		private HostChecker _checker;
		private void AddButton_Click(object sender, RoutedEventArgs e)
		{
			AddComputerWindow addCWindow = new AddComputerWindow();
			// The names are read here, on the UI thread, since the dialog may add to the list while the
			// browsing thread still compares with it.
			List<string> kjenteHosts = _settings.Hosts.Select(h => h.Hostname).ToList();

			// The browse runs off the UI thread so the ShowDialog call below opens at once, and
			// the list arrives later through the dispatcher.
			Thread t = new Thread(new ThreadStart(delegate
				{
					// Matching is case-insensitive. For example, if the network returns "PC1" and
					// "pc2", this machine is "pc1" and "PC2" is already listed, the resulting list
					// is empty.
					List<string> otherHosts = (from s in InternalCommunications.NetworkFunctions.NetworkComputers()
					                           where s.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase) == false
					                           select s).ToList();
					otherHosts.RemoveAll(s => kjenteHosts.Any(h => h.Equals(s, StringComparison.InvariantCultureIgnoreCase)));

					// SetOtherHosts must run on the UI thread that owns the dialog, so the call is
					// queued there rather than made from this thread.
					System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
						{
							addCWindow.SetOtherHosts(otherHosts);
						}));
				}));
			t.Start();

			// Blocks until the dialog closes; the candidate list may fill in while it is open.
			if (addCWindow.ShowDialog() == true)
			{
				string hostName = addCWindow.GetNewHost();
				NetworkSettings settings = (NetworkSettings)this.DataContext;
				// A new host gets the stored current port number, not the port being edited in
				// this window.
				settings.Hosts.Add(new Host() { Hostname = hostName, PortNr = PortNr.GetCurrentPortNr()});
			}
		}

		/* Ok button */
		private void Ok_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// OK is enabled only when the port picker has no errors and the host list is valid.
			e.CanExecute = (_portPicker.HasErrors() == false) && (_hostList.IsValid());
			e.Handled = true;
		}

		private void Ok_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Both arguments are null; OKButton_Click reads neither.
			OKButton_Click(null, null);
			e.Handled = true;
		}

		/* OK button click */
		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			// The Closed handler calls Stop again when the window closes below.
			_removeHostChecker();
			
			Boolean portNrChanged = _settings.PortNr != PortNr.GetCurrentPortNr();
			Boolean otherHostsChanged = _settings.AnyChanges(
				Common.DBCommunicationsSingleton.DbComm.GetNonPersistableSettings().GetOtherHosts());

			// With no differences, no tasks run and the window just closes.
			if (portNrChanged || otherHostsChanged)
			{
				TaskList tasklist = _createTaskList(portNrChanged, otherHostsChanged);

				ProgressWindow.ProgressWindow pWindow = new ProgressWindow.ProgressWindow();
				pWindow.DataContext = tasklist;
				pWindow.Show();

				Action close = pWindow.Close;
				// Keeps the finished list on screen for half a second, then uses Invoke so Close
				// runs on the progress window's own thread.
				tasklist.OnAllTasksDone += delegate
				{
					Thread.Sleep(500);
					pWindow.Dispatcher.Invoke(close);
				};
				tasklist.Start();
			}
			// Closes at once; the task list keeps running in the progress window.
			this.Close();
		}

		private static string _lagExceptionMessageMedInnerException(Exception e)
		{
			// For example, "Access denied" with an inner "Timeout" gives "Access denied: Timeout".
			return e.Message + (e.InnerException != null ? ": " + e.InnerException.Message : "");
		}

		private TaskList _createTaskList(Boolean portNrChanged, Boolean otherHostsChanged)
		{
			// Tasks run in the order added: stop, then port and firewall, then hosts, then
			// restart. Every task sets both skip flags to false.
			TaskList tasklist = new TaskList();

			tasklist.AddTask(
				"Stopping TimeBreak service",
				new TaskInfo()
				{	
					SkipRemainingTasksOnException = false,
					SkipIfEarlierException = false,
					ErrorMessageOnException = e => "Error: Could not stop the TimeBreak service: " + _lagExceptionMessageMedInnerException(e),
					TaskAction = () => ServiceControl.Control.StopService(2000)
				}
			);
			// Both port tasks read _settings.PortNr when they run, not when they are added.
			if (portNrChanged)
			{
				tasklist.AddTask(
					"Setting port numer",
					new TaskInfo()
					{
						SkipRemainingTasksOnException = false,
						SkipIfEarlierException = false,
						ErrorMessageOnException = e => "Error: Could not set port number: " + _lagExceptionMessageMedInnerException(e),
						TaskAction = () => PortNr.SetPortNr(_settings.PortNr)
					}
				);
				tasklist.AddTask(
					"Updating firewall exception rule",
					new TaskInfo()
					{
						SkipRemainingTasksOnException = false,
						SkipIfEarlierException = false,
						ErrorMessageOnException = e => "Error: Could not update firewall exception rule: " + _lagExceptionMessageMedInnerException(e),
						TaskAction = () => ServiceControl.Control.UpdateFirewallRule(_settings.PortNr)
					}
				);
			}
			if (otherHostsChanged)
			{
				tasklist.AddTask(
					"Updating computer list",
					new TaskInfo()
					{
						SkipRemainingTasksOnException = false,
						SkipIfEarlierException = false,
						ErrorMessageOnException = e => "Error: Could not update computer list: " + _lagExceptionMessageMedInnerException(e),
						TaskAction = () => Common.DBCommunicationsSingleton.DbComm.PerformActionOnSettings(
							s => s.SettOtherHosts(_settings.Hosts.Select(h => new Common.Settings.Host(h.Hostname, h.PortNr, Common.Settings.HostStatus.Unknown))))
					}
				);
			}
			tasklist.AddTask(
				"Restarting TimeBreak service",
				new TaskInfo()
				{
					SkipRemainingTasksOnException = false,
					SkipIfEarlierException = false,
					ErrorMessageOnException = e => "Error: Could not start the TimeBreak service: " + _lagExceptionMessageMedInnerException(e),
					TaskAction = () => ServiceControl.Control.StartService(2000)
				}
			);
			return tasklist;
		}

		/* Cancel button click */
		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			// The Closed handler stops the checker a second time once the window closes.
			_removeHostChecker();
		}
	}
}
