namespace ZalvaRo.Windows.Views;

using System.Globalization;
using System.Windows;
using System.Windows.Data;

/// <summary>True, non-empty text or any other non-null value → visible; the "Invert" parameter flips it.</summary>
public sealed class BoolToVisibility : IValueConverter
{
    /// <summary>بولی، بلی یا خیر.</summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only true, a non-empty string or a non-bool non-string object counts as on; false, null
        // and "" collapse, so a zero number still shows.
        var on = value is true or (not null and not bool and not string { Length: 0 });
        // Any other parameter value is ignored.
        if (parameter as string == "Invert") on = !on;
        return on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>برگرداندن.</summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
