/*
 * Turns a bound bool into a Visibility for one-way bindings. By default false gives Hidden, which
 * keeps the element's layout space, unlike Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Fine.Proxima.GuiTest
{
    [ValueConversion(typeof(bool), typeof(System.Windows.Visibility))]
    class BoolToVisibilityConverter : IValueConverter
    {
        public Visibility TrueValue { get; set; }
        public Visibility FalseValue { get; set; }

        public BoolToVisibilityConverter()
        {
            this.FalseValue = Visibility.Hidden;
            this.TrueValue = Visibility.Visible;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value makes the cast throw; ConvertBack always throws.
            return ((bool)value ? this.TrueValue : this.FalseValue);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
