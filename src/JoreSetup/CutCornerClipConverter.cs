/*
 * Turns an element's width and height into a frozen clip shape with two cut corners, for use in
 * multi-bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace JoreSetup
{
    /// <summary>Clip geometry with the top-left and bottom-right corners cut. The values are width and height; the parameter is the corner size, 10 if not given.</summary>
    public sealed class CutCornerClipConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A missing or non-double value counts as 0, which gives an empty geometry.
            double width = values.Length > 0 && values[0] is double w ? w : 0;
            double height = values.Length > 1 && values[1] is double h ? h : 0;
            // The parameter is read with the invariant culture, so "12.5" parses the same on any
            // system locale.
            double corner = double.TryParse(parameter as string, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var c) ? c : 10;
            if (width <= 0 || height <= 0) return Geometry.Empty;
            // The corner is capped at half the shorter side. Example: 30×16 with corner 10 gives
            // 8.
            corner = Math.Min(corner, Math.Min(width, height) / 2);
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // The figure starts just right of the top-left cut and runs clockwise, filled and
                // closed, so the last point joins back to the start.
                ctx.BeginFigure(new System.Windows.Point(corner, 0), true, true);
                ctx.PolyLineTo(new[] { new System.Windows.Point(width, 0), new System.Windows.Point(width, height - corner),
                                       new System.Windows.Point(width - corner, height), new System.Windows.Point(0, height),
                                       new System.Windows.Point(0, corner) }, true, false);
            }
            // Freezing makes the geometry read-only, so WPF can share it across threads.
            g.Freeze();
            return g;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
