/*
 * Holds the port-number control and the rule WPF runs on its text box, whose result HasErrors
 * reads back.
 */
using System.Globalization;
using System.Windows.Controls;

namespace TimeBreakControlPanel
{
    /// <summary>
    /// The port of NetworkSettings (its DataContext), valid from 1 to 65535.
    /// </summary>
    public partial class PortPicker : UserControl
    {
        public PortPicker()
        {
            InitializeComponent();
        }

        public bool HasErrors()
        {
            return Validation.GetHasError(PortTextBox);
        }
    }

    public class PortNrValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int portNr;
            // Non-string input becomes null and fails. int.TryParse accepts surrounding spaces, so
            // " 80 " passes, while 0 and 65536 fail.
            if (int.TryParse(value as string, out portNr) && portNr >= 1 && portNr <= 65535)
            {
                return new ValidationResult(true, null);
            }
            return new ValidationResult(false, "Please enter a port number from 1 to 65535");
        }
    }
}
