using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Fine.Proxima.GuiTest.GUI;
using Fine.Proxima.GuiTest.Model.Machine;
using Fine.Proxima.GuiTest.Model.Product;
using Fine.Proxima.GuiTest.Util;

namespace Fine.Proxima.GuiTest.Model
{
    /// <summary>
    /// The sign-in state behind the login window: the licence API login (password or saved
    /// token) or the demo, the licence it returns, and the manifests loaded after any login.
    /// </summary>
    class LoginData : ObservableObject
    {
        const string LicAPI_LoginUrl = "http://licapi.vendor.example/api/v1/login";
        const string LicAPI_PermanentLoginUrl = "http://licapi.vendor.example/api/v1/refresh";
        const int LicAPI_Timeout = 20000;

        /// <summary>
        /// Beside MachineInfo's SOFTWARE\Fine\Install, in the same registry view.
        /// </summary>
        const string LoginRegistryPath = @"SOFTWARE\Fine\Login";

        /// <summary>
        /// The licence API's answer to a login; JSON names match the members ignoring case.
        /// </summary>
        internal class LicAPI_Result
        {
            public bool Success { get; set; }
            public string AuthToken { get; set; }
            public string AuthValid { get; set; }
            public string RefreshToken { get; set; }
            public int LicenseNumber { get; set; }
            public string CompanyName { get; set; }
            public string CompanyType { get; set; }
            public string Email { get; set; }
            public List<string> Programs { get; set; }
            public bool AllowTruss4 { get; set; }
        }

        private readonly bool isSelfUpdate;
        private Func<UILocalization, string> message;

        public event EventHandler LoginStateChanged;

        internal LoginData(string user, UILocalization loc, bool isSelfUpdate, ProductGroup suggestedProduct)
        {
            SuggestedUser = user;
            Loc = loc;
            this.isSelfUpdate = isSelfUpdate;
            SuggestedProduct = suggestedProduct;
        }

        public string SuggestedUser { get; }

        public ProductGroup SuggestedProduct { get; private set; }

        public UILocalization Loc { get; private set; }

        internal void SetLocalization(string lang)
        {
            Loc = new UILocalization(lang);
            OnPropertyChanged("Loc");
            OnPropertyChanged("Message");
        }

        /// <summary>
        /// What the login window shows while a login runs and when it fails.
        /// </summary>
        public string Message => message?.Invoke(Loc) ?? "";

        private void SetMessage(Func<UILocalization, string> text)
        {
            message = text;
            OnPropertyChanged("Message");
        }

        private bool _isLoggedIn;
        public bool IsLoggedIn
        {
            get { return _isLoggedIn; }
            private set { _isLoggedIn = value; OnPropertyChanged("IsLoggedIn"); }
        }

        private bool _isDemoversion;
        public bool IsDemoversion
        {
            get { return _isDemoversion; }
            private set { _isDemoversion = value; OnPropertyChanged("IsDemoversion"); }
        }

        private int _licenseNumber;
        public int LicenseNumber
        {
            get { return _licenseNumber; }
            private set { _licenseNumber = value; OnPropertyChanged("LicenseNumber"); }
        }

        private string _companyName = "";
        public string CompanyName
        {
            get { return _companyName; }
            private set { _companyName = value; OnPropertyChanged("CompanyName"); }
        }

        private string _companyTypeStr = "";
        public string CompanyTypeStr
        {
            get { return _companyTypeStr; }
            private set { _companyTypeStr = value; OnPropertyChanged("CompanyTypeStr"); }
        }

        private string _email = "";
        public string Email
        {
            get { return _email; }
            private set { _email = value; OnPropertyChanged("Email"); }
        }

        /// <summary>
        /// The program ids the licence covers.
        /// </summary>
        public IList<string> NewPrograms { get; private set; } = new List<string>();

        private bool _allowTruss4;
        public bool AllowTruss4
        {
            get { return _allowTruss4; }
            private set { _allowTruss4 = value; OnPropertyChanged("AllowTruss4"); }
        }

        public ProductsManifest GEO5_ProductManifest { get; private set; }
        public ProductsManifest FINEC_ProductManifest { get; private set; }
        public ProductsManifest TRUSS4_ProductManifest { get; private set; }
        public ProductsManifest Support_ProductManifest { get; private set; }

        /// <summary>
        /// The version the local licensing service reports, null when none answers.
        /// </summary>
        public string FineClientSvcVersion { get; private set; }

        internal async Task<string> TestFineClientServiceVersion()
        {
            FineClientSvcVersion = await GaldaRel.GetApiServiceVersion();
            return FineClientSvcVersion;
        }

        internal async Task<bool> TryLogin(string user, string password, bool remember)
        {
            SetMessage(loc => isSelfUpdate ? loc.Login_SelfUpdateProgress : loc.Login_LoginProgress);
            LicAPI_Result result;
            try
            {
                result = await LicAPI_TryLogin(user, password);
            }
            catch
            {
                SetMessage(loc => loc.Login_LoginFailed);
                return false;
            }
            if (!result.Success)
            {
                SetMessage(loc => loc.Login_LoginBadPassword);
                return false;
            }
            SaveUserName(user);
            SaveRefreshToken(remember ? result.RefreshToken : null);
            return await CompleteLogin(result);
        }

