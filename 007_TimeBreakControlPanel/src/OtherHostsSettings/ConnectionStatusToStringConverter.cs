using System;
using System.Windows.Data;
using Common.Settings;

namespace TimeBreakControlPanel.OtherHostsSettings
{
   public class ConnectionStatusToStringConverter : IValueConverter
   {
     
      /// <summary>
      /// NotSetForRemoteControl reads "Ok", and UnexpectedError and unlisted values read "No
      /// connection", matching the colour converter.
      /// </summary>
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         HostStatus status = (HostStatus) value;
         switch (status)
         {
            case HostStatus.Ok:
               return "Ok";
            case HostStatus.NotSetForRemoteControl:
               return "Ok";
            case HostStatus.NoConnection:
               return "No connection";
            case HostStatus.WrongPassword:
               return "Password error";
            case HostStatus.UnexpectedError:
               return "No connection";
            case HostStatus.Waiting:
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
