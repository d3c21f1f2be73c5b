/*
 * Binding converters: int and double to text with an optional format string given as the converter
 * parameter, and bool negation in both directions.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace FenbeVel.WPF;
public class IntToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int i)
        {
            string fmt = parameter as string;
            // The unformatted path uses the current thread culture, not the culture argument.
            return string.IsNullOrEmpty(fmt) ? i.ToString() : i.ToString(fmt);
        }
        return value?.ToString() ?? string.Empty;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any text that fails to parse, or a non-string value, becomes 0, so clearing the field
        // writes 0 back.
        return int.TryParse(value as string, out int i) ? i : 0;
    }
}

public class DoubleToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double d)
        {
            string fmt = parameter as string;
            // The default "0.##" format with invariant culture turns 3.14159 into "3.14" and 2.0
            // into "2".
            return string.IsNullOrEmpty(fmt) ? d.ToString("0.##", CultureInfo.InvariantCulture) : d.ToString(fmt, CultureInfo.InvariantCulture);
        }
        return value?.ToString() ?? string.Empty;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // NumberStyles.Any with invariant culture treats comma as a thousands separator, so
        // "1,234.5" gives 1234.5 and "1,5" gives 15.
        return double.TryParse(value as string, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : 0d;
    }
}

public class BoolNegConverter : IValueConverter
{
    /// <summary>
    /// Shared instance so XAML can reference the converter without declaring a resource.
    /// </summary>
    public static readonly BoolNegConverter Instance = new BoolNegConverter();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-bool values pass through unchanged in both directions.
        return value is bool b ? !b : value;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b ? !b : value;
    }
}
