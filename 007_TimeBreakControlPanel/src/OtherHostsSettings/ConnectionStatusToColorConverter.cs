using System;
using System.Windows.Data;
using System.Windows.Media;
using Common.Settings;

namespace TimeBreakControlPanel.OtherHostsSettings
{
   public class ConnectionStatusToColorConverter : IValueConverter
   {
     
      /// <summary>
      /// NotSetForRemoteControl shows green like Ok, while UnexpectedError, NoConnection and
      /// unlisted values show red. The value must be a HostStatus, or the cast throws.
      /// </summary>
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         HostStatus status = (HostStatus) value;
         switch (status)
         {
            case HostStatus.Ok:
               return Brushes.Green;
            case HostStatus.NotSetForRemoteControl:
               return Brushes.Green;
            case HostStatus.UnexpectedError:
               return Brushes.Red;
            case HostStatus.WrongPassword:
               return Brushes.Orange;
            case HostStatus.NoConnection:
               return Brushes.Red;
            case HostStatus.Waiting:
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
