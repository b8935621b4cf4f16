/*
 * Radio-button style binding between a mode value and a bool.
 */
using System;
using System.Windows.Data;

namespace PDFNET
{
    public class ModeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, System.Globalization.CultureInfo culture)
        {
            // Compares by string form; for example, value Line with parameter "Line" gives true.
            // Two nulls also compare equal.
            return value?.ToString() == parameter?.ToString();
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a checked button writes back, by parsing the parameter as a name of the target
            // enum, and an unknown name makes Enum.Parse throw. Unchecking returns DoNothing, so
            // the source keeps the mode that the newly checked button sets.
            if (value is bool b && b && parameter != null)
                return Enum.Parse(targetType, parameter.ToString());
            return Binding.DoNothing;
        }
    }
}
