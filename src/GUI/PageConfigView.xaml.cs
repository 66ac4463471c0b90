/*
 * Code-behind for a settings page whose DataContext must be a ConfigData, because every handler
 * casts to it. OK and Cancel pass their outcome to ConfigData.CloseConfigView. Browse opens a
 * Windows Forms folder picker that starts at the install location and stores the chosen folder
 * back into it. A left click on the grid pushes the install path text box into its binding source.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fine.Proxima.GuiTest.Model;
using Fine.Proxima.GuiTest.Model.User;

namespace Fine.Proxima.GuiTest.GUI
{
    /// <summary>
    /// Interaction logic for PageConfigView.xaml
    /// </summary>
    public partial class PageConfigView : UserControl
    {
        public PageConfigView()
        {
            InitializeComponent();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            ConfigData data = (ConfigData)this.DataContext;

            data.CloseConfigView(true);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            ConfigData data = (ConfigData)this.DataContext;

            data.CloseConfigView(false);
        }

        private void BrowseBtn_Click(object sender, RoutedEventArgs e)
        {
            ConfigData data = (ConfigData)this.DataContext;

            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Walks up from InstallLocation to the nearest folder that exists, so the picker
                // opens somewhere real. For example, C:\A\B\C where only C:\A exists becomes
                // C:\A\B and then C:\A, and the loop stops there.
                string path = data.InstallLocation;

                while (true)
                {
                    if (Directory.Exists(path))
                        break;

                    string parent = Path.GetDirectoryName(path);

                    // Stops at a root or empty path, where GetDirectoryName returns null, or when
                    // the parent is not shorter. If no ancestor exists, the picker gets the last
                    // path reached.
                    if (parent == null || parent.Length >= path.Length)
                        break;

                    path = parent;
                }

                fbd.SelectedPath = path;

                System.Windows.Forms.DialogResult result = fbd.ShowDialog();

                // Only OK writes back; cancelling the dialog leaves InstallLocation unchanged.
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    data.InstallLocation = fbd.SelectedPath;
                }
            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Updates the bound source from the text box's current text now, whenever the binding
            // would otherwise have updated it.
            var be = InstallPathTxt.GetBindingExpression(TextBox.TextProperty);
            be.UpdateSource();
        }
    }
}
