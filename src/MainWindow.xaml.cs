/*
 * Code-behind for the installer's main window. It keeps a coerced scale factor as a dependency
 * property and handles title-bar dragging, closing and logout. It forwards product tab clicks and
 * language choices to the InstallerData held in DataContext, and shows a language picker that a
 * 100 ms timer hides once the pointer has stayed away from it. Handlers that cast DataContext
 * expect it to already be an InstallerData. The timer is created in the constructor but only
 * started when the picker is shown.
 */
using Fine.Proxima.GuiTest.Model;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Fine.Proxima.GuiTest
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The timer is created stopped; StackPanel_PreviewMouseMove starts it and
            // DispatcherTimer_Tick stops it, polling the pointer every 100 ms in between.
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
        }

        DispatcherTimer dispatcherTimer;

        /// <summary>
        /// Defaults to 1.0; every assigned value passes through OnCoerceScaleValue before
        /// OnScaleValueChanged runs.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty =
            DependencyProperty.Register("ScaleValue",
			typeof(double), typeof(MainWindow),
            new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0 and anything below 0.1 is raised to 0.1, so 0.05 is stored as 0.1 while
        /// 2.5 is kept.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }

            set
            {
                SetValue(ScaleValueProperty, value);
            }
        }

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
            e.Handled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Answers message code 0x0084 by marking it handled and returning 2; all other messages
        /// return zero and leave handled false, so default processing continues.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch ((uint)msg)
            {
                case 0x0084:
                    handled = true;
                    return new IntPtr(2);
            }
            return IntPtr.Zero;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            // DragMove lets the user move the window by its title element; marking the event
            // handled keeps it from bubbling further.
            DragMove();
            e.Handled = true;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing this window ends the whole application, not just the window.
            Application.Current.Shutdown();
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            InstallerData dataContext = (InstallerData)this.DataContext;
            // When logout is not allowed the click does nothing; otherwise the window is hidden
            // rather than closed, so Window_Closed and its shutdown are not triggered.
            if (dataContext.CanLogout)
            {
                dataContext.Logout();
                this.Hide();
            }
        }

        private void SwitchProduct(ProductGroup product)
        {
            InstallerData dataContext = (InstallerData)this.DataContext;
            dataContext.SwitchProduct(product);
        }

        private void TabGEO5_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SwitchProduct(ProductGroup.GEO5);
        }

        private void TabFINEC_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SwitchProduct(ProductGroup.FINEC);
        }

        private void TabTRUSS4_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SwitchProduct(ProductGroup.TRUSS4);
        }



        /// <summary>
        /// Time the pointer was last seen near the language picker; the tick handler measures the
        /// away time from it.
        /// </summary>
        DateTime lastNearLangSelect = DateTime.Now;
        private void StackPanel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Only acts while the picker is hidden, so moving inside the panel while it is open
            // neither restarts the timer nor clears the current selection.
            if (LangSelect.Visibility != Visibility.Visible)
            {
                LangSelect.UnselectAll();
                this.LangSelect.Visibility = Visibility.Visible;
                lastNearLangSelect = DateTime.Now;
                dispatcherTimer.Start();
            }
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
	        if (LangSelect.Visibility == Visibility.Visible)
	        {
                // The pointer is converted into LangSelect coordinates, and its squared distance
                // from the picker's top-left corner is compared with 22500, a 150-unit radius,
                // which avoids a square root.
                Point p = this.PointToScreen(Mouse.GetPosition(this));
                Point lp = LangSelect.PointFromScreen(p);
                double d = lp.X * lp.X + lp.Y * lp.Y;
                if (d < 22500.0)
                {
                    lastNearLangSelect = DateTime.Now; 
                }
                else
                {
                    // Example: the pointer moves away at time 0; ticks up to 700 ms leave the
                    // picker open, the first tick past 700 ms hides it, and the following tick
                    // stops the timer.
                    TimeSpan timeSpan = DateTime.Now - lastNearLangSelect;
                    if (timeSpan > new TimeSpan(0, 0, 0, 0, 700))
                    {
                        this.LangSelect.Visibility = Visibility.Hidden;
                    }
                }
	        }
	        else
	        {
                // The picker can also be hidden by choosing a language, so the timer stops on the
                // next tick either way.
                dispatcherTimer.Stop();
	        }
            
        }

        private void ListBoxItem_Selected_cs(object sender, RoutedEventArgs e)
        {
            InstallerData dataContext = (InstallerData)this.DataContext;
            // Each language item passes a fixed culture code and then closes the picker.
            dataContext.SetLocalization("cs");
            LangSelect.Visibility = Visibility.Hidden;
        }

        private void ListBoxItem_Selected_en(object sender, RoutedEventArgs e)
        {
            InstallerData dataContext = (InstallerData)this.DataContext;
            dataContext.SetLocalization("en");
            LangSelect.Visibility = Visibility.Hidden;
        }
    }
}
