/*
 * Tests UserSelectedFeatures for a GEO5 product definition: how licence defaults, licensed and
 * demo choices, and version changes are recorded, and what SaveSelectedFeatures writes to
 * UserConfig.xml and LoadSelectedFeatures reads back. SavedState checks the saved file itself
 * rather than the in-memory lists.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Fine.Proxima.GuiTest.Model;
using Fine.Proxima.GuiTest.Model.Product;
using Fine.Proxima.GuiTest.Model.User;
using Xunit;

namespace Fine.Proxima.GuiTest.Tests
{
    public class FeatureTests
    {
        readonly ProductDefinition geo5 = new ProductDefinition(ProductGroup.GEO5, null);

        /// <summary>
        /// Saves to a fresh temporary folder and returns the State attribute of the first element
        /// named element whose Id matches, or null when no such element was written. The folder is
        /// deleted even when saving or loading throws.
        /// </summary>
        static string SavedState(UserSelectedFeatures features, string element, string id)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                features.SaveSelectedFeatures(folder);
                return XDocument.Load(Path.Combine(folder, "UserConfig.xml")).Root.Elements(element)
                    .FirstOrDefault(e => (string)e.Attribute("Id") == id)?.Attribute("State").Value;
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void LicenceDefaultsSelectLicensedProgramsAndTheUiLanguageButKeepTheUsersChoice()
        {
            var previousCulture = Thread.CurrentThread.CurrentUICulture;
            // The expected locale follows the current UI culture, which belongs to the thread, so
            // the previous culture is put back in finally.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("sk-SK");
            try
            {
                var features = new UserSelectedFeatures(geo5);
                // Pile is unselected by the user before the licence is applied. The expected
                // result shows that the licence then selects Slope only, leaves Pile off and
                // ignores NotInGEO5.
                features.UpdateSelection(false, new ProgramItem(geo5, "Pile", false) { IsSelected = false });
                features.UpdateSelectedFeaturesBasedOnLicense(new[] { "Slope", "Pile", "NotInGEO5" });

                Assert.Equal(new[] { "Slope" }, features.SelectedProgramsList.ToArray());
                // Slovak has no help of its own: Czech is chosen.
                Assert.Equal(new[] { "CS" }, features.SelectedLocalesList.ToArray());
                Assert.False(features.IsProgramSelected("Footing"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previousCulture;
            }
        }

        [Fact]
        public void UpdateSelectionRecordsLicensedAndDemoChoicesDifferently()
        {
            var licensed = new UserSelectedFeatures(geo5);
            // In licensed mode (first argument false), an unselect is saved as UserUnselected and
            // a select as UserSelected. An unselected item whose third argument is true writes no
            // element at all.
            licensed.UpdateSelection(false, new ProgramItem(geo5, "Slope", false) { IsSelected = false });
            licensed.UpdateSelection(false, new ProgramItem(geo5, "Pile", true) { IsSelected = true });
            licensed.UpdateSelection(false, new ProgramItem(geo5, "Footing", true) { IsSelected = false });
            Assert.Equal("UserUnselected", SavedState(licensed, "ProgramSelection", "Slope"));
            Assert.Equal("UserSelected", SavedState(licensed, "ProgramSelection", "Pile"));
            Assert.Null(SavedState(licensed, "ProgramSelection", "Footing"));

            var demo = new UserSelectedFeatures(geo5);
            // In demo mode a selection is saved as DefaultSelected instead, while an unselect is
            // still UserUnselected and drops Pile from SelectedProgramsList.
            demo.UpdateSelection(true, new ProgramItem(geo5, "Slope", true) { IsSelected = true });
            demo.UpdateSelection(true, new ProgramItem(geo5, "Pile", true) { IsSelected = false });
            Assert.Equal("DefaultSelected", SavedState(demo, "ProgramSelection", "Slope"));
            Assert.Equal("UserUnselected", SavedState(demo, "ProgramSelection", "Pile"));
            Assert.Equal(new[] { "Slope" }, demo.SelectedProgramsList.ToArray());
        }

        [Fact]
        public void UserConfigIsSavedAndLoadedWithTheInstalledVersion()
        {
            string productFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(productFolder, "25010000"));
            Directory.CreateDirectory(Path.Combine(productFolder, "25020000"));
            try
            {
                var saved = new UserSelectedFeatures(geo5) { UserSelectedArchitecture = ProductArchitecture.X86 };
                saved.UpdateSelection(false, new ProgramItem(geo5, "Pile", true) { IsSelected = true });
                saved.UpdateSelection(new LocaleItem(geo5, "DE") { IsSelected = true });
                // After these two calls, 25010000 is current and 24120000 is previous, and only
                // 25010000 has a folder.
                saved.SetNewVersion("24120000");
                saved.SetNewVersion("25010000");
                saved.FutureVersionId = "25020000";
                saved.SaveSelectedFeatures(productFolder);

                var loaded = new UserSelectedFeatures(geo5);
                loaded.LoadSelectedFeatures(productFolder);

                Assert.Equal(ProductArchitecture.X86, loaded.UserSelectedArchitecture);
                Assert.Equal("25010000", loaded.CurrentVersionId);
                // The previous version's folder is gone, so it is not taken.
                Assert.Null(loaded.PreviousVersionId);
                Assert.Equal("25020000", loaded.FutureVersionId);
                Assert.Equal(new[] { "Pile" }, loaded.SelectedProgramsList.ToArray());
                Assert.Equal(new[] { "DE" }, loaded.SelectedLocalesList.ToArray());

                // Uninstall removes UserConfig.xml, and the finally block then deletes the folder
                // itself.
                loaded.Uninstall(productFolder);
                Assert.False(File.Exists(Path.Combine(productFolder, "UserConfig.xml")));
            }
            finally
            {
                Directory.Delete(productFolder, true);
            }
        }

        [Fact]
        public void NewVersionsKeepThePreviousOneKnown()
        {
            var features = new UserSelectedFeatures(geo5);
            features.SetNewVersion("24120000");
            features.SetNewVersion("25010000");
            // Setting the same version again does not move it into the previous slot, so 24120000
            // stays previous.
            features.SetNewVersion("25010000");

            Assert.Equal("25010000", features.CurrentVersionId);
            Assert.Equal("24120000", features.PreviousVersionId);
            Assert.True(features.IsKnownVersion("24120000"));
            Assert.False(features.IsKnownVersion("23010000"));

            // An uninstall sets no version: the last one becomes the previous.
            features.SetNewVersion(null);
            Assert.Null(features.CurrentVersionId);
            Assert.True(features.IsKnownVersion("25010000"));
            // Once the null version is set, 24120000 is no longer known: only the current and
            // previous slots count.
            Assert.False(features.IsKnownVersion("24120000"));
        }
    }
}
