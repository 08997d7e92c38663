/*
 * Wraps the Windows service controller, the service's registry key and netsh for one service.
 * Status reads map onto a local enum and turn errors into Unknown. Start and stop wait for the
 * target state. The firewall rule is replaced by deleting it and then adding it under a fixed
 * name.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;
using CommonConfig;

namespace ServiceControl
{
    /// <summary>
    /// Starts, stops and reads the TimeBreak service (MiscConstants.ServiceName), and keeps its
    /// firewall exception rule on the service's port.
    /// </summary>
    public static class Control
    {
        /// <summary>
        /// Apart from Unknown, the names match ServiceControllerStatus, so the status can be
        /// converted by name.
        /// </summary>
        public enum ServiceStatus
        {
            Unknown,
            Stopped,
            StartPending,
            StopPending,
            Running,
            ContinuePending,
            PausePending,
            Paused
        }

        /// <summary>
        /// Unknown when the service is not installed or cannot be read.
        /// </summary>
        public static ServiceStatus GetServiceStatus()
        {
            try
            {
                using (var service = new ServiceController(MiscConstants.ServiceName))
                {
                    // Status throws when the service is not installed, and the catch turns that
                    // into Unknown.
                    return (ServiceStatus)Enum.Parse(typeof(ServiceStatus), service.Status.ToString());
                }
            }
            catch (Exception)
            {
                return ServiceStatus.Unknown;
            }
        }

        public static void StartService(int timeoutMillisekunder)
        {
            using (var service = new ServiceController(MiscConstants.ServiceName))
            {
                // Start is called only when the service is not already running, since starting a
                // running service throws. WaitForStatus throws a timeout exception if Running is
                // not reached in time.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                }
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeoutMillisekunder));
            }
        }

        public static void StopService(int timeoutMillisekunder)
        {
            using (var service = new ServiceController(MiscConstants.ServiceName))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                }
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(timeoutMillisekunder));
            }
        }

        /// <summary>
        /// Automatic start with Windows, or manual start.
        /// </summary>
        public static void SetAutoStartup(bool autoStartup)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + MiscConstants.ServiceName, true))
            {
                // In the services registry key, Start 2 means automatic and 3 means manual. The
                // key is null when the service is not installed, and then nothing is written.
                key?.SetValue("Start", autoStartup ? 2 : 3, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Replaces the firewall exception rule with one that lets the other machines reach the port.
        /// </summary>
        public static void UpdateFirewallRule(int portNr)
        {
            // The delete's exit code is not checked, so a missing rule on first use does not stop
            // the add. Reusing the same name keeps a single rule.
            _netsh("advfirewall firewall delete rule name=\"" + MiscConstants.FirewallExceptionRuleName + "\"");
            int exitCode = _netsh("advfirewall firewall add rule name=\"" + MiscConstants.FirewallExceptionRuleName +
                                  "\" dir=in action=allow protocol=TCP localport=" + portNr);
            if (exitCode != 0)
            {
                throw new InvalidOperationException("netsh exited with code " + exitCode);
            }
        }

        private static int _netsh(string arguments)
        {
            // UseShellExecute must be false for CreateNoWindow to take effect. The call blocks
            // until netsh exits.
            var startInfo = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
