using System.IO;
using Fine.Proxima.GuiTest.GUI;
using Fine.Proxima.GuiTest.Model.Product;
using Fine.Proxima.GuiTest.Util;

namespace Fine.Proxima.GuiTest.Model.User
{
    /// <summary>
    /// The install configuration page: where the product goes and for which architecture.
    /// InstallerData fills it when the page opens and takes the values when it is confirmed.
    /// </summary>
    class ConfigData : ObservableObject
    {
        private readonly InstallerData installerData;
        private string _installLocation;
        private ProductArchitecture _architecture;
        private string _productName;
        private int pathErrorId = 0;

        internal ConfigData(InstallerData installerData)
        {
            this.installerData = installerData;
        }

        public UILocalization Loc => installerData.Loc;

        public string InstallLocation
        {
            get { return _installLocation; }
            set
            {
                if (value != _installLocation)
                {
                    _installLocation = value;
                    OnPropertyChanged("InstallLocation");
                }
            }
        }

        public ProductArchitecture Architecture
        {
            get { return _architecture; }
            set
            {
                if (value != _architecture)
                {
                    _architecture = value;
                    OnPropertyChanged("Architecture");
                    OnPropertyChanged("IsArchitectureX86");
                    OnPropertyChanged("IsArchitectureX64");
                }
            }
        }

        public bool IsArchitectureX86
        {
            get { return Architecture == ProductArchitecture.X86; }
            set { if (value) Architecture = ProductArchitecture.X86; }
        }

        public bool IsArchitectureX64
        {
            get { return Architecture == ProductArchitecture.X64; }
            set { if (value) Architecture = ProductArchitecture.X64; }
        }

        public string ProductName
        {
            get { return _productName; }
            set
            {
                if (value != _productName)
                {
                    _productName = value;
                    OnPropertyChanged("ProductName");
                }
            }
        }

        /// <summary>
        /// Why the path was refused, in the current language; empty when it was not.
        /// </summary>
        public string PathError
        {
            get
            {
                return pathErrorId == 0 ? ""
                  : pathErrorId == 1 ? Loc.InstallConfig_Error_PathInvalid
                  : pathErrorId == 2 ? Loc.InstallConfig_Error_PathNotWritable
                  : Loc.InstallConfig_Error_PathNoFreeSpace;
            }
        }

        internal void OnLocChanged()
        {
            OnPropertyChanged("Loc");
            OnPropertyChanged("PathError");
        }

        /// <summary>
        /// On save the path must be valid, and its nearest existing folder writable and with free
        /// space; otherwise the page stays open with the reason.
        /// </summary>
        internal void CloseConfigView(bool save)
        {
            pathErrorId = save ? CheckInstallLocation(InstallLocation) : 0;
            OnPropertyChanged("PathError");
            if (pathErrorId == 0)
            {
                installerData.CloseConfigView(save);
            }
        }

        /// <summary>
        /// 0 when the path may be used, 1 invalid, 2 not writable, 3 no free space.
        /// </summary>
        private static int CheckInstallLocation(string location)
        {
            string existing;
            try
            {
                if (!Path.IsPathRooted(location))
                    return 1;
                existing = Path.GetFullPath(location);
            }
            catch
            {
                return 1;
            }
            while (!Directory.Exists(existing))
            {
                existing = Path.GetDirectoryName(existing);
                if (existing == null)
                    return 1;
            }
            if (!FileUtil.IsWritable(existing))
                return 2;
            try
            {
                if (FileUtil.GetDirectoryFreeSpace(existing) == 0)
                    return 3;
            }
            catch
            {
                return 1;
            }
            return 0;
        }
    }
}
