/*
 * A view model for the installer window: it mirrors sign-in state and localization from LoginData,
 * holds the selected product edition, and switches views through the integer CurrentViewId
 * (product, features, progress, result, configuration). Sign-in changes and SwitchProduct build a
 * new ProductEditionItem. The feature and configuration views edit working copies that are written
 * back only on save. StartInstall and StartUninstall run PerformInstall, which downloads files,
 * writes shortcuts and prunes other version folders. The licensing service is installed or removed
 * by a second, elevated copy of this program that talks to this one over a named pipe and runs
 * ServiceInstallClient. The progress, cancel and result properties are shared by all these paths
 * and raise change notifications for the bound UI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Fine.Proxima.GuiTest.GUI;
using Fine.Proxima.GuiTest.Model.Machine;
using Fine.Proxima.GuiTest.Model.Product;
using Fine.Proxima.GuiTest.Util;

namespace Fine.Proxima.GuiTest.Model
{
  /// <summary>
  /// Every setter below calls OnPropertyChanged only when the value actually differs, so assigning
  /// the same value twice raises no event.
  /// </summary>
  internal class InstallerData : ObservableObject
  {
    /// <summary>
    /// Values for ProductTab, one per product group. SwitchProduct and LoginData_LoginStateChanged
    /// set the tab together with the product definition they pick.
    /// </summary>
    private const int VIEWTAB_GEO5 = 1;
    private const int VIEWTAB_FINEC = 2;
    private const int VIEWTAB_TRUSS4 = 3;

    /// <summary>
    /// Values for CurrentViewId. IsInProgress and CanLogout compare against VIEW_PROGRESS_INFO, and
    /// SwitchProduct refuses to run while it is shown. The initial value 0 matches none of these
    /// views.
    /// </summary>
    private const int VIEW_PRODUCT_INFO = 1;
    private const int VIEW_FEATURES_INFO = 2;
    private const int VIEW_PROGRESS_INFO = 3;
    private const int VIEW_RESULT_INFO = 4;
    private const int VIEW_CONFIG_VIEW = 5;

    /// <summary>
    /// Values for ProgressMode: StartInstall picks PROGRESS_UPDATE or PROGRESS_INSTALL by
    /// IsInstalled, StartUninstall uses PROGRESS_REMOVE, and the service paths use the last two.
    /// </summary>
    private const int PROGRESS_INSTALL = 1;
    private const int PROGRESS_UPDATE = 2;
    private const int PROGRESS_REMOVE = 3;
    private const int PROGRESS_SERVICE = 4;
    private const int PROGRESS_SERVICE_REMOVE = 5;

    /// <summary>
    /// Values for InstallResult. Each operation first sets the success value for its kind and may
    /// later lower it to an error or cancel value. PerformServiceInstall checks that it still
    /// equals RESULT_SERVICE_SUCCESS before running the helper, so a download that sets
    /// RESULT_ERROR skips the service step.
    /// </summary>
    private const int RESULT_SUCCESS = 1;
    private const int RESULT_ERROR = 2;
    private const int RESULT_CANCELED = 3;
    private const int RESULT_SERVICE_SUCCESS = 4;
    private const int RESULT_SERVICE_ERROR = 5;

    /// <summary>
    /// Source of sign-in data, localization and product manifests. The constructor subscribes to
    /// its PropertyChanged and LoginStateChanged events, and the read-only properties below pass
    /// its values through.
    /// </summary>
    private LoginData LoginData;

    /// <summary>
    /// Progress text in the form "done / total", both in kibibytes, set by PerformInstall and
    /// InstallFile_ProgressInfo.
    /// </summary>
    private string _progressInfo = "";

    public string ProgressInfo
    {
      get { return _progressInfo; }
      set
      {
        if (value != _progressInfo)
        {
          _progressInfo = value;
          OnPropertyChanged("ProgressInfo");
        }
      }
    }

    public bool AllowTruss4
    {
      get
      {
        return LoginData.AllowTruss4;
      }
    }

    public bool IsLoggedIn
    {
      get
      {
        return LoginData.IsLoggedIn;
      }
    }

    public int LicenseNumber
    {
      get
      {
        return LoginData.LicenseNumber;
      }
    }

    public string CompanyName
    {
      get
      {
        return LoginData.CompanyName;
      }
    }

    public string CompanyTypeStr
    {
      get
      {
        return LoginData.CompanyTypeStr;
      }
    }

    public string Email
    {
      get
      {
        return LoginData.Email;
      }
    }

    /// <summary>
    /// Every user-visible string in this class is read from Loc at get time, so OnLocChanged has to
    /// re-raise each property that builds text from it.
    /// </summary>
    public UILocalization Loc
    {
      get
      {
        return LoginData.Loc;
      }
    }

    /// <summary>
    /// Runs when LoginData reports a new Loc. The text properties are re-raised first, then each of
    /// the three product definitions gets the new localization. Only after that are
    /// SelectedPrograms and SelectedLocales raised, since their names come from the program
    /// definitions and from Loc.GetLocaleName. UserConfigData is null-checked because the
    /// constructor creates it last.
    /// </summary>
    protected void OnLocChanged()
    {
      OnPropertyChanged("Loc");
      OnPropertyChanged("CompanyName");
      OnPropertyChanged("CompanyTypeStr");
      OnPropertyChanged("LogoutText");
      OnPropertyChanged("InstallBtnText");
      OnPropertyChanged("FeatureInputError");
      GEO5_ProductDefinition.SetNewLocalization(Loc);
      FINEC_ProductDefinition.SetNewLocalization(Loc);
      TRUSS4_ProductDefinition.SetNewLocalization(Loc);
      OnPropertyChanged("SelectedPrograms");
      OnPropertyChanged("SelectedLocales");
      UserConfigData?.OnLocChanged();
    }

    /// <summary>
    /// Label of the main action button. Example: an installed product whose installed version is
    /// current reads Modify when the feature selection was saved (IsInstallChanged) and Repair
    /// otherwise. An installed product that is not current reads Update, and a product that is not
    /// installed reads Install.
    /// </summary>
    public string InstallBtnText
    {
      get
      {
        if (IsInstalled)
        {
          if (IsInstalledCurrent)
          {
            if (IsInstallChanged)
              return Loc.ProductStatus_Action_Modify;
            else
              return Loc.ProductStatus_Action_Repair;
          }
          else
          {
            return Loc.ProductStatus_Action_Update;
          }
        }
        return Loc.ProductStatus_Action_Install;
      }
    }

    private bool _isInstallChanged = false;

    /// <summary>
    /// Set by CloseFeatureCustomization on save and cleared whenever SelectedProduct changes. It
    /// only affects InstallBtnText, which is raised with it.
    /// </summary>
    public bool IsInstallChanged
    {
      get
      {
        return _isInstallChanged;
      }
      set
      {
        if (value != _isInstallChanged)
        {
          _isInstallChanged = value;
          OnPropertyChanged("IsInstallChanged");
          OnPropertyChanged("InstallBtnText");
        }
      }
    }

    private int _productTab = VIEWTAB_GEO5;

    public int ProductTab
    {
      get
      {
        return _productTab;
      }
      set
      {
        if (value != _productTab)
        {
          _productTab = value;
          OnPropertyChanged("ProductTab");
        }
      }
    }

    private int _currentViewId = 0;

    /// <summary>
    /// The active view. Changing it also raises IsInProgress and CanLogout, which are computed from
    /// it.
    /// </summary>
    public int CurrentViewId
    {
      get
      {
        return _currentViewId;
      }
      set
      {
        if (value != _currentViewId)
        {
          _currentViewId = value;
          OnPropertyChanged("CurrentViewId");
          OnPropertyChanged("IsInProgress");
          OnPropertyChanged("CanLogout");
        }
      }
    }

    /// <summary>
    /// CurrentProgressValue and TotalProgressValue use the units of the running operation. In
    /// PerformInstall these are bytes plus cleanup weights; in PerformServiceInstall they are
    /// bytes, with the total doubled.
    /// </summary>
    private int _CurrentProgressValue = 0;

    public int CurrentProgressValue
    {
      get
      {
        return _CurrentProgressValue;
      }
      set
      {
        if (value != _CurrentProgressValue)
        {
          _CurrentProgressValue = value;
          OnPropertyChanged("CurrentProgressValue");
        }
      }
    }

    private int _TotalProgressValue = 100;

    public int TotalProgressValue
    {
      get
      {
        return _TotalProgressValue;
      }
      set
      {
        if (value != _TotalProgressValue)
        {
          _TotalProgressValue = value;
          OnPropertyChanged("TotalProgressValue");
        }
      }
    }

    public bool IsInProgress
    {
      get
      {
        return CurrentViewId == VIEW_PROGRESS_INFO;
      }
    }

    public bool CanLogout
    {
      get
      {
        return !IsInProgress;
      }
    }

    /// <summary>
    /// PerformInstall enables CanCancel only after its size estimate, and RequestCancel clears it
    /// while setting UserCanceled.
    /// </summary>
    private bool _canCancel = false;

    public bool CanCancel
    {
      get
      {
        return _canCancel;
      }
      set
      {
        if (value != _canCancel)
        {
          _canCancel = value;
          OnPropertyChanged("CanCancel");
        }
      }
    }

    /// <summary>
    /// UserCanceled is reset at the start of each Perform method. It is checked after every file
    /// and passed into running downloads through InstallFile_ProgressInfo.
    /// </summary>
    private bool _userCanceled = false;

    public bool UserCanceled
    {
      get
      {
        return _userCanceled;
      }
      set
      {
        if (value != _userCanceled)
        {
          _userCanceled = value;
          OnPropertyChanged("UserCanceled");
        }
      }
    }


    private int _installResult = 0;

    public int InstallResult
    {
      get
      {
        return _installResult;
      }
      set
      {
        if (value != _installResult)
        {
          _installResult = value;
          OnPropertyChanged("InstallResult");
        }
      }
    }

    private int _progressMode = 0;

    public int ProgressMode
    {
      get
      {
        return _progressMode;
      }
      set
      {
        if (value != _progressMode)
        {
          _progressMode = value;
          OnPropertyChanged("ProgressMode");
        }
      }
    }

    /// <summary>
    /// Starts true, so StartInstall runs the service step until UpdateNeedsServiceUpdate has
    /// compared versions after a sign-in change or a product switch.
    /// </summary>
    private bool _needsServiceUpdate = true;

    public bool NeedsServiceUpdate
    {
      get
      {
        return _needsServiceUpdate;
      }
      set
      {
        if (value != _needsServiceUpdate)
        {
          _needsServiceUpdate = value;
          OnPropertyChanged("NeedsServiceUpdate");
        }
      }
    }

    /// <summary>
    /// A demo edition shows the login text; any other edition shows the logout text.
    /// </summary>
    public string LogoutText
    {
      get
      {
        return IsDemoversion ? Loc.Footer_Login : Loc.Footer_Logout;
      }
    }

    /// <summary>
    /// One definition per product group, supplied by the constructor. They are used to build
    /// ProductEditionItem instances and are passed to GetInstallFiles to select product files.
    /// </summary>
    private ProductDefinition GEO5_ProductDefinition;
    private ProductDefinition FINEC_ProductDefinition;
    private ProductDefinition TRUSS4_ProductDefinition;

    private ProductEditionItem _selectedProduct;

    /// <summary>
    /// Replacing the product resets IsInstallChanged and raises every property that reads from the
    /// selected item, so the bound views refresh at once.
    /// </summary>
    public ProductEditionItem SelectedProduct
    {
      get
      {
        return _selectedProduct;
      }
      set
      {
        if (value != _selectedProduct)
        {
          _selectedProduct = value;
          IsInstallChanged = false;
          OnPropertyChanged("SelectedProduct");
          OnPropertyChanged("SelectedProductGroup");
          OnPropertyChanged("SelectedProductName");
          OnPropertyChanged("ProductName");
          OnPropertyChanged("IsInstalled");
          OnPropertyChanged("InstallBtnText");
          OnPropertyChanged("Loc");
          OnPropertyChanged("IsInstalledCurrent");
          OnPropertyChanged("IsInstalledOutdated");
          OnPropertyChanged("IsDemoversion");
          OnPropertyChanged("LogoutText");
          OnPropertyChanged("SelectedPrograms");
          OnPropertyChanged("SelectedLocales");
        }
      }
    }

    private void SelectedLocales_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      OnPropertyChanged("SelectedLocales");
    }

    private void SelectedPrograms_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      OnPropertyChanged("SelectedPrograms");
    }

    /// <summary>
    /// SelectedProductGroup returns the item's ProductName and SelectedProductName returns its
    /// DisplayName. Both return an empty string when no product is selected.
    /// </summary>
    public string SelectedProductGroup
    {
      get
      {
        return SelectedProduct?.ProductName ?? "";
      }
    }

    public string SelectedProductName
    {
      get
      {
        return SelectedProduct?.DisplayName ?? "";
      }
    }

    public string ProductName
    {
      get
      {
        return SelectedProductName;
      }
    }

    /// <summary>
    /// These status flags read from the selected item and fall back to false when none is selected.
    /// </summary>
    public bool IsDemoversion
    {
      get
      {
        return SelectedProduct?.IsDemoversion ?? false;
      }
    }

    public bool IsInstalled
    {
      get
      {
        return SelectedProduct?.IsInstalled ?? false;
      }
    }

    public bool IsInstalledCurrent
    {
      get
      {
        return SelectedProduct?.IsInstalledCurrent ?? false;
      }
    }

    public bool IsInstalledOutdated
    {
      get
      {
        return SelectedProduct?.IsInstalledOutdated ?? false;
      }
    }

    public bool HasPreviousVersion
    {
      get
      {
        return SelectedProduct?.HasPreviousVersion ?? false;
      }
    }

    /// <summary>
    /// Comma-separated program names of the current selection, sorted case-insensitively in the
    /// current culture. Example: ids whose definitions are named "Beam" and "anchor" give "anchor,
    /// Beam". The text is empty when no product or no program is selected.
    /// </summary>
    public string SelectedPrograms
    {
      get
      {
        var sb = new StringBuilder();
        if (SelectedProduct != null)
        {
          List<string> names = new List<string>();
          foreach (string pid in SelectedProduct.SelectedPrograms)
          {
            string name = SelectedProduct.GetProgramDefinition(pid).Name;
            names.Add(name);
          }
          names.Sort(StringComparer.CurrentCultureIgnoreCase);
          foreach (var name in names)
          {
            if (sb.Length > 0)
              sb.Append(", ");
            sb.Append(name);
          }
        }
        return sb.ToString();
      }
    }

    /// <summary>
    /// Built the same way as SelectedPrograms, except that names come from Loc.GetLocaleName for
    /// each locale id, so the text follows the UI language.
    /// </summary>
    public string SelectedLocales
    {
      get
      {
        var sb = new StringBuilder();
        if (SelectedProduct != null)
        {
          List<string> names = new List<string>();
          foreach (string lcid in SelectedProduct.SelectedLocales)
          {
            string name = Loc.GetLocaleName(lcid);
            names.Add(name);
          }
          names.Sort(StringComparer.CurrentCultureIgnoreCase);
          foreach (var name in names)
          {
            if (sb.Length > 0)
              sb.Append(", ");
            sb.Append(name);
          }
        }
        return sb.ToString();
      }
    }

    /// <summary>
    /// Working copies for the feature view, refilled by CustomizeFeatures. Their IsSelected flags
    /// reach UserFeatures only through CloseFeatureCustomization(true).
    /// </summary>
    public ObservableCollection<ProgramItem> SelectionPrograms { get; private set; } = new ObservableCollection<ProgramItem>();
    public ObservableCollection<LocaleItem> SelectionLocales { get; private set; } = new ObservableCollection<LocaleItem>();

    /// <summary>
    /// Created once by the constructor with this instance. ShowConfigView fills it and
    /// CloseConfigView reads it back.
    /// </summary>
    public User.ConfigData UserConfigData { get; }

    /// <summary>
    /// The LoginData events are subscribed before a product is set. SelectedProduct starts as the
    /// full demo edition of geo5_product with no manifest version, so every property has an item to
    /// read before any sign-in.
    /// </summary>
    internal InstallerData(LoginData loginData, ProductDefinition geo5_product, ProductDefinition finec_product, ProductDefinition truss4_product)
    {
      GEO5_ProductDefinition = geo5_product;
      FINEC_ProductDefinition = finec_product;
      TRUSS4_ProductDefinition = truss4_product;
      LoginData = loginData;
      LoginData.PropertyChanged += LoginData_PropertyChanged;
      LoginData.LoginStateChanged += LoginData_LoginStateChanged;
      SelectedProduct = ProductEditionItem.CreateCurrentFullDemoversion(GEO5_ProductDefinition, null);
      UserConfigData = new Model.User.ConfigData(this);
    }

    /// <summary>
    /// Stores the window that CloseWindow closes; until this is called, CloseWindow does nothing.
    /// </summary>
    internal void SetMainWindow(System.Windows.Window mainWindow)
    {
      _mainWindow = mainWindow;
    }

    private System.Windows.Window _mainWindow;

    public void CloseWindow()
    {
      _mainWindow?.Close();
    }

    /// <summary>
    /// Compares the installed licensing service version with the x86 LicenseService version listed
    /// in the support manifest. A missing manifest entry becomes an empty string.
    /// NeedsServiceUpdate is true only when CompareVersionStr ranks the installed version below the
    /// manifest version.
    /// </summary>
    private void UpdateNeedsServiceUpdate()
    {
      string verManifest = LoginData.Support_ProductManifest.GetProgramVersion("LicenseService", ProductArchitecture.X86) ?? "";
      string verInstalled = LoginData.FineClientSvcVersion;
      NeedsServiceUpdate = VersionTools.CompareVersionStr(verInstalled, verManifest) < 0;
    }

    /// <summary>
    /// Forwards LoginData property changes under the same names. A Loc change goes through
    /// OnLocChanged so that dependent texts and definitions follow. Other property names are
    /// ignored.
    /// </summary>
    private void LoginData_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "IsLoggedIn")
        OnPropertyChanged("IsLoggedIn");
      else if (e.PropertyName == "LicenseNumber")
        OnPropertyChanged("LicenseNumber");
      else if (e.PropertyName == "CompanyName")
        OnPropertyChanged("CompanyName");
      else if (e.PropertyName == "CompanyTypeStr")
        OnPropertyChanged("CompanyTypeStr");
      else if (e.PropertyName == "Email")
        OnPropertyChanged("Email");
      else if (e.PropertyName == "Loc")
        OnLocChanged();
      else if (e.PropertyName == "AllowTruss4")
        OnPropertyChanged("AllowTruss4");
      else if (e.PropertyName == "IsDemoversion")
      {
        OnPropertyChanged("IsDemoversion");
      }
    }

    internal void Logout() => LoginData.Logout();

    /// <summary>
    /// Result of the last ValidateFeatureInput call and its reason: 0 means none, 1 means no
    /// program is selected, and 2 means no locale is selected.
    /// </summary>
    private bool _IsValidFeatureInput = false;
    private int _FeatureInputErrorId = 0;

    public bool IsValidFeatureInput
    {
      get
      {
        return _IsValidFeatureInput;
      }
      set
      {
        if (_IsValidFeatureInput != value)
        {
          _IsValidFeatureInput = value;
          OnPropertyChanged("IsValidFeatureInput");
        }
      }
    }

    public int FeatureInputErrorId
    {
      get
      {
        return _FeatureInputErrorId;
      }
      set
      {
        if (_FeatureInputErrorId != value)
        {
          _FeatureInputErrorId = value;
          OnPropertyChanged("FeatureInputErrorId");
          OnPropertyChanged("FeatureInputError");
        }
      }
    }

    /// <summary>
    /// Maps FeatureInputErrorId to text: 0 gives an empty string, 1 gives the no-program message,
    /// and any other value gives the no-help message.
    /// </summary>
    public string FeatureInputError
    {
      get
      {
        return FeatureInputErrorId == 0 ? ""
          : FeatureInputErrorId == 1 ? Loc.ProductFeatures_Error_NoProgram
          : Loc.ProductFeatures_Error_NoHelp;
      }
    }

    /// <summary>
    /// Requires at least one selected program and one selected locale, and empty collections count
    /// as invalid. The program check wins: with nothing selected at all, the id is 1, not 2.
    /// </summary>
    internal bool ValidateFeatureInput()
    {
      bool validPrograms = false;
      bool validLocales = false;
      foreach (var item in SelectionPrograms)
      {
        if (item.IsSelected)
        {
          validPrograms = true;
          break;
        }
      }
      foreach (var item in SelectionLocales)
      {
        if (item.IsSelected)
        {
          validLocales = true;
          break;
        }
      }
      IsValidFeatureInput = validPrograms && validLocales;
      if (!validPrograms)
      {
        FeatureInputErrorId = 1;
      }
      else if (!validLocales)
      {
        FeatureInputErrorId = 2;
      }
      else
      {
        FeatureInputErrorId = 0;
      }
      return _IsValidFeatureInput;
    }

    /// <summary>
    /// Opens the feature view. Each definition item takes IsSelected from UserFeatures, then the
    /// list is sorted with selected items first and by name within each group, ignoring case.
    /// Example: selected "B", unselected "A" and selected "a" sort as "a", "B", "A".
    /// SelectedProduct must not be null here.
    /// </summary>
    internal void CustomizeFeatures()
    {
      SelectionPrograms.Clear();
      var newProgList = new List<ProgramItem>();

      foreach (var item in SelectedProduct.GetProgramsDefition())
      {
        item.IsSelected = SelectedProduct.UserFeatures.IsProgramSelected(item.Id);
        newProgList.Add(item);
      }
      newProgList.Sort((a, b) =>
      {
        // bool.CompareTo ranks true above false, so negating the result puts selected items first.
        int result = -a.IsSelected.CompareTo(b.IsSelected);
        if (result == 0)
        {
          result = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
        }
        return result;
      });
      // Each added item is watched, so every later toggle of a checkbox reruns
      // ValidateFeatureInput.
      foreach (var item in newProgList)
      {
        item.PropertyChanged += ProgramItem_PropertyChanged;
        SelectionPrograms.Add(item);
      }
      OnPropertyChanged("SelectionPrograms");

      SelectionLocales.Clear();
      var newLocList = new List<LocaleItem>();
      foreach (var item in SelectedProduct.GetLocalesDefinition())
      {
        item.IsSelected = SelectedProduct.UserFeatures.IsLocaleSelected(item.Id);
        newLocList.Add(item);
      }
      newLocList.Sort((a, b) =>
      {
        int result = -a.IsSelected.CompareTo(b.IsSelected);
        if (result == 0)
        {
          result = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
        }
        return result;
      });
      foreach (var item in newLocList)
      {
        item.PropertyChanged += LocaleItem_PropertyChanged;
        SelectionLocales.Add(item);
      }
      OnPropertyChanged("SelectionLocales");

      // Validation runs once here because IsSelected was loaded before the handlers were attached.
      ValidateFeatureInput();
      CurrentViewId = VIEW_FEATURES_INFO;
    }

    private void LocaleItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      ValidateFeatureInput();
    }

    private void ProgramItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      ValidateFeatureInput();
    }

    /// <summary>
    /// Leaves the feature view. With save, each working item's selection is written to UserFeatures
    /// (programs together with the demo flag) and IsInstallChanged is set, so an installed current
    /// product shows Modify; the summaries are then re-raised. Without save, the working copies are
    /// left as they are and UserFeatures does not change.
    /// </summary>
    internal void CloseFeatureCustomization(bool save)
    {
      foreach (var item in SelectionPrograms)
      {
        item.PropertyChanged -= ProgramItem_PropertyChanged;
      }
      if (save)
      {
        foreach (var item in SelectionPrograms)
        {
          SelectedProduct.UserFeatures.UpdateSelection(SelectedProduct.IsDemoversion, item);
        }
        foreach (var item in SelectionLocales)
        {
          SelectedProduct.UserFeatures.UpdateSelection(item);
        }
        IsInstallChanged = true;
        OnPropertyChanged("SelectedPrograms");
        OnPropertyChanged("SelectedLocales");
      }
      CurrentViewId = VIEW_PRODUCT_INFO;
    }

    /// <summary>
    /// Being async void, this method cannot pass errors to its caller, so it catches them here and
    /// shows them with the result view. When NeedsServiceUpdate is set, the service is installed
    /// first, and any result other than 1 ends on the result view without touching product files.
    /// </summary>
    internal async void StartInstall()
    {
      try
      {
        if (NeedsServiceUpdate)
        {
          CurrentProgressValue = 0;
          InstallResult = RESULT_SERVICE_SUCCESS;
          ProgressMode = PROGRESS_SERVICE;
          int serviceResult = await PerformServiceInstall();
          if (serviceResult != 1)
          {
            CurrentViewId = VIEW_RESULT_INFO;
            return;
          }
        }

        // The product pass. InstallResult is reset to RESULT_SUCCESS so the value from the service
        // step does not carry over, and the mode is Update when the product is installed, Install
        // otherwise.
        CurrentProgressValue = 0;
        InstallResult = RESULT_SUCCESS;
        ProgressMode = (IsInstalled ? PROGRESS_UPDATE : PROGRESS_INSTALL);
        ProductDefinition prodDef;
        // The cases differ only in manifest and definition. Product files come from the group's
        // manifest, filtered by UserFeatures and architecture; support files come from the support
        // manifest.
        switch (SelectedProduct.ProductGroup)
        {
          case ProductGroup.GEO5:
            var productManifest = LoginData.GEO5_ProductManifest;
            prodDef = GEO5_ProductDefinition;
            var files = new List<ProductFile>(productManifest.GetInstallFiles(
              SelectedProduct.UserFeatures, SelectedProduct.UserFeatures.UserSelectedArchitecture, prodDef));
            // A separate feature set that forces the "DorreNia" program, so that support tool is
            // always installed next to the product, for the same architecture.
            var proxFtr = new User.UserSelectedFeatures(null);
            proxFtr.ForceProgramSelected("DorreNia");
            var proxFiles = new List<ProductFile>(LoginData.Support_ProductManifest.GetInstallFiles(proxFtr,
              SelectedProduct.UserFeatures.UserSelectedArchitecture, null));
            // PerformInstall is started through Task.Run, so its synchronous setup, such as folder
            // scans, runs on a pool thread.
            await Task.Run(async () =>
            {
              await PerformInstall(files, proxFiles, productManifest);
            });
            break;
          case ProductGroup.FINEC:
            var finecProductManifest = LoginData.FINEC_ProductManifest;
            prodDef = FINEC_ProductDefinition;
            var finecFiles = new List<ProductFile>(finecProductManifest.GetInstallFiles(
              SelectedProduct.UserFeatures, SelectedProduct.UserFeatures.UserSelectedArchitecture, prodDef));
            var finecProxFtr = new User.UserSelectedFeatures(null);
            finecProxFtr.ForceProgramSelected("DorreNia");
            var finecProxFiles = new List<ProductFile>(LoginData.Support_ProductManifest.GetInstallFiles(finecProxFtr,
              SelectedProduct.UserFeatures.UserSelectedArchitecture, null));
            await Task.Run(async () =>
            {
              await PerformInstall(finecFiles, finecProxFiles, finecProductManifest);
            });
            break;
          case ProductGroup.TRUSS4:
            var truss4ProductManifest = LoginData.TRUSS4_ProductManifest;
            prodDef = TRUSS4_ProductDefinition;
            var truss4Files = new List<ProductFile>(truss4ProductManifest.GetInstallFiles(
              SelectedProduct.UserFeatures, SelectedProduct.UserFeatures.UserSelectedArchitecture, prodDef));
            var truss4ProxFtr = new User.UserSelectedFeatures(null);
            truss4ProxFtr.ForceProgramSelected("DorreNia");
            var truss4ProxFiles = new List<ProductFile>(LoginData.Support_ProductManifest.GetInstallFiles(truss4ProxFtr,
              SelectedProduct.UserFeatures.UserSelectedArchitecture, null));
            await Task.Run(async () =>
            {
              await PerformInstall(truss4Files, truss4ProxFiles, truss4ProductManifest);
            });
            break;
          default:
            // An unknown group throws into the catch below, which sets RESULT_ERROR and shows the
            // result view.
            throw new Exception("wrong product 4575");
        }
      }
      catch (Exception ex)
      {
        InstallResult = RESULT_ERROR;
        CurrentViewId = VIEW_RESULT_INFO;
        System.Windows.MessageBox.Show("Instalace kriticky selhala \n\n" + ex.ToString());
      }
    }

    /// <summary>
    /// Removal is PerformInstall with an empty list. Nothing is downloaded, and files in the
    /// version folder that the manifest knows are deleted. The manifest and the feature data are
    /// removed, and shortcuts not recreated in this run are deleted.
    /// </summary>
    internal async void StartUninstall()
    {
      CurrentProgressValue = 0;
      InstallResult = RESULT_SUCCESS;
      ProgressMode = PROGRESS_REMOVE;
      CurrentViewId = VIEW_PROGRESS_INFO;
      var files = new List<ProductFile>();

      ProductsManifest productManifest;
      switch (SelectedProduct.ProductGroup)
      {
        case ProductGroup.GEO5:
          productManifest = LoginData.GEO5_ProductManifest;
          break;
        case ProductGroup.FINEC:
          productManifest = LoginData.FINEC_ProductManifest;
          break;
        case ProductGroup.TRUSS4:
          productManifest = LoginData.TRUSS4_ProductManifest;
          break;
        default:
          throw new Exception("wrong product 4758");
      }
      await PerformInstall(files, files, productManifest);
    }

    /// <summary>
    /// Installs, updates or, when productFiles is empty, removes the selected edition. The steps
    /// run in order: estimate the work, download each file and create shortcuts, prune other
    /// version folders unless canceled, delete files and shortcuts not part of this run, save or
    /// delete the manifest and feature data, then show the result view.
    /// </summary>
    internal async Task PerformInstall(List<ProductFile> productFiles, List<ProductFile> proximaFiles, ProductsManifest productManifet)
    {
      UserCanceled = false;
      CanCancel = false;
      CurrentViewId = VIEW_PROGRESS_INFO;

      // Names written in this run. Files and shortcuts left out of these dictionaries are deleted
      // near the end.
      var installedFiles = new Dictionary<string, bool>();
      var shortcutFiles = new Dictionary<string, bool>();

      // Layout under the user install path: Common holds the support files, a folder named after
      // DisplayName holds the product, and a subfolder named after CurrentManifestVersion holds
      // this version. Shortcuts go into a Start menu folder named after the product.
      string commonFolder = Path.Combine(MachineInfo.Instance.UserInstallPath, "Common");
      string productFolder = Path.Combine(MachineInfo.Instance.UserInstallPath, SelectedProduct.DisplayName);
      string targetFolder = Path.Combine(productFolder, SelectedProduct.CurrentManifestVersion);
      string shortcutFolder = Path.Combine(MachineInfo.Instance.UserStartMenu, SelectedProduct.DisplayName);
      string desktopFolder = MachineInfo.Instance.UserDesktop;
      var allFiles = productFiles.Concat(proximaFiles);

      // The total starts at 1, so an empty list still gives a non-zero maximum. It then adds the
      // file sizes and weights for later work: 10 per file in Common and in the version folder,
      // 1000 per matching product subfolder, 10 per shortcut, and finally 2 percent. Example: 5000
      // bytes of files, 3 files in Common and one old folder give 6031, plus 6031 / 50 = 120, so
      // 6151.
      int totalsize = 1;
      foreach (var file in allFiles)
      {
        totalsize += file.Size;
      }

      DirectoryInfo dic = new DirectoryInfo(commonFolder);
      if (dic.Exists)
      {
        foreach (var fi in dic.GetFiles("*", SearchOption.TopDirectoryOnly))
        {
          totalsize += 10;
        }
      }

      DirectoryInfo dit = new DirectoryInfo(targetFolder);
      if (dit.Exists)
      {
        foreach (var fi in dit.GetFiles("*", SearchOption.TopDirectoryOnly))
        {
          totalsize += 10;
        }
      }

      DirectoryInfo dip = new DirectoryInfo(productFolder);
      if (dip.Exists)
      {
        // The same "????????" pattern is used by the pruning step below, so the estimate counts
        // the folders that step may remove.
        foreach (var di in dip.GetDirectories("????????", SearchOption.TopDirectoryOnly))
        {
          totalsize += 1000;
        }
      }

      DirectoryInfo dis = new DirectoryInfo(shortcutFolder);
      if (dis.Exists)
      {
        foreach (var fi in dis.GetFiles("*.lnk", SearchOption.TopDirectoryOnly))
        {
          totalsize += 10;
        }
      }

      totalsize += totalsize / 50;
      TotalProgressValue = totalsize;

      // Cancel becomes available only now, after the estimate is done.
      UserCanceled = false;
      CanCancel = true;
      CurrentViewId = VIEW_PROGRESS_INFO;

      ProductFile productIconsFile = null;
      bool hasShortcut = false;

      // The install path is saved and the product's update info is reset before any file is
      // written.
      MachineInfo.Instance.SaveInstallPath();
      MachineInfo.Instance.ResetUpdateInfo(SelectedProduct.DisplayName);
      // Downloads and shortcuts happen only when there are product files; in that case the support
      // files are skipped as well.
      if (productFiles.Count > 0)
      {
        Directory.CreateDirectory(commonFolder);
        Directory.CreateDirectory(targetFolder);
        Directory.CreateDirectory(shortcutFolder);

        // A per-user variable is named from ProductName without spaces and ProductVersion; for
        // example "Some Prod" with version "5" gives FINE_SomeProd_5_PATH. It is pointed at the
        // new version folder only when it already exists for the user, and the write runs on a
        // task that is not awaited.
        string variableName = string.Format("FINE_{0}_{1}_PATH",
          SelectedProduct.ProductName.Replace(" ", ""),
          SelectedProduct.ProductVersion);

        if (Environment.GetEnvironmentVariable(variableName, EnvironmentVariableTarget.User) != null)
        {
          Task.Run(() => Environment.SetEnvironmentVariable(variableName, targetFolder, EnvironmentVariableTarget.User));
        }
        // One WebClient serves all downloads. curtotal is the sum of the sizes already handled and
        // is passed to InstallFile; the bar moves by the totalcurpos reported in the callback.
        using (var client = new WebClient())
        {
          int curtotal = 0;
          foreach (var file in allFiles)
          {
            // A file name that appears twice across both lists makes Add throw, which ends the
            // run.
            installedFiles.Add(file.Name, true);
            file.ProgressInfo += InstallFile_ProgressInfo;
            string fileTarget = file.IsSupportFile ? commonFolder : targetFolder;
            ProgressInfo = string.Format("{0} / {1}", curtotal / 1024, totalsize / 1024);
            // A failed file sets RESULT_ERROR, but the loop goes on with the next file. Only
            // UserCanceled stops the loop, and it is checked after the file's size has been
            // counted.
            bool result = await file.InstallFile(client, fileTarget, curtotal);
            ProgressInfo = string.Format("{0} / {1}", curtotal / 1024, totalsize / 1024);
            if (!result)
            {
              InstallResult = RESULT_ERROR;
            }
            curtotal += file.Size;
            file.ProgressInfo -= InstallFile_ProgressInfo;
            CurrentProgressValue = curtotal;
            if (UserCanceled)
            {
              break;
            }

            // The last file whose name starts with "ProductIcons_" supplies the icon for the
            // desktop shortcut.
            if (file.Name.StartsWith("ProductIcons_", StringComparison.OrdinalIgnoreCase))
            {
              productIconsFile = file;
            }

            // Support files go into Common. A support .exe gets two Start menu shortcuts: the
            // update entry with "-update <product> <version>" (plus "-demo <product>" for a demo
            // edition), and the licensing service entry with "-openlicsvc". Other product files
            // that have a ProgramName get one shortcut without arguments.
            if (file.IsSupportFile)
            {
              if (file.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
              {
                hasShortcut = true;
                string fullName = Path.Combine(commonFolder, file.Name);
                string args = string.Format("-update {0} {1}", SelectedProduct.ProductName, SelectedProduct.ProductVersion);
                if (IsDemoversion)
                  args += " -demo " + SelectedProduct.ProductName;
                string sname = CreateShortcut(shortcutFolder, fullName, TextBlockHelper.EvaluateString(this, Loc.Shortcut_ProductUpdate), fullName, 0, args);
                sname = Path.GetFileName(sname);
                shortcutFiles[sname] = true;

                // A leftover .url entry of that name is removed before the licensing shortcut is
                // written; a failed delete is ignored.
                try
                {
                  File.Delete(Path.Combine(shortcutFolder, "Licenční služba.url"));
                }
                catch
                {
                  // Pokud se nepodaří smazat, nevadí... 
                }

                sname = CreateShortcut(shortcutFolder, fullName, Loc.Shortcut_FineLicensingService, fullName, 0, "-openlicsvc");
                sname = Path.GetFileName(sname);
                shortcutFiles[sname] = true;
              }
            }
            else
            {
              if (!String.IsNullOrEmpty(file.ProgramName))
              {
                hasShortcut = true;
                string fullName = Path.Combine(targetFolder, file.Name);
                string sname = CreateShortcut(shortcutFolder, fullName, file.ProgramName, fullName, 0, null);
                sname = Path.GetFileName(sname);
                shortcutFiles[sname] = true;
              }
            }
          }
        }
      }
      // Pruning of other versions. For each matching folder that UserFeatures does not know as a
      // version: if the manifest exists there, files it knows are deleted and its copy is removed.
      // The folder itself is then deleted only if it is empty, and failures are ignored.
      if (!UserCanceled)
      {
        foreach (var di in dip.GetDirectories("????????", SearchOption.TopDirectoryOnly))
        {
          if (!SelectedProduct.UserFeatures.IsKnownVersion(di.Name))
          {
            if (productManifet.Exists(di.FullName))
            {
              foreach (var fi in di.GetFiles("*", SearchOption.TopDirectoryOnly))
              {
                if (productManifet.IsKnownFile(fi.Name))
                {
                  FileUtil.DeleteRealSafe(fi);
                }
              }
              productManifet.Delete(di.FullName);
            }
            try
            {
              di.Delete(false);
            }
            catch { /* nevadi */ }
          }
        }
      }
      if (UserCanceled)
      {
        InstallResult = RESULT_CANCELED;
      }
      // With any shortcut written in this run, a desktop link named after the product points at
      // the Start menu folder and uses the icons file when one was installed. Otherwise an
      // existing desktop link of that name is deleted.
      if (!UserCanceled)
      {
        int iconId = 0;
        string iconFile = null;
        if (productIconsFile != null)
        {
          iconFile = Path.Combine(targetFolder, productIconsFile.Name);
        }
        if (hasShortcut)
        {
          CreateShortcut(desktopFolder, shortcutFolder, SelectedProduct.DisplayName, iconFile, iconId, null);
        }
        else
        {
          var sfile = Path.Combine(desktopFolder, SelectedProduct.DisplayName + ".lnk");
          FileInfo sfi = new FileInfo(sfile);
          if (sfi.Exists)
          {
            sfi.Delete();
          }
        }
        // Files in the version folder that were not installed in this run but are known to the
        // manifest are deleted; unknown files are kept. Each deletion adds 8 to the bar.
        if (Directory.Exists(targetFolder))
        {
          foreach (var file in Directory.GetFiles(targetFolder, "*", SearchOption.TopDirectoryOnly))
          {
            var name = Path.GetFileName(file);
            if (!installedFiles.ContainsKey(name))
            {
              if (productManifet.IsKnownFile(name))
              {
                File.Delete(file);
                CurrentProgressValue += 8;
              }
            }
          }
        }
        // With product files, the manifest is saved next to them and the new version is recorded.
        // A removal deletes the manifest and records no version.
        if (productFiles.Count > 0)
        {
          productManifet.Save(targetFolder);
          SelectedProduct.UserFeatures.SetNewVersion(SelectedProduct.CurrentManifestVersion);
        }
        else
        {
          productManifet.Delete(targetFolder);
          SelectedProduct.UserFeatures.SetNewVersion(null);
        }
      }
      else
      {
        if (productFiles.Count > 0)
        {

        }
        else
        {
          // A canceled removal still deletes the manifest in the version folder.
          productManifet.Delete(targetFolder);
        }
      }
      // After an install, canceled or not, the feature data is saved in the product folder; after
      // a removal it is uninstalled. UpdateInstalledStatus then refreshes the item's installed
      // flags.
      if (productFiles.Count > 0)
      {
        SelectedProduct.UserFeatures.SaveSelectedFeatures(productFolder);
      }
      else
      {
        SelectedProduct.UserFeatures.Uninstall(productFolder);
      }

      SelectedProduct.UpdateInstalledStatus();

      // Every .lnk in the Start menu folder that was not created in this run is deleted. For
      // example, a program deselected since the last install loses its shortcut here.
      if (Directory.Exists(shortcutFolder))
      {
        foreach (var file in Directory.GetFiles(shortcutFolder, "*.lnk", SearchOption.TopDirectoryOnly))
        {
          var name = Path.GetFileName(file);
          if (!shortcutFiles.ContainsKey(name))
          {
            File.Delete(file);
            CurrentProgressValue += 8;
          }
        }
      }
      // After a removal, the version folder and then the product folder are deleted only if they
      // are empty. A non-empty folder throws, is caught, and is kept.
      if (productFiles.Count == 0)
      {
        try
        {
          Directory.Delete(targetFolder, false);
          Directory.Delete(productFolder, false);
        }
        catch { /* nevadi */ }
      }
      // The Start menu folder is removed only if empty and only when this run wrote no shortcut.
      if (!hasShortcut)
      {
        try
        {
          Directory.Delete(shortcutFolder, false);
        }
        catch { /* nevadi */ }
      }
      CurrentViewId = VIEW_RESULT_INFO;
    }

    /// <summary>
    /// Writes "&lt;shortcutFolder&gt;/&lt;name&gt;.lnk" through the shell link COM object and
    /// returns that full path. The icon and arguments are set only when they are non-empty.
    /// </summary>
    private string CreateShortcut(string shortcutFolder, string target, string name, string iconFile, int iconId, string args)
    {
      var link = (NativeMethods.IShellLink)new NativeMethods.ShellLink();
      string shortcut = Path.Combine(shortcutFolder, name + ".lnk");

      link.SetDescription(name);
      link.SetPath(target);
      if (!String.IsNullOrEmpty(iconFile))
      {
        link.SetIconLocation(iconFile, iconId);
      }
      if (!String.IsNullOrEmpty(args))
      {
        link.SetArguments(args);
      }

      var file = (System.Runtime.InteropServices.ComTypes.IPersistFile)link;
      file.Save(shortcut, false);
      return shortcut;
    }

    /// <summary>
    /// Download callback. It shows kibibytes done of the total, moves the bar to the overall
    /// position, and turns a pending user cancel into the cancel flag of the running download.
    /// </summary>
    private void InstallFile_ProgressInfo(ProductFile sender, int curpos, int totalsize, int totalcurpos, ref bool cancel)
    {
      ProgressInfo = string.Format("{0} / {1}", totalcurpos / 1024, TotalProgressValue / 1024);
      CurrentProgressValue = totalcurpos;
      if (UserCanceled)
        cancel = true;
    }

    /// <summary>
    /// Only sets flags. Running downloads see them through the callback, and the Perform loops
    /// check UserCanceled after each file.
    /// </summary>
    internal void RequestCancel()
    {
      CanCancel = false;
      UserCanceled = true;
    }

    /// <summary>
    /// Copies the install path, the architecture and the product name into UserConfigData. They
    /// come back only through CloseConfigView(true).
    /// </summary>
    internal void ShowConfigView()
    {
      UserConfigData.InstallLocation = MachineInfo.Instance.UserInstallPath;
      UserConfigData.Architecture = SelectedProduct.UserFeatures.UserSelectedArchitecture;
      UserConfigData.ProductName = SelectedProductName;
      CurrentViewId = VIEW_CONFIG_VIEW;
    }

    /// <summary>
    /// Saving writes the install path to MachineInfo and the architecture to the edition's
    /// UserFeatures. It does not rebuild SelectedProduct.
    /// </summary>
    internal void CloseConfigView(bool save)
    {
      if (save)
      {
        MachineInfo.Instance.UserInstallPath = UserConfigData.InstallLocation;
        SelectedProduct.UserFeatures.UserSelectedArchitecture = UserConfigData.Architecture;
      }
      CurrentViewId = VIEW_PRODUCT_INFO;
    }

    /// <summary>
    /// Service install on its own, outside StartInstall. The result view shows whatever
    /// InstallResult PerformServiceInstall left.
    /// </summary>
    internal async void StartServiceInstall()
    {
      CurrentProgressValue = 0;
      InstallResult = RESULT_SERVICE_SUCCESS;
      ProgressMode = PROGRESS_SERVICE;
      await PerformServiceInstall();
      CurrentViewId = VIEW_RESULT_INFO;
    }

    /// <summary>
    /// Service removal on its own. PerformServiceUninstall sets the final InstallResult from the
    /// helper's exit code.
    /// </summary>
    internal async void StartServiceUninstall()
    {
      CurrentProgressValue = 0;
      InstallResult = RESULT_SERVICE_SUCCESS;
      ProgressMode = PROGRESS_SERVICE_REMOVE;
      await PerformServiceUninstall();
      CurrentViewId = VIEW_RESULT_INFO;
    }

    /// <summary>
    /// Removes the licensing service through the elevated helper, as PerformServiceInstall
    /// installs it: the helper gets "remove" with the service's downloaded and installed paths
    /// and calls GaldaRel.DoRemoveService. Returns the helper's exit code (1 on success), or
    /// -1000 if no exit code was obtained.
    /// </summary>
    internal async Task<int> PerformServiceUninstall()
    {
      UserCanceled = false;
      CanCancel = false;
      CurrentViewId = VIEW_PROGRESS_INFO;

      // A new GUID per run gives a pipe name that no earlier run can still hold.
      Guid guid = Guid.NewGuid();
      string userFolder = Path.Combine(MachineInfo.Instance.UserInstallPath, "Common");
      string machFolder = MachineInfo.Instance.LicenseInstallPath;
      int? exitCode = null;
      using (var pipeServer = new NamedPipeServerStream("Proxima_" + guid, PipeDirection.InOut))
      {
        var pipe = new StreamString(pipeServer);
        var p = CreateServiceHelper(guid, userFolder, machFolder);
        try
        {
          p.Start();

          var ftr = new User.UserSelectedFeatures(null);
          ftr.ForceProgramSelected("LicenseService");
          // The service file is the last file the support manifest lists for the forced
          // LicenseService program. The target path is that name with .exe in the license folder.
          string srvitemName = LoginData.Support_ProductManifest.GetInstallFiles(ftr,
                SelectedProduct.UserFeatures.UserSelectedArchitecture, null).Last().Name;

          // Waits at most 20 seconds for the helper; writing to a pipe that is not connected
          // throws into the catch below.
          await Task.WhenAny(pipeServer.WaitForConnectionAsync(), Task.Delay(20 * 1000));
          await pipe.WriteStringAsync("remove");
          await pipe.WriteStringAsync(Path.Combine(userFolder, srvitemName));
          await pipe.WriteStringAsync(Path.Combine(machFolder, Path.ChangeExtension(srvitemName, ".exe")));
          // The helper gets at most three minutes. On timeout, exitCode stays null and -1000 is
          // returned.
          if (await Task.Run(() => p.WaitForExit(3 * 60 * 1000)))
          {
            exitCode = p.ExitCode;
          }
        }
        catch (Exception)
        {

        }
        finally
        {
          p.Dispose();
        }
      }
      // The service version is queried again even after a failure, so NeedsServiceUpdate reflects
      // the machine afterwards.
      await LoginData.TestFineClientServiceVersion();
      UpdateNeedsServiceUpdate();
      InstallResult = exitCode == 1 ? RESULT_SERVICE_SUCCESS : RESULT_SERVICE_ERROR;
      return exitCode ?? -1000;
    }

    /// <summary>
    /// The elevated helper: a second copy of this program with the /FLS_INSTALL switch, which
    /// connects back over the pipe named after guid. Returned not yet started.
    /// </summary>
    private static System.Diagnostics.Process CreateServiceHelper(Guid guid, string userFolder, string machFolder)
    {
      // The first command-line argument is used as the path of this program. Each argument value
      // is quoted so folders with spaces stay one argument.
      string exePath = Environment.GetCommandLineArgs()[0];
      var p = new System.Diagnostics.Process();
      p.StartInfo.FileName = exePath;
      p.StartInfo.Arguments = $"/FLS_INSTALL \"{guid}\" \"{userFolder}\" \"{machFolder}\"";

      // The "runas" verb only takes effect with UseShellExecute set to true. Start() asks for
      // elevation, so declining the prompt throws and ends up in the caller's catch.
      p.StartInfo.Verb = "runas";
      p.StartInfo.UseShellExecute = true;
      p.StartInfo.CreateNoWindow = true;
      p.StartInfo.ErrorDialog = false;
      p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
      return p;
    }

    internal async Task<int> PerformServiceInstall()
    {
      // A fixed total is shown until the file list is known; it is then replaced by twice the file
      // total.
      TotalProgressValue = 40 * 1000 * 1000;
      UserCanceled = false;
      CanCancel = false;
      CurrentViewId = VIEW_PROGRESS_INFO;

      // The pipe server is created before the helper starts, so the helper's Connect has a server
      // to reach.
      Guid guid = Guid.NewGuid();
      NamedPipeServerStream pipeServer =
         new NamedPipeServerStream("Proxima_" + guid, PipeDirection.InOut);
      var pipe = new StreamString(pipeServer);

      string userFolder = Path.Combine(MachineInfo.Instance.UserInstallPath, "Common");
      string machFolder = MachineInfo.Instance.LicenseInstallPath;
      // Declining the elevation prompt makes Start() throw into the empty catch below.
      var p = CreateServiceHelper(guid, userFolder, machFolder);

      bool result = false;
      int? exitCode = null;

      try
      {
        // The helper is started before the download, so the elevation prompt appears while files
        // are being fetched.
        p.Start();

        var ftr = new User.UserSelectedFeatures(null);
        ftr.ForceProgramSelected("LicenseService");
        var files = new List<ProductFile>(LoginData.Support_ProductManifest.GetInstallFiles(ftr,
              SelectedProduct.UserFeatures.UserSelectedArchitecture, null));
        string targetFolder = userFolder;
        string srvitemName = null;

        int totalsize = 1;
        foreach (var file in files)
        {
          totalsize += file.Size;
        }
        // The bar is split in two: the first half covers the download, and the second covers the
        // time-based estimate while the helper runs, which reaches at most about 95 percent of
        // that half.
        TotalProgressValue = totalsize * 2;

        MachineInfo.Instance.SaveInstallPath();
        if (files.Count > 0)
        {
          Directory.CreateDirectory(targetFolder);
          using (var client = new WebClient())
          {
            int curtotal = 0;
            foreach (var file in files)
            {
              file.ProgressInfo += InstallFile_ProgressInfo;

              // srvitemName keeps the name of the last file that downloaded successfully; that
              // file is what the helper installs.
              bool fresult = await file.InstallFile(client, targetFolder, curtotal);
              if (!fresult)
              {
                InstallResult = RESULT_ERROR;
              }
              else
              {
                srvitemName = file.Name;
              }
              curtotal += file.Size;

              file.ProgressInfo -= InstallFile_ProgressInfo;
              CurrentProgressValue = curtotal;
              if (UserCanceled)
              {
                break;
              }
            }
          }
        }
        if (UserCanceled)
        {
          InstallResult = RESULT_CANCELED;
        }

        // The helper is told to run only when nothing was canceled or failed and a service file is
        // known. The caller set RESULT_SERVICE_SUCCESS, so any RESULT_ERROR from a download leads
        // to the "exit" branch.
        if (!UserCanceled && files.Count > 0 && InstallResult == RESULT_SERVICE_SUCCESS && !String.IsNullOrEmpty(srvitemName))
        {
          // Time-based progress spreads 95 percent of the download total over three minutes in
          // steps of a tenth of a second. Example: totalsize 1,800,001 gives 1,710,000, and
          // 1,710,000 / 180 / 10 = 950 per tenth. After 12.3 seconds the bar stands at curtotal +
          // 123 * 950.
          int curtotal = CurrentProgressValue;
          int totalSeconds = 3 * 60;
          long totalSecondsProgress = 95L * totalsize / 100;
          int progressPerTenth = (int)(totalSecondsProgress / totalSeconds / 10);
          int runSeconds = 0;
          var w = System.Diagnostics.Stopwatch.StartNew();
          CanCancel = false;

          // Waits up to 20 seconds for the helper to connect, leaving early once it has. If it
          // never connects, the writes below throw into the empty catch.
          Task tPipeConnect = pipeServer.WaitForConnectionAsync();
          while (runSeconds < 20)
          {
            await Task.Delay(100);
            long elmilis = w.ElapsedMilliseconds;
            runSeconds = (int)(elmilis / 1000);
            CurrentProgressValue = curtotal + (int)(elmilis / 100 * progressPerTenth);
            if (tPipeConnect.IsCompleted)
              break;
          }

          // The paths sent are the downloaded file in Common and the .exe name in the license
          // folder. The helper refuses paths outside the two folders it got on its command line.
          string srvPath = System.IO.Path.Combine(machFolder, System.IO.Path.ChangeExtension(srvitemName, ".exe"));

          await pipe.WriteStringAsync("run");
          await pipe.WriteStringAsync(Path.Combine(userFolder, srvitemName));
          await pipe.WriteStringAsync(srvPath);

          // Then waits until three minutes after the start in total, polling the helper every 100
          // ms. A helper still running after that counts as a failure.
          while (runSeconds < totalSeconds)
          {
            await Task.Delay(100);
            long elmilis = w.ElapsedMilliseconds;
            runSeconds = (int)(elmilis / 1000);
            CurrentProgressValue = curtotal + (int)(elmilis / 100 * progressPerTenth);
            if (p.HasExited)
              break;
          }
          // Success needs exit code 1 here and, after the finally, a non-empty version from
          // TestFineClientServiceVersion.
          if (p.HasExited)
          {
            result = p.ExitCode == 1;
            exitCode = p.ExitCode;
          }
          else
          {
            result = false;
          }
        }
        else
        {
          // "exit" is written once the helper has connected, so that it does not block on its
          // read; a helper that ends without connecting is not waited for.
          Task tPipeConnect = pipeServer.WaitForConnectionAsync();
          while (!tPipeConnect.IsCompleted && !p.HasExited)
            await Task.Delay(100);
          await pipe.WriteStringAsync("exit");
        }

      }
      catch (Exception)
      {

      }
      finally
      {
        // The helper process and the pipe are released on every path, including a refused prompt.
        p.Dispose();
        pipeServer.Dispose();
      }
      string instVer = await LoginData.TestFineClientServiceVersion();
      UpdateNeedsServiceUpdate();
      if (result && !String.IsNullOrEmpty(instVer))
      {
        InstallResult = RESULT_SERVICE_SUCCESS;
        return 1;
      }
      else
      {
        InstallResult = RESULT_SERVICE_ERROR;
        // Returns the helper's exit code, or -1000 when there is none. That happens on cancel, a
        // refused prompt, a timeout, or the "exit" branch, where the exit code is not read.
        return exitCode ?? -1000;
      }
    }

    /// <summary>
    /// The elevated side of the pipe protocol. It blocks on Connect until the installer's server
    /// exists. Return codes: 1 means installed and the service answered. -2 means an empty command,
    /// which includes end of stream. -3 or -4 means a path outside the allowed source or target
    /// folder. -7 means the service did not answer after install. 0 means the installer sent
    /// "exit". -1 means an exception, or an install that did not return 1. "remove" returns
    /// DoRemoveService's code.
    /// </summary>
    internal static int ServiceInstallClient(string pipeGuid, string sourcePath, string targetPath)
    {
      // Commands are read in a loop. A request is a command followed by a source path and a target
      // path, read in that order.
      NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "Proxima_" + pipeGuid, PipeDirection.InOut);

      pipeClient.Connect();
      var pipe = new StreamString(pipeClient);
      try
      {
        while (true)
        {
          var cmd = pipe.ReadString();
          if (cmd == "run" || cmd == "remove")
          {
            var sourceFile = pipe.ReadString();
            var targetFile = pipe.ReadString();
            // Both paths must start with the folder passed on this process's command line,
            // compared as plain prefixes that ignore case.
            if (!sourceFile.StartsWith(sourcePath, StringComparison.OrdinalIgnoreCase))
            {
              return -3;
            }
            if (!targetFile.StartsWith(targetPath, StringComparison.OrdinalIgnoreCase))
            {
              return -4;
            }
            // "remove" returns what DoRemoveService returns: 1 on success, -5 otherwise.
            if (cmd == "remove")
            {
              return GaldaRel.DoRemoveService(sourceFile, targetFile);
            }

            // After a successful install, the service is asked for its version up to five times
            // with an argument of 1000. The first non-null answer returns 1.
            int install = GaldaRel.DoInstallService(sourceFile, targetFile);
            if (install == 1)
            {
              for (int i = 0; i < 5; i++)
              {
                string ssver = GaldaRel.GetApiServiceVersionSync(1000);
                if (ssver != null)
                {
                  return install;
                }
              }
              return -7;
            }
            return -1;
          }
          else if (cmd == "exit")
          {
            System.Windows.MessageBox.Show("exit");
            return 0;
          }
          else
          {
            // An unknown non-empty command is shown, and the loop reads the next command.
            if (string.IsNullOrEmpty(cmd))
              return -2;
            System.Windows.MessageBox.Show("???" + cmd);
          }
        }
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show(ex.Message);
      }
      return -1;
    }

    /// <summary>
    /// Picks the suggested product after a sign-in change. An unknown value falls back to GEO5.
    /// Demo accounts get the full demo edition, and others get the item built with the current
    /// product version and the account's new programs.
    /// </summary>
    private void LoginData_LoginStateChanged(object sender, EventArgs e)
    {
      ProductDefinition prodDef = null;
      string manifestVersion = null;

      switch (LoginData.SuggestedProduct)
      {
        case ProductGroup.GEO5:
          prodDef = GEO5_ProductDefinition;
          manifestVersion = this.LoginData?.GEO5_ProductManifest?.Version;
          ProductTab = VIEWTAB_GEO5;
          break;
        case ProductGroup.FINEC:
          prodDef = FINEC_ProductDefinition;
          manifestVersion = this.LoginData?.FINEC_ProductManifest?.Version;
          ProductTab = VIEWTAB_FINEC;
          break;
        case ProductGroup.TRUSS4:
          prodDef = TRUSS4_ProductDefinition;
          manifestVersion = this.LoginData?.TRUSS4_ProductManifest?.Version;
          ProductTab = VIEWTAB_TRUSS4;
          break;
        default:
          prodDef = GEO5_ProductDefinition;
          manifestVersion = this.LoginData?.GEO5_ProductManifest?.Version;
          ProductTab = VIEWTAB_GEO5;
          break;
      }
      // The service state is rechecked on every sign-in change, before the new product is built.
      UpdateNeedsServiceUpdate();
      if (!LoginData.IsDemoversion)
      {
        SelectedProduct = ProductEditionItem.CreateProximaItem(prodDef, manifestVersion, ProductEditionItem.CurrentProductVersion, LoginData.NewPrograms);
      }
      else
      {
        SelectedProduct = ProductEditionItem.CreateCurrentFullDemoversion(prodDef, manifestVersion);
      }
      CurrentViewId = VIEW_PRODUCT_INFO;
    }

    /// <summary>
    /// Makes the same choice as a sign-in change, but for the requested group. It is refused while
    /// the progress view is shown and returns whether the switch happened. An open feature or
    /// configuration view is replaced by the product view without saving, and the new
    /// SelectedProduct resets IsInstallChanged.
    /// </summary>
    internal bool SwitchProduct(ProductGroup product)
    {
      if (CurrentViewId == VIEW_PROGRESS_INFO)
        return false;
      ProductDefinition prodDef = null;
      string manifestVersion = null;

      switch (product)
      {
        case ProductGroup.GEO5:
          prodDef = GEO5_ProductDefinition;
          manifestVersion = this.LoginData?.GEO5_ProductManifest?.Version;
          ProductTab = VIEWTAB_GEO5;
          break;
        case ProductGroup.FINEC:
          prodDef = FINEC_ProductDefinition;
          manifestVersion = this.LoginData?.FINEC_ProductManifest?.Version;
          ProductTab = VIEWTAB_FINEC;
          break;
        case ProductGroup.TRUSS4:
          prodDef = TRUSS4_ProductDefinition;
          manifestVersion = this.LoginData?.TRUSS4_ProductManifest?.Version;
          ProductTab = VIEWTAB_TRUSS4;
          break;
        default:
          prodDef = GEO5_ProductDefinition;
          manifestVersion = this.LoginData?.GEO5_ProductManifest?.Version;
          ProductTab = VIEWTAB_GEO5;
          break;
      }
      UpdateNeedsServiceUpdate();
      if (!LoginData.IsDemoversion)
      {
        SelectedProduct = ProductEditionItem.CreateProximaItem(prodDef, manifestVersion, ProductEditionItem.CurrentProductVersion, LoginData.NewPrograms);
      }
      else
      {
        SelectedProduct = ProductEditionItem.CreateCurrentFullDemoversion(prodDef, manifestVersion);
      }
      CurrentViewId = VIEW_PRODUCT_INFO;
      return true;
    }

    /// <summary>
    /// Only forwards to LoginData. This class updates itself when LoginData raises a Loc change.
    /// </summary>
    internal void SetLocalization(string lang)
    {
      LoginData.SetLocalization(lang);
    }
  }
}
