using System;
using System.Windows.Data;
using System.Windows.Media;
using Common.Settings;

namespace TimeBreakControlPanel.OtherHostsSettings
{
   public class ConnectionStatusToColorConverter : IValueConverter
   {
     
      /// <summary>
      /// ConnectionRefused shows green like Ok, while ParseError, NoConnection and
      /// unlisted values show red. The value must be a HostStatus, or the cast throws.
      /// </summary>
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         HostStatus status = (HostStatus) value;
         switch (status)
         {
            case HostStatus.Ok:
               return Brushes.Green;
            case HostStatus.ConnectionRefused:
               return Brushes.Green;
            case HostStatus.ParseError:
               return Brushes.Red;
            case HostStatus.PasswordError:
               return Brushes.Orange;
            case HostStatus.NoConnection:
               return Brushes.Red;
            case HostStatus.Unknown:
               return Brushes.Black;
            default:
               return Brushes.Red;
         }
      }

      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         // Only one-way bindings are supported.
         throw new NotImplementedException();
      }
   }
}
