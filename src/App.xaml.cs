/*
 * Starts the WPF application in one of two modes chosen from the command line. With /FLS_INSTALL
 * and three following values, it runs InstallerData.ServiceInstallClient and shuts down with that
 * exit code, without creating any window. Otherwise it reads login options and builds one
 * localization, three product definitions, LoginData and InstallerData. It then shows the login
 * window and may start a login. Each LoginStateChanged event switches between the login window and
 * a main window that is created on the first login and kept. Handlers set in the constructor and
 * in OnStartup load missing assemblies from embedded resources and show unhandled exceptions in a
 * message box.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Diagnostics;
using Newtonsoft.Json;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using Fine.Proxima.GuiTest.GUI;
using System.Windows.Controls;
using Fine.Proxima.GuiTest.Model;
using Fine.Proxima.GuiTest.Model.Machine;

namespace Fine.Proxima.GuiTest
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created by the startup handler. LoginData_LoginStateChanged shows or hides it.
        /// </summary>
        private Window login;
        /// <summary>
        /// Stays null until the first successful login. After that the same window is shown again
        /// and never rebuilt.
        /// </summary>
        private Window main;

        public App()
        {
            // Set in the constructor, before any startup code runs. Assemblies the runtime cannot
            // find by normal probing can then come from embedded resources from the first
            // reference on.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
        }

        /// <summary>
        /// Looks up a manifest resource named after the requested assembly. "Newtonsoft.Json,
        /// Culture=neutral" becomes "Newtonsoft.Json.dll", and a satellite assembly with culture cs
        /// becomes "cs\Name.resources.dll".
        /// </summary>
        static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly execAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            var path = assemblyName.Name + ".dll";
            // A neutral assembly reports the invariant culture and gets no prefix. Any other
            // culture puts its name in front as a folder-like prefix.
            if (assemblyName.CultureInfo.Equals(CultureInfo.InvariantCulture) == false)
                path = String.Format(@"{0}\{1}", assemblyName.CultureInfo, path);

            using (Stream stream = execAssembly.GetManifestResourceStream(path))
            {
                // Returning null tells the runtime that this handler cannot supply the assembly,
                // so loading fails as it would without the handler.
                if (stream == null) return null;

                var assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                // The assembly is loaded from the byte array in memory, not from a file path.
                return System.Reflection.Assembly.Load(assemblyRawBytes);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Three sources of unhandled exceptions each get a handler: the UI dispatcher,
            // unobserved task exceptions and the AppDomain. Each handler shows its own code number
            // and the full exception text, so a report shows which path caught the error.
            Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show("There was an error in Setup Assistant, code 0012. \n\nPlease contact us at support@vendor.example for assistance. \n\n\n" + e.ExceptionObject.ToString());
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            MessageBox.Show("There was an error in Setup Assistant, code 0013. \n\nPlease contact us at support@vendor.example for assistance. \n\n\n" + e.Exception.ToString());
        }

        /// <summary>
        /// Handled is left unset on the event args, so after the box closes the exception still
        /// counts as unhandled by the dispatcher.
        /// </summary>
        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("There was an error in Setup Assistant, code 0014. \n\nPlease contact us at support@vendor.example for assistance. \n\n\n" + e.Exception.ToString());
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }

        /// <summary>
        /// Reads e.Args twice. The first pass looks only for the /FLS_INSTALL mode; the second
        /// reads the GUI options. Only one of the two branches below runs.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            bool isServiceInstall = false;
            string pipeGuid = null;
            string sourcePath =  null;
            string targetPath = null;
            // Tracks which positional value follows /FLS_INSTALL: 1 for the pipe id, 2 for the
            // source path, 3 for the target path, 0 for none. For "/FLS_INSTALL abc C:\src
            // C:\dst", pipeGuid is abc, sourcePath is C:\src and targetPath is C:\dst. Arguments
            // before the switch or after the third value are ignored.
            int expectParam = 0;
            foreach (string arg in e.Args)
            {
                if (arg.Equals("/FLS_INSTALL", StringComparison.OrdinalIgnoreCase))
                {
                    isServiceInstall = true;
                    expectParam = 1;
                }
                else if (expectParam == 1)
                {
                    pipeGuid = arg;
                    expectParam = 2;
                }
                else if (expectParam == 2)
                {
                    sourcePath = arg;
                    expectParam = 3;
                }
                else if (expectParam == 3)
                {
                    targetPath = arg;
                    expectParam = 0;
                }
            }


            if (isServiceInstall)
            {
                // All three values must be non-empty. A missing one writes "Missing parameters"
                // and exits with code 5.
                if (!(string.IsNullOrEmpty(pipeGuid) || string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(targetPath)))
                {
                    int exitCode = InstallerData.ServiceInstallClient(pipeGuid, sourcePath, targetPath);
                    Application.Current.Shutdown(exitCode);
                }
                else
                {
                    Console.WriteLine("Missing parameters");
                    Application.Current.Shutdown(5);
                }
                // Leaves before any window or login object is created.
                return;
            }
            else
            {

                var expectUser = false;
                var expectPassword = false;
                var expectProduct = false;
                var isSelftUpdate = false;
                var doRemmember = false;
                var doRefreshToken = false;
                // Read before parsing, because both -openlicsvc and the login choices below use
                // it.
                var refreshToken = LoginData.TryLoadRefreshToken();
                string user = null;
                string cpassword = null;
                bool doAnonLogin = false;
                // Support stands for "no product given" here, as it does for DemoProduct.
                ProductGroup suggestedProduct = ProductGroup.Support;
                var expectDemoProduct = false;
                bool doTruss4 = false;
                bool doOpenLicSvcBrowser=false;
                // Each argument goes to the first matching branch in the chain. The argument right
                // after -user therefore always becomes the user name, even if it looks like a
                // flag. After -demo, -cp or -product, a flag tested earlier in the chain is still
                // read as a flag, and the value slot stays open for the next argument.
                foreach (var arg in e.Args)
                {
                    if (arg.Equals("-user", StringComparison.OrdinalIgnoreCase))
                    {
                        expectUser = true;
                        expectPassword = false;
                        expectProduct = false;
                    }
                    else if (expectUser)
                    {
                        user = arg;
                        expectUser = false;
                    }
                    else if (arg.Equals("-cp", StringComparison.OrdinalIgnoreCase))
                    {
                        expectUser = false;
                        expectPassword = true;
                        expectProduct = false;
                    }
                    else if (expectPassword)
                    {
                        cpassword = arg;
                        expectPassword = false;
                    }
                    else if (arg.Equals("-selfupdate", StringComparison.OrdinalIgnoreCase))
                    {
                        isSelftUpdate = true;
                    }
                    else if (arg.Equals("-anon", StringComparison.OrdinalIgnoreCase))
                    {
                        doAnonLogin = true;
                    }
                    else if (arg.Equals("-refresh", StringComparison.OrdinalIgnoreCase))
                    {
                        doRefreshToken = true;
                    }
                    else if (arg.Equals("-truss4", StringComparison.OrdinalIgnoreCase))
                    {
                        doTruss4 = true;
                    }
                    else if (arg.Equals("-remmember", StringComparison.OrdinalIgnoreCase))
                    {
                        doRemmember = true;
                    }
                    else if (arg.Equals("-demo", StringComparison.OrdinalIgnoreCase))
                    {
                        expectDemoProduct = true;
                        // -demo alone chooses GEO5. A following argument starting with F or T
                        // switches to FINEC or TRUSS4. Any other value is used up and GEO5 stays.
                        this.DemoProduct = ProductGroup.GEO5;

                    }
                    else if (expectDemoProduct)
                    {
                        expectDemoProduct = false;
                        if (arg.StartsWith("F", StringComparison.OrdinalIgnoreCase))
                        {
                            this.DemoProduct = ProductGroup.FINEC;
                        }
                        else if (arg.StartsWith("T", StringComparison.OrdinalIgnoreCase))
                        {
                            this.DemoProduct = ProductGroup.TRUSS4;
                        }
                    }
                    // The product-update shortcut passes "-update <product> <version>"; the
                    // product is read as after -product, and the version is not used.
                    else if (arg.Equals("-product", StringComparison.OrdinalIgnoreCase) || arg.Equals("-update", StringComparison.OrdinalIgnoreCase))
                    {
                        expectUser = false;
                        expectPassword = false;
                        expectProduct = true;
                    }
                    else if (expectProduct)
                    {
                        var product = arg;
                        expectProduct = false;
                        // Only the first letter counts, in any case: "-product truss" gives
                        // TRUSS4. An unknown letter is still used up and leaves the earlier
                        // suggestion in place.
                        if (product.StartsWith("G", StringComparison.OrdinalIgnoreCase))
                        {
                            suggestedProduct = ProductGroup.GEO5;
                        }
                        else if (product.StartsWith("F", StringComparison.OrdinalIgnoreCase))
                        {
                            suggestedProduct = ProductGroup.FINEC;
                        }
                        else if (product.StartsWith("T", StringComparison.OrdinalIgnoreCase))
                        {
                            suggestedProduct = ProductGroup.TRUSS4;
                        }
                    }else if (arg.Equals("-openlicsvc", StringComparison.OrdinalIgnoreCase))
                    {
                        doOpenLicSvcBrowser = true;
                    }
                }

                // -truss4 wins over any -product or -update value, whatever their order.
                if (doTruss4)
                {
                    suggestedProduct = ProductGroup.TRUSS4;
                }

                // Opens the URL from GaldaRel.GetServiceClientUrl and exits without showing a
                // window. If a refresh token is stored and a permanent login succeeds, the access
                // token and its validity are added as query parameters. If the login fails or
                // throws, the plain URL is used, and the exception text is shown only on a dev
                // machine.
                if (doOpenLicSvcBrowser)
                {
                       string url = GaldaRel.GetServiceClientUrl();
                        if (!string.IsNullOrEmpty(refreshToken))
                        {
                            try
                            {
                                var logindat = await LoginData.LicAPI_TryPermanentLogin(refreshToken);
                                if (logindat.Success)
                                {
                                    url = url + "?accessToken=" + logindat.AuthToken + "&accessTokenValidUntil=" + logindat.AuthValid;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (MachineInfo.Instance.IsDevMachine)
                                {
                                    MessageBox.Show(ex.Message);
                                }
                            }
                        }
                       
                        Process.Start(new ProcessStartInfo(url));
                        Application.Current.Shutdown();
                        // Stops here so the login objects and windows below are never built.
                        return;
                }

                if (!isSelftUpdate)
                {
                    // Without -selfupdate, a user given with -user is replaced by the stored user
                    // name. Only a self-update start keeps the command-line user.
                    user = LoginData.TryLoadUserName();
                }

                var uiLang = Thread.CurrentThread.CurrentUICulture.Name;

                string startLang = "en";

                // The UI culture picks the start language: names starting with cs or sk (for
                // example "sk-SK") give "cs", every other name gives "en".
                if (uiLang.StartsWith("CS", StringComparison.OrdinalIgnoreCase) || uiLang.StartsWith("SK", StringComparison.OrdinalIgnoreCase))
                {
                    startLang = "cs";
                }

                // The three product definitions and LoginData share this one localization object.
                UILocalization startLoc = new UILocalization(startLang);
                this.GEO5_ProductDef = new ProductDefinition(ProductGroup.GEO5, startLoc);
                this.FINEC_ProductDef = new ProductDefinition(ProductGroup.FINEC, startLoc);
                this.TRUSS4_ProductDef = new ProductDefinition(ProductGroup.TRUSS4, startLoc);
                this.loginData = new LoginData(user, startLoc, isSelftUpdate, suggestedProduct);
                // Subscribed before the window is shown and before any login call below. The login
                // window is also assigned before those calls, because the handler uses this.login.
                loginData.LoginStateChanged += LoginData_LoginStateChanged;
                this.installerData = new InstallerData(loginData, GEO5_ProductDef, FINEC_ProductDef, TRUSS4_ProductDef);
                this.login = new LoginWindow();
                this.login.DataContext = loginData;
                this.login.Show();

                // A self-update start picks exactly one login in this order: a demo product from
                // -demo, -anon as a demo login for the suggested product, -refresh with the stored
                // token, and otherwise a user and password login.
                if (isSelftUpdate)
                {
                    if (this.DemoProduct != ProductGroup.Support)
                    {
                        // for dev purposes
                        loginData.DemoLogin(this.DemoProduct);
                    }
                    else if(doAnonLogin)
                    {
                        loginData.DemoLogin(suggestedProduct);
                    }
                    else if (doRefreshToken)
                    {
                        if (!string.IsNullOrEmpty(refreshToken))
                        {
                            loginData.TryPermanentLogin(refreshToken);
                        }
                    }
                    else
                    {
                        string password = null;
                        // The -cp value is base64 and is unprotected twice with DPAPI, first at
                        // LocalMachine scope and then at CurrentUser scope, then read as UTF-8. A
                        // value of three characters or fewer is skipped. Any failure leaves
                        // password null, and TryLogin is still called.
                        if (cpassword != null && cpassword.Length > 3)
                        {
                            try
                            {
                                var cupass = Convert.FromBase64String(cpassword);
                                var upass = System.Security.Cryptography.ProtectedData.Unprotect(cupass, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                                var pass = System.Security.Cryptography.ProtectedData.Unprotect(upass, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                                password = System.Text.Encoding.UTF8.GetString(pass);
                            }
                            catch
                            {
                                password = null;
                            }

                        }
                        loginData.TryLogin(user, password, doRemmember);
                    }
                }
                else
                {
                    // A normal start uses a demo login after -demo, otherwise a permanent login
                    // when a refresh token is stored. With neither, nothing more happens here and
                    // the login window stays as shown.
                    if (this.DemoProduct != ProductGroup.Support)
                    {
                        // for dev purposes
                        loginData.DemoLogin(this.DemoProduct);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(refreshToken))
                        {
                            loginData.TryPermanentLogin(refreshToken);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// When logged in, the main window is created once, bound to installerData and handed to
        /// installerData.SetMainWindow; then it is shown and the login window hidden. When logged
        /// out, the login window is shown again, but the main window is not hidden here.
        /// </summary>
        private void LoginData_LoginStateChanged(object sender, EventArgs e)
        {
            if (this.loginData.IsLoggedIn)
            {
                if (this.main == null)
                {
                    this.main = new MainWindow();
                    main.DataContext = this.installerData;
                    installerData.SetMainWindow(main);
                }
                this.main.Show();
                this.login.Hide();
            }
            else
            {
                this.login.Show();
            }
        }


        #region Demo
        /// <summary>
        /// Support means no demo was requested. -demo sets this field, and both login branches in
        /// the startup handler check it.
        /// </summary>
        Model.ProductGroup DemoProduct = ProductGroup.Support;

        LoginData loginData;
        /// <summary>
        /// Built at startup from loginData and the three product definitions. It becomes the main
        /// window's data context.
        /// </summary>
        InstallerData installerData;
        ProductDefinition GEO5_ProductDef;
        ProductDefinition FINEC_ProductDef;
        ProductDefinition TRUSS4_ProductDef;
        #endregion Demo


    }
}
