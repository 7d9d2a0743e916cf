using System.Globalization;
using System.Windows.Data;

namespace WebAppTester.UI;

/// <summary>
/// Multiplies a time in seconds by a scale in pixels per second: values are (seconds, scale).
/// </summary>
public class ScaleConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.Length == 2 && values[0] is double seconds && values[1] is double scale ? seconds * scale : 0.0;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
