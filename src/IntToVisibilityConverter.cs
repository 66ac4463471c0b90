/*
 * Shows an element when the bound int equals any of three values set in XAML, and collapses it
 * otherwise. With Value=2, for example, 2 gives Visible and 3 gives Collapsed. ConvertBack throws.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Fine.Proxima.GuiTest
{
    [ValueConversion(typeof(int), typeof(System.Windows.Visibility))]
    class IntToVisibilityConverter : IValueConverter
    {
        public int Value { get; set; }
        public int Value2 { get; set; }
        public int Value3 { get; set; }
        public Visibility EqualValue { get; set; }
        public Visibility DifferentValue { get; set; }

        public IntToVisibilityConverter()
        {
            // All three start at the same number, so until XAML sets them only that exact value
            // gives EqualValue.
            this.Value = -32769;
            this.Value2 = -32769;
            this.Value3 = -32769;
            this.EqualValue = Visibility.Visible;
            this.DifferentValue = Visibility.Collapsed;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int ivalue = (int)value;
            return (ivalue == this.Value || ivalue == this.Value2 || ivalue==Value3 ? this.EqualValue : this.DifferentValue);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
