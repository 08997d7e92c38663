/*
 * Reads the service status once at construction and then every two seconds from a DispatcherTimer.
 * The status is published through CurrentStatus, which raises PropertyChanged on every set so that
 * bound UI refreshes.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;

using ServiceControl;

namespace TimeBreakControlPanel
{
	public class ServiceStatusMonitor : INotifyPropertyChanged
	{
		private object _lock = new object();
		private Control.ServiceStatus currentStatus;
		private Thread _thread;
		public Control.ServiceStatus CurrentStatus
		{
			get { return currentStatus; }
			set
			{
				currentStatus = value;
				// Raised even when the new status equals the old one.
				OnPropertyChanged("CurrentStatus");
			}
		}

		public ServiceStatusMonitor()
		{
			CurrentStatus = Control.ServiceStatus.Unknown;
			// Read once here so the status is current before the first tick.
			Update();
			DispatcherTimer dispatcherTimer = new DispatcherTimer();
			dispatcherTimer.Interval = TimeSpan.FromSeconds(2d);
			dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
			dispatcherTimer.Start();
		}

		public void Update()
		{
			// Keeps timer ticks and outside calls to Update from overlapping.
			lock (_lock)
			{
				CurrentStatus = Control.GetServiceStatus();
			}
		}

		private void dispatcherTimer_Tick(object sender, EventArgs e)
		{
			Update();
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(String name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
	}
}
