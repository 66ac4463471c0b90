/*
 * Code-behind for a feature selection page bound to InstallerData. OK and Cancel pass their result
 * to CloseFeatureCustomization. Checking or unchecking any checkbox applies that state to every
 * ProgramItem currently selected in ProgramListView, so one click changes a whole multi-selection.
 * Pressing Space toggles the selected items together as a group.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fine.Proxima.GuiTest.Model;

namespace Fine.Proxima.GuiTest.GUI
{
    /// <summary>
    /// Interaction logic for PageFeatureSelect.xaml
    /// </summary>
    public partial class PageFeatureSelect : UserControl
    {
        public PageFeatureSelect()
        {
            InitializeComponent();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            InstallerData data = (InstallerData)this.DataContext;

            data.CloseFeatureCustomization(true);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            InstallerData data = (InstallerData)this.DataContext;

            data.CloseFeatureCustomization(false);
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Items that are not ProgramItem are skipped by the as-cast.
            foreach (object item in this.ProgramListView.SelectedItems)
            {
                ProgramItem p = item as ProgramItem;

                if (p != null)
                    p.IsSelected = true;
            }
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (object item in this.ProgramListView.SelectedItems)
            {
                ProgramItem p = item as ProgramItem;

                if (p != null)
                    p.IsSelected = false;
            }
        }

        private void ProgramListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Repeats from a held key are ignored, so holding Space toggles only once.
            if (!e.IsRepeat && e.Key == Key.Space)
            {
                bool oneSelected = this.ProgramListView.SelectedItems.Cast<ProgramItem>().Any(item => item.IsSelected);
                bool oneUnselected = this.ProgramListView.SelectedItems.Cast<ProgramItem>().Any(item => !item.IsSelected);

                // The XOR is true only when the selection is uniform. If all items are checked,
                // switchValue is false and all are unchecked; if all are unchecked, all are
                // checked. A mixed selection makes both flags true, so all are checked. An empty
                // selection also gives true, but the loop has nothing to change.
                bool togglingAssumption = (oneSelected ^ oneUnselected);
                bool switchValue;
                if (togglingAssumption)
                {
                    switchValue = !oneSelected;
                }
                else
                {
                    switchValue = true;
                }

                foreach (ProgramItem item in this.ProgramListView.SelectedItems)
                {
                    item.IsSelected = switchValue;
                }

                // Marks the key as handled so the list view's own Space handling does not run
                // after this.
                e.Handled = true;
            }
        }
    }
}
