using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Fine.Proxima.GuiTest.Model.Machine;
using Fine.Proxima.GuiTest.Model.User;

namespace Fine.Proxima.GuiTest.Model
{
    /// <summary>
    /// One edition of a product as the user may install it: licensed or demo, for one product
    /// version and manifest version, with the user's feature choice saved in its folder.
    /// </summary>
    class ProductEditionItem
    {
        internal const int CurrentProductVersion = 2025;

        private readonly ProductDefinition definition;
        private readonly IList<string> licensedPrograms;

        private ProductEditionItem(ProductDefinition definition, string manifestVersion, int productVersion, IList<string> licensedPrograms, bool isDemoversion)
        {
            this.definition = definition;
            this.licensedPrograms = licensedPrograms;
            CurrentManifestVersion = manifestVersion;
            ProductVersion = productVersion;
            IsDemoversion = isDemoversion;

            // The choice saved by the last install comes first; the licence then only fills in
            // what the user has not decided.
            UserFeatures = new UserSelectedFeatures(definition);
            UserFeatures.LoadSelectedFeatures(Path.Combine(MachineInfo.Instance.UserInstallPath, DisplayName));
            UserFeatures.UpdateSelectedFeaturesBasedOnLicense(licensedPrograms);
            UpdateInstalledStatus();
        }

        internal static ProductEditionItem CreateProximaItem(ProductDefinition definition, string manifestVersion, int productVersion, IList<string> licensedPrograms)
        {
            return new ProductEditionItem(definition, manifestVersion, productVersion, licensedPrograms ?? new List<string>(), false);
        }

        /// <summary>
        /// The demo of the current version, which offers every program.
        /// </summary>
        internal static ProductEditionItem CreateCurrentFullDemoversion(ProductDefinition definition, string manifestVersion)
        {
            var allPrograms = definition.GetPrograms().Select(p => p.Id).ToList();
            return new ProductEditionItem(definition, manifestVersion, CurrentProductVersion, allPrograms, true);
        }

        public ProductGroup ProductGroup => definition.ProductGroup;

        public string ProductName => definition.Name;

        public int ProductVersion { get; }

        /// <summary>
        /// The name of the product's folder and shortcuts, e.g. "GEO5 2025".
        /// </summary>
        public string DisplayName => definition.DisplayName + " " + ProductVersion;

        public string CurrentManifestVersion { get; }

        public bool IsDemoversion { get; }

        public UserSelectedFeatures UserFeatures { get; }

        public ObservableCollection<string> SelectedPrograms => UserFeatures.SelectedProgramsList;

        public ObservableCollection<string> SelectedLocales => UserFeatures.SelectedLocalesList;

        public bool IsInstalled { get; private set; }

        public bool IsInstalledCurrent { get; private set; }

        public bool IsInstalledOutdated { get; private set; }

        public bool HasPreviousVersion { get; private set; }

        /// <summary>
        /// Reads the installed state again from the features, after an install or removal.
        /// </summary>
        internal void UpdateInstalledStatus()
        {
            IsInstalled = UserFeatures.CurrentVersionId != null;
            IsInstalledCurrent = IsInstalled && UserFeatures.CurrentVersionId == CurrentManifestVersion;
            IsInstalledOutdated = IsInstalled && !IsInstalledCurrent;
            HasPreviousVersion = UserFeatures.PreviousVersionId != null;
        }

        public ProgramItem GetProgramDefinition(string id)
        {
            return new ProgramItem(definition, id, IsDemoversion || !licensedPrograms.Contains(id));
        }

        public IEnumerable<ProgramItem> GetProgramsDefition()
        {
            return definition.GetPrograms().Select(p => GetProgramDefinition(p.Id)).ToList();
        }

        public IEnumerable<LocaleItem> GetLocalesDefinition()
        {
            return definition.GetLocales();
        }
    }
}
