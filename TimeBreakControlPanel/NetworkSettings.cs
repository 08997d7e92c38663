/*
 * Bindable model of a port number and an editable host list. The constructor wraps each stored
 * settings host in an OtherHostsSettings.Host held in an observable collection. AnyChanges wraps
 * the stored hosts the same way and compares both lists in order by host name and port, ignoring
 * status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Net.Sockets;

namespace TimeBreakControlPanel
{
    public class NetworkSettings : INotifyPropertyChanged
    {
        public NetworkSettings(int portnr, IEnumerable<Common.Settings.Host> hosts)
        {
            _portNr = portnr;
            _hosts = new ObservableCollection<OtherHostsSettings.Host>(
                (from h in hosts
                 select new OtherHostsSettings.Host(h)).ToList());
        }

        public bool AnyChanges(IEnumerable<Common.Settings.Host> existingHosts)
        {
            // Returns true when the counts differ, when the order differs, or when any pair
            // differs in Hostname or PortNr. For example, the same two hosts in swapped positions
            // count as a change.
            return !_hosts.SequenceEqual(
                from h in existingHosts
                select new OtherHostsSettings.Host(h),
                new HostEqComparer());
        }

        private class HostEqComparer : IEqualityComparer<OtherHostsSettings.Host>
        {
            public bool Equals(OtherHostsSettings.Host x, OtherHostsSettings.Host y)
            {
                return x.Hostname == y.Hostname && x.PortNr == y.PortNr;
            }

            public int GetHashCode(OtherHostsSettings.Host obj)
            {
                return obj.Hostname.GetHashCode() + obj.PortNr.GetHashCode();
            }
        }

        private int _portNr;
        public int PortNr
        {
            get { return _portNr; }
            set { _portNr = value; propChanged("PortNr"); }
        }

        private ObservableCollection<OtherHostsSettings.Host> _hosts;
        public ObservableCollection<OtherHostsSettings.Host> Hosts
        {
            get { return _hosts; }
            // Replacing the whole collection raises "Hosts", while adding or removing items is
            // reported by the ObservableCollection itself.
            set { _hosts = value; propChanged("Hosts"); }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        protected void propChanged(string name)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
