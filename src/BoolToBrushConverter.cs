/*
 * Turns a bound bool into one of two brushes, two shades of green by default, which XAML can
 * replace through TrueValue and FalseValue. ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Fine.Proxima.GuiTest
{
    [ValueConversion(typeof(bool), typeof(Brush))]
    class BoolToBrushConverter : IValueConverter
    {
        public Brush TrueValue { get; set; }
        public Brush FalseValue { get; set; }

        public BoolToBrushConverter()
        {
            this.FalseValue = new SolidColorBrush(Color.FromRgb(0, 128, 51));
            this.TrueValue = new SolidColorBrush(Color.FromRgb(11, 97, 45));
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value makes the unboxing cast throw.
            return ((bool)value ? this.TrueValue : this.FalseValue);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
