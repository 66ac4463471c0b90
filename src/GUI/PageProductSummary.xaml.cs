/*
 * Code-behind for the product summary page. It forwards button clicks and settings-menu choices to
 * the InstallerData held in DataContext, which does the real work. The settings combo box acts as
 * a menu: its selection is cleared when it opens and read when it closes, so each pick runs once.
 * The remove-service item appears only if Shift is held when the menu opens. The shield icons are
 * filled in when the control loads.
 */
using Fine.Proxima.GuiTest.Model;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Fine.Proxima.GuiTest.GUI
{
    public partial class PageProductSummary : UserControl
    {
        BitmapSource shieldSource = null;

        public PageProductSummary()
        {
            InitializeComponent();
        }

        private void GEO_SettingsCbx_DropDownOpened(object sender, EventArgs e)
        {
            GEO_SettingsCbx.SelectedIndex = -1; // immediately reset selection, because we will handle DropDownClosed.
            // Masking the flags means Shift still counts when Ctrl or Alt is held with it.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                // We must be extremely carefull, because theese actions are 
                // very dangerous and must be reserved for skilled users!
                RemoveServiceItem.Visibility = Visibility.Visible;
            } 
            else
            {
                RemoveServiceItem.Visibility = Visibility.Collapsed;
            }
        }

        private void SetupUACIcon()
        {
            // SHGetStockIconInfo exists only from Windows Vista (major version 6) onward. On older
            // systems shieldSource stays null, and the three images get no picture.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                NativeMethods.SHSTOCKICONINFO sii = new NativeMethods.SHSTOCKICONINFO();
                // The API requires cbSize to hold the struct size before the call.
                sii.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.SHSTOCKICONINFO));
                int result = NativeMethods.SHGetStockIconInfo(NativeMethods.SHSTOCKICONID.SIID_SHIELD,
                        NativeMethods.SHGSI.SHGSI_ICON | NativeMethods.SHGSI.SHGSI_SMALLICON, ref sii);
                // A failing HRESULT throws here, so no bitmap is made and the images are not
                // assigned.
                Marshal.ThrowExceptionForHR(result);
                shieldSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(sii.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // The native icon handle is released once the WPF bitmap has been built from it.
                NativeMethods.DestroyIcon(sii.hIcon);
            }
            this.FineSetupRunUACIcon1.Source = shieldSource;
            this.FineSetupRunUACIcon2.Source = shieldSource;
            this.FineSetupRunUACIcon3.Source = shieldSource;
        }

        private void GEO_SettingsCbx_DropDownClosed(object sender, EventArgs e)
        {
            // The cast throws if DataContext holds some other type. A null DataContext gives a
            // null here, and the call in a matched case then fails.
            var data = (InstallerData)this.DataContext;
            // Closing without a pick leaves the index at -1 from DropDownOpened, which matches no
            // case, so nothing runs. Indexes follow the order of the menu items.
            switch (GEO_SettingsCbx.SelectedIndex)
            {
                case 0: // Configure product install
                    data.ShowConfigView();
                    break;
                case 1: // Install/Reinstall service
                    data.StartServiceInstall();
                    break;
                case 2: // Create offline package 
                    MessageBox.Show("TODO: pripravit offline balicek");
                    break;
                case 3: // Revert update
                    MessageBox.Show("TODO: obneveni stare verze");
                    break;
                case 4: // Run uninstall 
                    data.StartUninstall();
                    break;
                case 5: // Remove service
                    data.StartServiceUninstall();
                    break;
            }
        }

        private void ModifyButton_Click(object sender, RoutedEventArgs e)
        {
            var data = (InstallerData)this.DataContext;
            data.CustomizeFeatures();
        }

        private void InstallBtn_Click(object sender, RoutedEventArgs e)
        {
            var data = (InstallerData)this.DataContext;
            data.StartInstall();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetupUACIcon();
        }
    }
}
