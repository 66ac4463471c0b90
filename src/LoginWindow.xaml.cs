/*
 * Runs a borderless login window whose DataContext must be a LoginData, which performs sign-in,
 * demo login and localization. A successful login hides the window rather than closing it, because
 * closing shuts the application down. A language list appears when the mouse moves over its panel,
 * and a 100 ms timer collapses it once the pointer has stayed away for 700 ms.
 */
using System;
using System.Security.Policy;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using Fine.Proxima.GuiTest.Model;
using Fine.Proxima.GuiTest.Util;

namespace Fine.Proxima.GuiTest
{
	public partial class LoginWindow : Window
	{
		/// <summary>
		/// Guards the one-time fill of the user name in Window_Loaded, since Loaded can be raised
		/// more than once.
		/// </summary>
		private bool isLoaded = false;
		private DispatcherTimer dispatcherTimer;
		/// <summary>
		/// Last moment the pointer was near the language list, refreshed by the timer.
		/// </summary>
		private DateTime lastNearLangSelect = DateTime.Now;

		public LoginWindow()
		{
			InitializeComponent();

			dispatcherTimer = new DispatcherTimer();
			dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
			dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
		}

		private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Close();
			e.Handled = true;
		}

		private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
			e.Handled = true;
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			LoginData state = (LoginData)DataContext;

			// The link target is rewritten with the product group and current language code before
			// being started as a process.
			string url = WebUtil.PrepareWebUrl(e.Uri.AbsoluteUri, ProductGroup.GEO5, state.Loc.LangCode);
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url));
			e.Handled = true;
		}

		private async void Button_Click(object sender, RoutedEventArgs e)
		{
			string username = InputUserName.Text;
			string password = InputPassword.Password;
			bool remmember = InputRemmemberMe.IsChecked.GetValueOrDefault();

			LoginData state = (LoginData)DataContext;

			// The window is hidden only on success; on failure it stays open for another attempt.
			if (await state.TryLogin(username, password, remmember))
			{
				Hide();
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (!isLoaded)
			{
				isLoaded = true;
				InputUserName.Text = ((LoginData)DataContext).SuggestedUser;
			}
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			// close the application when the login window is closed
			Application.Current.Shutdown();
		}

		private async void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			LoginData state = (LoginData)DataContext;
			await state.DemoLogin(ProductGroup.Support);
			Hide();
		}

		/// <summary>
		/// While the reveal button is held, a plain text copy of the password replaces the password
		/// box.
		/// </summary>
		private void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			InputPasswordRaw.Text = InputPassword.Password;
			InputPassword.Visibility = Visibility.Hidden;
			InputPasswordRaw.Visibility = Visibility.Visible;
		}

		private void Button_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			InputPassword.Visibility = Visibility.Visible;
			InputPasswordRaw.Visibility = Visibility.Hidden;
		}

		private void StackPanel_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (LangSelect.Visibility != Visibility.Visible)
			{
				// Clearing the selection first means picking the current language again still
				// raises Selected.
				LangSelect.UnselectAll();
				LangSelect.Visibility = Visibility.Visible;
				lastNearLangSelect = DateTime.Now;
				dispatcherTimer.Start();
			}
		}

		private void DispatcherTimer_Tick(object sender, EventArgs e)
		{
			if (LangSelect.Visibility == Visibility.Visible)
			{
				// recognize mouse position
				Point mousePos = this.PointToScreen(Mouse.GetPosition(this));
				Point mousePosWRTLB = LangSelect.PointFromScreen(mousePos);
				// Squared distance from the list's top-left corner; under 22500 means within 150
				// units, e.g. (90, 120) gives exactly 22500, which counts as away.
				if (mousePosWRTLB.X * mousePosWRTLB.X + mousePosWRTLB.Y * mousePosWRTLB.Y < 22500)
				{
					lastNearLangSelect = DateTime.Now;
				}
				else
				{
					if (DateTime.Now - lastNearLangSelect > new TimeSpan(0, 0, 0, 0, 700))
					{
						// Collapsing here makes the next tick stop the timer.
						LangSelect.Visibility = Visibility.Collapsed;
					}
				}
			}
			else
			{
				dispatcherTimer.Stop();
			}
		}

		private void ListBoxItem_Selected_cs(object sender, RoutedEventArgs e)
		{
			LoginData state = (LoginData)DataContext;

			state.SetLocalization("cs");
			LangSelect.Visibility = Visibility.Collapsed;
		}

		private void ListBoxItem_Selected_en(object sender, RoutedEventArgs e)
		{
			LoginData state = (LoginData)DataContext;

			state.SetLocalization("en");
			LangSelect.Visibility = Visibility.Collapsed;
		}
	}
}
