using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace lable_redo_v4
{
    /// <summary>
    /// Font size that follows a window's size: the diagonal of values[0] (Width) and values[1]
    /// (Height) divided by the factor given as the converter parameter.
    /// </summary>
    public class FontSizeConverter : IMultiValueConverter
    {
        const double MinSize = 8;

        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            double width = values.Count > 0 && values[0] is double w && !double.IsNaN(w) ? w : 1024;
            double height = values.Count > 1 && values[1] is double h && !double.IsNaN(h) ? h : 768;
            double factor = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double f) && f > 0 ? f : 80;
            return Math.Max(MinSize, Math.Sqrt(width * width + height * height) / factor);
        }
    }
}
