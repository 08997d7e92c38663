/*
 * Turns a HostStatus into the short label shown for a host; each label matches the brush the
 * colour converter picks for the same status.
 */
using System;
using System.Windows.Data;
using Common.Settings;

namespace TimeBreakControlPanel.OtherHostsSettings
{
   public class ConnectionStatusToStringConverter : IValueConverter
   {
     
      /// <summary>
      /// ConnectionRefused reads "Ok", and ParseError and unlisted values read "No
      /// connection", matching the colour converter.
      /// </summary>
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         // The value must be a HostStatus, or this cast throws.
         HostStatus status = (HostStatus) value;
         switch (status)
         {
            case HostStatus.Ok:
               return "Ok";
            case HostStatus.ConnectionRefused:
               return "Ok";
            case HostStatus.NoConnection:
               return "No connection";
            // HostChecker sets PasswordError when the check throws a CryptographicException.
            case HostStatus.PasswordError:
               return "Password error";
            case HostStatus.ParseError:
               return "No connection";
            // HostChecker never assigns Unknown, so this status shows as a check still pending.
            case HostStatus.Unknown:
               return "Waiting...";
            default:
               return "No connection";
         }
      }

      /// <summary>
      /// Only one-way bindings are supported.
      /// </summary>
      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         throw new NotImplementedException();
      }
   }
}
