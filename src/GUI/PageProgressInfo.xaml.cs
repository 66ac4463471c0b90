/*
 * Code-behind for the progress page. Link clicks open an address built from the link target, the
 * selected product's group and the UI language code. The cancel button asks the InstallerData in
 * DataContext to cancel.
 */
using Fine.Proxima.GuiTest.Model;
using Fine.Proxima.GuiTest.Util;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Fine.Proxima.GuiTest.GUI
{
    public partial class PageProgressInfo : UserControl
    {
        public PageProgressInfo()
        {
            this.InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            var data = (InstallerData)this.DataContext;
            string url = WebUtil.PrepareWebUrl(e.Uri.AbsoluteUri, data.SelectedProduct.ProductGroup, data.Loc.LangCode);
            // The URL is started as a process, so the system's default handler for it opens the
            // page.
            var processInfo = new ProcessStartInfo(url);
            Process.Start(processInfo);
            // Marking the event handled keeps the hyperlink from also trying its own navigation.
            e.Handled = true;
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            InstallerData data = (InstallerData)this.DataContext;
            data.RequestCancel();
        }
    }
}
