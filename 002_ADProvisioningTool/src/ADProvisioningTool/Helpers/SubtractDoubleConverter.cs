/*
 * A one-way binding converter that subtracts the parameter from a double and never returns less
 * than zero.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ADProvisioningTool.Helpers;

public sealed class SubtractDoubleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double doubleValue)
        {
            return 0.0;
        }

        var subtractAmount = 0.0;
        // The parameter may be a double or an invariant-culture string; anything else subtracts
        // nothing. A non-double value yields 0.0. For example, 300 with "24" gives 276, and 10
        // with "24" gives 0.
        if (parameter is double directAmount)
        {
            subtractAmount = directAmount;
        }
        else if (parameter is string textAmount && double.TryParse(textAmount, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedAmount))
        {
            subtractAmount = parsedAmount;
        }

        var result = doubleValue - subtractAmount;
        return result < 0 ? 0.0 : result;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
