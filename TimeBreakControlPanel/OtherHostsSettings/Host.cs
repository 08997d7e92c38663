/*
 * Editable, bindable copy of a host entry holding a name, a port and a reachability status.
 * Setting the name or port resets the status to Unknown. It raises notifications for both the
 * edited property and Status, so bound status displays update together.
 */
using System.ComponentModel;
using CommonConfig;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System;
using Common.Settings;

namespace TimeBreakControlPanel.OtherHostsSettings
{
    public class Host : INotifyPropertyChanged
    {
        public Host(Common.Settings.Host host)
        {
            hostname = host.Hostname;
            portNr = host.PortNr;
            status = host.Status;
        }

        /// <summary>
        /// A blank host starts with an empty name, the default port from CommonConfig.PortNr and
        /// Unknown status.
        /// </summary>
        public Host()
        {
            hostname = "";
            portNr = CommonConfig.PortNr.DefaultPortNr;
            status = HostStatus.Unknown;
        }

        public override string ToString()
        {
            return String.Format("[Host Hostname={0}, PortNr={1}, Status={2}]", hostname, portNr, status);
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        public string Hostname
        {
            get { return hostname; }
            set { hostname = value; OnPropertyChanged("Hostname"); Status = HostStatus.Unknown; }
        }
        private string hostname;

        public int PortNr
        {
            get { return portNr; }
            set { portNr = value; OnPropertyChanged("PortNr"); Status = HostStatus.Unknown; }
        }
        private int portNr;

        public HostStatus Status
        {
            get { return status; }
            // Only the field write happens inside the lock, and the notification is raised after
            // the lock is released.
            set { lock (_lock) status = value; OnPropertyChanged("Status"); }
        }
        private HostStatus status;
        private object _lock = new object();
    }
}
