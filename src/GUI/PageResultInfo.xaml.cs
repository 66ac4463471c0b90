/*
 * Code-behind for a result page. Hyperlinks open a URL adjusted by WebUtil.PrepareWebUrl with the
 * selected product group and UI language code. The close button asks InstallerData to close the
 * window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Fine.Proxima.GuiTest.Model;
using Fine.Proxima.GuiTest.Util;

namespace Fine.Proxima.GuiTest.GUI
{
    /// <summary>
    /// Interaction logic for PageResultInfo.xaml
    /// </summary>
    public partial class PageResultInfo : UserControl
    {
        public PageResultInfo()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            InstallerData data = (InstallerData)this.DataContext;

            // Uses the absolute form of the link and depends on data.SelectedProduct and data.Loc
            // both being set.
            string url = WebUtil.PrepareWebUrl(e.Uri.AbsoluteUri, data.SelectedProduct.ProductGroup, data.Loc.LangCode);

            Process.Start(new ProcessStartInfo(url));
            // Marking the event as handled keeps the hyperlink from navigating on its own after
            // the process start.
            e.Handled = true;
        }

        private void BtnCloseResult_Click(object sender, RoutedEventArgs e)
        {
            InstallerData data = (InstallerData)this.DataContext;

            data.CloseWindow();
        }
    }
}
