/*
 * Builds a frozen rounded-rectangle clip geometry from two bound numbers, width then height, with
 * the corner radius taken from the converter parameter; a zero or negative size gives an empty
 * geometry.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PelvaVan.Views;

public sealed class RoundedClip : IMultiValueConverter
{
    public static readonly RoundedClip Instance = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        double w = values.Length > 0 && values[0] is double d0 ? d0 : 0, h = values.Length > 1 && values[1] is double d1 ? d1 : 0;
        if (w <= 0 || h <= 0)
            return Geometry.Empty;

        // The parameter is parsed with invariant culture, so "10.5" reads the same in any locale;
        // a missing or unparsable parameter falls back to a radius of 7.
        double radius = parameter is string p &&
                        double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double r)
            ? r : 7;
        var geometry = new RectangleGeometry(new Rect(0, 0, w, h), radius, radius);
        geometry.Freeze();
        return geometry;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
