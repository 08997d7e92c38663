/*
 * Keeps the Status of each host in a shared collection up to date by contacting it in the
 * background. A host is checked whenever one of its properties other than Status changes,
 * including hosts added to the collection later, and every host is checked on each tick of the
 * timer started by Run. Each check runs on its own BackgroundWorker, calls HentTilstandOgRegelsett
 * with the stored password and timeout, and turns the outcome into a HostStatus.
 */
using System;
using InternalCommunications;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Collections.Specialized;

namespace TimeBreakControlPanel.OtherHostsSettings
{
   using Common.Settings;
   using System.Security.Cryptography;

   public class HostChecker
   {
      private ObservableCollection<Host> _hosts;
      private TimeSpan _interval;
      private TimeSpan _timeout;
      private string _passord;

      private DispatcherTimer dispatcherTimer;

      public HostChecker ( ObservableCollection<Host> hosts , string passord , TimeSpan interval , TimeSpan timeout )
      {
         this._hosts = hosts;
         this._passord = passord;
         this._interval = interval;

         // Hosts already present get the change hook here, and hosts added later when they come.
         foreach ( Host host in this._hosts )
            host.PropertyChanged += this.Handle;
         this._hosts.CollectionChanged += new NotifyCollectionChangedEventHandler(_hosts_CollectionChanged);

         this._timeout = timeout;
      }

      void _hosts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         if (e.NewItems != null)
         {
            foreach (object host in e.NewItems)
            {
               ( (Host) host ).PropertyChanged += this.Handle;
            }
         }
      }

      private void Handle ( object sender , PropertyChangedEventArgs e )
      {
         // Status is excluded so that _sjekkHost's own status writes, if reported through
         // PropertyChanged, do not start another check in a loop.
         if ( e.PropertyName != "Status" )
         {
            this._sjekkHostAsync ( (Host) sender );
         }
      }

      /// <summary>
      /// The first tick comes one interval after Run; Stop needs Run to have been called first,
      /// since it uses the timer created here.
      /// </summary>
      public void Run ()
      {
         dispatcherTimer = new DispatcherTimer ();
         dispatcherTimer.Interval = _interval;
         dispatcherTimer.Tick += this.dispatcherTimer_Tick;
         dispatcherTimer.Start ();
      }

      public void Stop ()
      {
         dispatcherTimer.Stop ();
      }

      private void dispatcherTimer_Tick ( object sender , EventArgs e )
      {
         foreach ( Host host in this._hosts )
         {
            this._sjekkHostAsync ( host );
         }
      }

      private void _sjekkHostAsync ( Host host )
      {
         BackgroundWorker bw = new BackgroundWorker();
         bw.DoWork += ( object s , DoWorkEventArgs ev ) =>
         {
            this._sjekkHost ( host );
         };
         bw.RunWorkerAsync ();
      }

      private void _sjekkHost ( Host host )
      {
         // Checks of the same host from ticks and property changes can overlap on worker threads;
         // the lock makes them run one at a time.
         lock ( host )
         {
            try
            {
               // Reaching the next line means the call succeeded; each exception type maps to a
               // status, e.g. a CryptographicException gives PasswordError and any unlisted
               // exception gives ParseError.
               TilstandOgRegelsettHenter.HentTilstandOgRegelsett ( host.Hostname , host.PortNr , this._passord , this._timeout , null );
               host.Status = HostStatus.Ok;
            }
            catch ( CryptographicException ) // Passord
            {
               host.Status = HostStatus.PasswordError;
            }
            catch ( NoConnectionException ) // Ikke knyttet til nettverk
            {
               host.Status = HostStatus.ConnectionRefused;
            }
            catch ( FormatException ) // Bad IP address
            {
               host.Status = HostStatus.NoConnection;
            }
            catch ( System.Exception ) // Ingen kontakt
            {
               host.Status = HostStatus.ParseError;
            }
         }
      }

     
   }
}
