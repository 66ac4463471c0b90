/*
 * Maps a bound int to one of three brushes, green, blue or amber by default. Each number and brush
 * can be set from XAML. ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Fine.Proxima.GuiTest
{
    [ValueConversion(typeof(int), typeof(Brush))]
    class IntToBrushesConverter : IValueConverter
    {
        public int IntOne { get; set; } = 1;
        public int IntTwo { get; set; } = 2;

        /// <summary>
        /// Int32.MinValue keeps the third brush from being chosen until XAML sets a real value.
        /// </summary>
        public int IntThree { get; set; } = Int32.MinValue;

        public Brush BrushOne { get; set; }
        public Brush BrushTwo { get; set; }
        public Brush BrushThree { get; set; }

        public IntToBrushesConverter()
        {
            this.BrushOne = new SolidColorBrush(Color.FromRgb(0, 128, 51)); // default
            this.BrushTwo= new SolidColorBrush(Color.FromRgb(55, 107, 142)); // default
            this.BrushThree = new SolidColorBrush(Color.FromRgb(191, 136, 9)); // default
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // IntOne is checked first, then IntThree; every other value, including IntTwo's, gets
            // BrushTwo. With the defaults, 1 gives BrushOne, and 2 or 7 gives BrushTwo. If IntOne
            // equals IntThree, BrushOne wins.
            return ((int)value == this.IntOne ? this.BrushOne : (int)value == this.IntThree ? this.BrushThree : this.BrushTwo);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
