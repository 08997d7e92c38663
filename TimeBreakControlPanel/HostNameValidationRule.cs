/*
 * Rejects a missing or empty value with the message asking for a computer name and accepts any
 * other string; a non-string value counts as missing.
 */
using System.Windows.Controls;
using System.Globalization;

namespace TimeBreakControlPanel
{
   public class HostNameValidationRule : ValidationRule
   {
      public override ValidationResult Validate ( object value , CultureInfo cultureInfo )
      {
         string str = value as string;
         if ( string.IsNullOrEmpty ( str ) )
         {
            return new ValidationResult ( false , "Please enter a computer name" );
         }
         else
         {
            return new ValidationResult ( true , null );
         }
      }
   }
}
