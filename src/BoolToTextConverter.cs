/*
 * Turns a bound bool into the text "True" or "False" by default; XAML can set other words through
 * TrueValue and FalseValue. ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Windows.Data;

namespace Fine.Proxima.GuiTest
{
    [ValueConversion(typeof(bool), typeof(string))]
    class BoolToTextConverter : IValueConverter
    {
        public string TrueValue { get; set; }
        public string FalseValue { get; set; }

        public BoolToTextConverter()
        {
            this.FalseValue = "False";
            this.TrueValue = "True";
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value makes the cast throw.
            return ((bool)value ? this.TrueValue : this.FalseValue);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
