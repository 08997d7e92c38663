using System;
using System.ComponentModel;
using System.Windows;
using Common;

namespace TimeBreakControlPanel
{
    /// <summary>
    /// Sets the password of the web pages: a new password typed twice is stored hashed, and a
    /// running service is restarted so that its pages use it.
    /// </summary>
    public partial class PassordVindu : Window
    {
        private bool _kanLukkes = true;

        public PassordVindu()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The window cannot be closed until a password is stored (the first-run prompt).
        /// </summary>
        public void DisableClose()
        {
            _kanLukkes = false;
            CancelButton.IsEnabled = false;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = !_kanLukkes;
            base.OnClosing(e);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (Passord1.Password == "")
            {
                Feilmelding.Text = "Please type a password.";
                return;
            }
            if (Passord1.Password != Passord2.Password)
            {
                Feilmelding.Text = "The two passwords are not the same.";
                return;
            }

            string hash = PassordHashing.LagHash(Passord1.Password);
            DBCommunicationsSingleton.DbComm.PerformActionOnSettings(s => s.SettHashedPassord(hash));
            _kanLukkes = true;

            if (ServiceControl.Control.GetServiceStatus() == ServiceControl.Control.ServiceStatus.Running)
            {
                try
                {
                    ServiceControl.Control.StopService(2000);
                    ServiceControl.Control.StartService(2000);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The password is stored, but the TimeBreak service could not be restarted: " + ex.Message,
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            DialogResult = true;
        }
    }
}