        internal async Task<bool> TryPermanentLogin(string refreshToken)
        {
            SetMessage(loc => isSelfUpdate ? loc.Login_SelfUpdateProgress : loc.Login_LoginProgress);
            LicAPI_Result result;
            try
            {
                result = await LicAPI_TryPermanentLogin(refreshToken);
            }
            catch
            {
                SetMessage(loc => loc.Login_LoginFailed);
                return false;
            }
            if (!result.Success)
            {
                SetMessage(loc => loc.Login_LoginBadPermanent);
                return false;
            }
            // A token the API hands back replaces the saved one.
            if (!string.IsNullOrEmpty(result.RefreshToken))
                SaveRefreshToken(result.RefreshToken);
            return await CompleteLogin(result);
        }

        /// <summary>
        /// Signs in without the licence API. Support keeps the suggested product.
        /// </summary>
        internal async Task DemoLogin(ProductGroup product)
        {
            if (product != ProductGroup.Support)
                SuggestedProduct = product;
            SetMessage(loc => loc.Login_AnonymousProgress);
            await CompleteLogin(null);
        }

        /// <summary>
        /// The manifests, then the service version, then the logged-in state and the event, in
        /// that order, because InstallerData's handler reads all of them. A null licence is the
        /// demo.
        /// </summary>
        private async Task<bool> CompleteLogin(LicAPI_Result licence)
        {
            try
            {
                var geo5 = await ProductsManifest.CreateFromOnline(ProductGroup.GEO5);
                var finec = await ProductsManifest.CreateFromOnline(ProductGroup.FINEC);
                var truss4 = await ProductsManifest.CreateFromOnline(ProductGroup.TRUSS4);
                var support = await ProductsManifest.CreateFromOnline(ProductGroup.Support);
                if (geo5 == null || finec == null || truss4 == null || support == null)
                    throw new InvalidOperationException("manifest");
                GEO5_ProductManifest = geo5;
                FINEC_ProductManifest = finec;
                TRUSS4_ProductManifest = truss4;
                Support_ProductManifest = support;
            }
            catch
            {
                SetMessage(loc => loc.Login_LoginFailed);
                return false;
            }

            IsDemoversion = licence == null;
            LicenseNumber = licence?.LicenseNumber ?? 0;
            CompanyName = licence?.CompanyName ?? "";
            CompanyTypeStr = licence?.CompanyType ?? "";
            Email = licence?.Email ?? "";
            NewPrograms = licence?.Programs ?? new List<string>();
            AllowTruss4 = licence?.AllowTruss4 ?? SuggestedProduct == ProductGroup.TRUSS4;

            await TestFineClientServiceVersion();
            SetMessage(null);
            IsLoggedIn = true;
            LoginStateChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Forgets the saved token and the licence. The manifests stay, because the
        /// LoginStateChanged handlers still read them.
        /// </summary>
        internal void Logout()
        {
            SaveRefreshToken(null);
            IsLoggedIn = false;
            IsDemoversion = false;
            LicenseNumber = 0;
            CompanyName = "";
            CompanyTypeStr = "";
            Email = "";
            NewPrograms = new List<string>();
            AllowTruss4 = false;
            SetMessage(null);
            LoginStateChanged?.Invoke(this, EventArgs.Empty);
        }

        internal static Task<LicAPI_Result> LicAPI_TryLogin(string user, string password)
        {
            return LicAPI_Post(LicAPI_LoginUrl, new { userName = user, password = password });
        }

        internal static Task<LicAPI_Result> LicAPI_TryPermanentLogin(string refreshToken)
        {
            return LicAPI_Post(LicAPI_PermanentLoginUrl, new { refreshToken = refreshToken });
        }

        private static async Task<LicAPI_Result> LicAPI_Post(string url, object request)
        {
            using (var client = new WebClientWithTimeout(LicAPI_Timeout))
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string reply = await client.UploadStringTaskAsync(url, JsonConvert.SerializeObject(request));
                return JsonConvert.DeserializeObject<LicAPI_Result>(reply) ?? new LicAPI_Result();
            }
        }

        internal static string TryLoadUserName()
        {
            return ReadLoginValue("UserName") as string;
        }

        /// <summary>
        /// The saved token, unprotected for the current user; null when none is saved or it
        /// cannot be read.
        /// </summary>
        internal static string TryLoadRefreshToken()
        {
            try
            {
                var data = ReadLoginValue("RefreshToken") as byte[];
                if (data == null)
                    return null;
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return null;
            }
        }

        internal static void SaveUserName(string user)
        {
            WriteLoginValue("UserName", user, RegistryValueKind.String);
        }

        /// <summary>
        /// Saves the token protected for the current user; null removes it.
        /// </summary>
        internal static void SaveRefreshToken(string refreshToken)
        {
            WriteLoginValue("RefreshToken", refreshToken == null ? null
                : ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), null, DataProtectionScope.CurrentUser),
                RegistryValueKind.Binary);
        }

        private static object ReadLoginValue(string name)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey loginreg = root.OpenSubKey(LoginRegistryPath))
                {
                    return loginreg?.GetValue(name);
                }
            }
        }

        private static void WriteLoginValue(string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey loginreg = root.CreateSubKey(LoginRegistryPath, true))
                {
                    if (value == null)
                        loginreg.DeleteValue(name, false);
                    else
                        loginreg.SetValue(name, value, kind);
                }
            }
        }
    }
}
