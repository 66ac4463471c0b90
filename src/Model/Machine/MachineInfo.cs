/*
 * Manages a local Windows service and gathers per-user and machine facts for the installer.
 * GaldaRel checks whether the service is registered, reads its port from the [local] section of an
 * ini under CommonApplicationData, and asks its local HTTP API for a version. It also removes or
 * installs the service by running the executable with -uninstall or -install. MachineInfo is a
 * lazily created singleton that resolves folders, the remembered install path and OS architecture,
 * and it reads the service ImagePath that GaldaRel relies on. NativeMethods wraps
 * SHGetKnownFolderPath for the per-user Program Files folder.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using Fine.Proxima.GuiTest.Util;
using Fine.Proxima.GuiTest.Model.Machine;
using System.Diagnostics;
using System.ServiceProcess;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Fine.Proxima.GuiTest.Model.Product;

namespace Fine.Proxima.GuiTest.Model.Machine
{
    /// <summary>
    /// ServiceName is used here both as the Windows service name and as the name of its config
    /// folder and ini file.
    /// </summary>
    static class GaldaRel
    {
        private const bool DebugCommands = false;

        public const string ServiceName = "GallaTroSvc";

        /// <summary>
        /// Counts as installed when the service's registry key holds a string ImagePath; whether
        /// the service is running is not checked.
        /// </summary>
        internal static bool IsInstalled()
        {
            return MachineInfo.Instance.GetServiceImagePath(ServiceName) != null;
        }


        /// <summary>
        /// Used whenever the ini yields no usable port.
        /// </summary>
        public const int DefaultPort = 55567;

        /// <summary>
        /// Machine-wide config path, e.g. C:\ProgramData\Fine\GallaTroSvc\GallaTroSvc.ini.
        /// </summary>
        internal static string GetConfigFileName()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fine", GaldaRel.ServiceName);
            return Path.Combine(path, GaldaRel.ServiceName + ".ini");
        }

        /// <summary>
        /// Returns the first parsable port= value inside the first [local] section, matching
        /// case-insensitively. For example, "[LOCAL]" then "port=8080" gives 8080. A missing or
        /// unreadable file, or no such entry, gives null.
        /// </summary>
        internal static int? GetServicePortFromConfig()
        {
            try
            {
                string[] lines = File.ReadAllLines(GetConfigFileName());
                bool isLocal = false;

                foreach (var line in lines)
                {
                    var s = line.Trim();
                    if (string.IsNullOrEmpty(s))
                        continue;
                    if (s.StartsWith("[", StringComparison.Ordinal))
                    {
                        // A new section header after [local] ends the search, so later [local]
                        // sections are never read.
                        if (isLocal)
                            return null;
                        isLocal = s.StartsWith("[local]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (isLocal)
                    {
                        // The line is trimmed but the key is not, so "port = 8080" does not match
                        // because of the space before '='.
                        if (s.StartsWith("port=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Takes everything after the first '='. A non-numeric value is skipped
                            // and scanning continues within the section.
                            var port = s.Substring(s.IndexOf('=') + 1);
                            int p;
                            if(int.TryParse(port, out p))
                            {
                                return p;
                            }
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the "version" string property from the JSON reply, or null if it is absent.
        /// Invalid JSON throws here, and the callers turn that into null.
        /// </summary>
        static string ParseVersionFromApi(string result)
        {
            JObject obj = JObject.Parse(result);
            if (obj == null)
                return null;

            return obj.Value<string>("version");
        }

        internal static string GetServiceClientUrl()
        {
            var port = GaldaRel.GetServicePortFromConfig() ?? GaldaRel.DefaultPort;
            string url = $"http://localhost:{port}/";
            return url;
        }

        /// <summary>
        /// Requests /api with a timeout given in milliseconds. Any failure, such as timeout,
        /// refused connection or bad JSON, yields null instead of an exception.
        /// </summary>
        internal static async Task<string> GetApiServiceVersion(int timeoutms = 1000)
        {
            var port = GaldaRel.GetServicePortFromConfig() ?? GaldaRel.DefaultPort;
            string url = $"http://localhost:{port}/api";

            using (var client = new WebClientWithTimeout(timeoutms))
            {
                try
                {
                    var res = await client.DownloadStringTaskAsync(new Uri(url));
                    return ParseVersionFromApi(res);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Blocking form of GetApiServiceVersion with the same URL, timeout and null-on-failure
        /// rules.
        /// </summary>
        internal static string GetApiServiceVersionSync(int timeoutms = 1000)
        {
            var port = GaldaRel.GetServicePortFromConfig() ?? GaldaRel.DefaultPort;
            string url = $"http://localhost:{port}/api";

            using (var client = new WebClientWithTimeout(timeoutms))
            {
                try
                {
                    var res = client.DownloadString(new Uri(url));
                    return ParseVersionFromApi(res);
                }
                catch
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// Stops the service, finds its executable, and runs it with -uninstall. Returns 1 only
        /// when that process exits within one minute; every other path returns -5. If the service
        /// does not exist, reading Status throws, and the outer catch returns -5 before anything is
        /// run.
        /// </summary>
        internal static int DoRemoveService(string sourceFile, string targetFile)
        {
            // One minute, used both for waiting on the stop and for waiting on the uninstall
            // process.
            TimeSpan waitInterval = new TimeSpan(0, 1, 00);


            ServiceControllerStatus status = ServiceControllerStatus.Stopped;
            try
            {
                using ServiceController sc = new ServiceController(ServiceName);
                status = sc.Status;

                if (status != ServiceControllerStatus.Stopped && status != ServiceControllerStatus.StopPending)
                {
                    // A failed or timed-out stop is ignored, so the uninstall still runs.
                    try
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, waitInterval);
                    }
                    catch { }
                }

                // ImagePath can contain a quoted path, trailing arguments or environment
                // variables; the steps below extract just the executable path.
                string existFile = MachineInfo.Instance.GetServiceImagePath(sc.ServiceName).Trim();

                if (!string.IsNullOrEmpty(existFile))
                {
                    int i = 0;

                    // Quoted form: "\"C:\Svc\svc.exe\" -run" gives C:\Svc\svc.exe, tried as
                    // written and then with variables expanded. If neither exists, existFile keeps
                    // the raw string and the fallback below replaces it.
                    int lastQuot = existFile.IndexOf('"', 1);
                    if (existFile[0] == '"' && lastQuot > 0)
                    {
                        var maybe = existFile.Substring(1, lastQuot - 1);
                        if (File.Exists(maybe))
                        {
                            existFile = maybe;
                        }
                        else
                        {
                            maybe = Environment.ExpandEnvironmentVariables(maybe);
                            if (File.Exists(maybe))
                            {
                                existFile = maybe;
                            }
                        }
                    }
                    else
                    {

                        // Unquoted form: tries ever longer prefixes ending at each space.
                        // "C:\Program Files\Svc\svc.exe -run" tries "C:\Program", then the full
                        // exe path, and stops at the first file that exists. A prefix containing %
                        // is also tried after expansion.
                        while (i < existFile.Length)
                        {
                            int j = existFile.IndexOf(' ', i);
                            if (j == -1) j = existFile.Length;

                            string compare = existFile.Substring(0, j);

                            if (File.Exists(compare))
                            {
                                existFile = compare;
                                break;
                            }
                            else if (compare.Contains("%"))
                            {
                                compare = Environment.ExpandEnvironmentVariables(compare);
                                if (File.Exists(compare))
                                {
                                    existFile = compare;
                                    break;
                                }
                            }

                            i = j + 1;
                        }

                    }

                }

                // Falls back to targetFile if it exists, otherwise to sourceFile, which is not
                // checked.
                if (string.IsNullOrEmpty(existFile) || !File.Exists(existFile))
                {
                    if (File.Exists(targetFile))
                    {
                        existFile = targetFile;
                    }
                    else
                    {
                        existFile = sourceFile;
                    }
                }


                try
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = existFile;
                        p.StartInfo.Arguments = "-uninstall";
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.Start();
                        // Only the exit within the wait counts; the exit code is not inspected.
                        if (p.WaitForExit((int)waitInterval.TotalMilliseconds))
                        {
                            return 1;
                        }
                    }


                    // Reached only when the uninstaller did not exit in time. The executable is
                    // then deleted through FileUtil.DeleteRealSafe and the method still returns
                    // -5.
                    var exe = new FileInfo(existFile);
                    if (exe.Exists)
                    {
                        FileUtil.DeleteRealSafe(exe);
                    }
                }
                catch { }

            }
            catch { }


            return -5;
        }

        /// <summary>
        /// Reinstalls from scratch: it removes any existing service (result ignored), prepares
        /// folders and the ini, copies sourceFile over targetFile, runs -install, and starts the
        /// service. Returns 1 on success, -10 if running the installer throws, and -15 if starting
        /// throws. Exceptions from creating directories, writing the ini or copying are not caught
        /// here.
        /// </summary>
        internal static int DoInstallService(string sourceFile, string targetFile)
        {
            TimeSpan waitInterval = new TimeSpan(0, 1, 00);


            DoRemoveService(sourceFile, targetFile);


            Directory.CreateDirectory(Path.GetDirectoryName(targetFile));

            string configFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fine", GaldaRel.ServiceName);
            Directory.CreateDirectory(configFolder);
            // The same path as GetConfigFileName. An existing ini is left as is, so a configured
            // port survives a reinstall; a missing one is created empty.
            var iniFi = new FileInfo(Path.Combine(configFolder, GaldaRel.ServiceName + ".ini"));
            if (!iniFi.Exists)
            {
                File.WriteAllText(iniFi.FullName, "");
            }

            // The copy runs after the removal step has stopped the service and run its
            // uninstaller, and it overwrites any existing target.
            File.Copy(sourceFile, targetFile, true);

            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = targetFile;
                    p.StartInfo.Arguments = "-install";
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.Start();
                    // Neither a timeout nor the exit code changes the result; the service start is
                    // attempted either way.
                    if (p.WaitForExit((int)waitInterval.TotalMilliseconds))
                    {
                    }
                }
            }
            catch (Exception)
            {
                return -10;
            }

            try
            {
                using ServiceController sc = new ServiceController(ServiceName);
                // Start only requests the start and does not wait for the Running state.
                sc.Start();
                return 1;
            }
            catch (Exception)
            {
                return -15;
            }
        }
    }
    public class MachineInfo
    {
        /// <summary>
        /// Backing field for Instance, created on first access.
        /// </summary>
        static MachineInfo _instance;

        /// <summary>
        /// Per-user Program Files known folder, or LocalAppData\Programs if both lookups fail; the
        /// constructor creates it if missing.
        /// </summary>
        public readonly string UserProgramFiles;

        public readonly string UserStartMenu;
        public readonly string UserDesktop;

        public readonly string MachineProgramFilesX86;
        public readonly string MachineProgramFilesNative;
        public readonly string UserFineLocalAppDataFolder;
        public readonly string UserFineUserAppDataFolder;
        /// <summary>
        /// UserProgramFiles\Fine, the starting value of UserInstallPath.
        /// </summary>
        protected readonly string DefaultInstallPath;
        /// <summary>
        /// Always under the x86 Program Files folder, whatever the OS architecture.
        /// </summary>
        public string LicenseInstallPath { get; }


        /// <summary>
        /// Starts as DefaultInstallPath and is replaced by the HKCU InstallPath string when one
        /// exists; SaveInstallPath persists it.
        /// </summary>
        public string UserInstallPath { get; set; }

        public static MachineInfo Instance
        {
            get { if (_instance == null) _instance = new MachineInfo(); return _instance; }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and formats them as upper-case hex without dashes.
        /// The comparison ignores case, so a lower-case hex hash also matches.
        /// </summary>
        private static bool StringEqualsHash(string value, string hash)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hashValue = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));

                string sHashValue = System.BitConverter.ToString(hashValue).Replace("-", "");
                if (string.Equals(sHashValue, hash, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Set once in the constructor: X64 maps to X64, and X86 or any other OS architecture maps
        /// to X86.
        /// </summary>
        public ProductArchitecture NativeArchitecture
        {
            get;
        }

        public readonly bool IsDevMachine = false;


        public MachineInfo()
        {
            string res;
            // The first attempt creates and initialises the folder if needed. The second asks for
            // the default path without resolving the parent. If both fail, LocalAppData\Programs
            // is used.
            if(!NativeMethods.Succeeded(NativeMethods.SHGetKnownFolderPath(NativeMethods.FOLDERID_UserProgramFiles, NativeMethods.KNOWN_FOLDER_FLAG.KF_FLAG_CREATE | NativeMethods.KNOWN_FOLDER_FLAG.KF_FLAG_INIT, out res)))
            {
                // fall back
                if (!NativeMethods.Succeeded(NativeMethods.SHGetKnownFolderPath(NativeMethods.FOLDERID_UserProgramFiles, NativeMethods.KNOWN_FOLDER_FLAG.KF_FLAG_DEFAULT_PATH | NativeMethods.KNOWN_FOLDER_FLAG.KF_FLAG_NOT_PARENT_RELATIVE, out res)))
                {
                    res = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
                }
            }
            UserProgramFiles = res;
            UserStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            UserDesktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            MachineProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            MachineProgramFilesNative = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            // Ensures the folder exists, since DefaultInstallPath is built inside it.
            if (!Directory.Exists(UserProgramFiles))
                Directory.CreateDirectory(UserProgramFiles);

            DefaultInstallPath = Path.Combine(UserProgramFiles, "Fine");
            UserInstallPath = DefaultInstallPath;

            LicenseInstallPath = Path.Combine(MachineProgramFilesX86, "Fine", "License");

            UserFineLocalAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fine");
            UserFineUserAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fine");

            // Reads the 64-bit view of HKCU. A missing key gives a null installreg, and a missing
            // or non-string value leaves the default in place.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey installreg = root.OpenSubKey(@"SOFTWARE\Fine\Install"))
                {
                    object last = installreg?.GetValue("InstallPath");
                    if (last != null && last is string)
                    {
                        UserInstallPath = (string)last;
                    }
                }
            }



            switch (RuntimeInformation.OSArchitecture)
            {
                case System.Runtime.InteropServices.Architecture.X86:
                    {
                        this.NativeArchitecture = ProductArchitecture.X86;
                    }
                    break;
                case System.Runtime.InteropServices.Architecture.X64:
                    {
                        this.NativeArchitecture = ProductArchitecture.X64;
                    }
                    break;
                default:
                    {
                        this.NativeArchitecture = ProductArchitecture.X86;
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes UserInstallPath to the same key the constructor reads, creating the key if
        /// absent.
        /// </summary>
        public void SaveInstallPath()
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey installreg = root.CreateSubKey(@"SOFTWARE\Fine\Install", true))
                {
                    installreg.SetValue("InstallPath", UserInstallPath, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Deletes the value named productName under UpdateInfo, creating that key if needed. A
        /// missing value is not an error.
        /// </summary>
        public void ResetUpdateInfo(string productName)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (RegistryKey installreg = root.CreateSubKey(@"SOFTWARE\Fine\UpdateInfo", true))
                {
                    installreg.DeleteValue(productName, false);
                }
            }
        }

        /// <summary>
        /// Reads ImagePath from the service's key in the 64-bit HKLM view. Returns null when the
        /// key is missing or the value is not a string.
        /// </summary>
        internal string GetServiceImagePath(string serviceName)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey serviceKey = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, false))
                {
                    object imagePath = serviceKey?.GetValue("ImagePath");
                    if (imagePath != null && imagePath is string)
                    {
                        return (string)imagePath;
                    }


                    return null;
                }
            }
        }
    }

    internal sealed class NativeMethods
    {
        /// <summary>
        /// rfid is marshalled as a pointer to the GUID, and a zero token means the current user.
        /// </summary>
        [DllImport("Shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
        private static extern int SHGetKnownFolderPathImpl(
            [In][MarshalAs(UnmanagedType.LPStruct)]Guid rfid,
            [In]KNOWN_FOLDER_FLAG dwFlags,
            [In][Optional]IntPtr hToken,
            out IntPtr ppszPath);

        /// <summary>
        /// Copies the returned Unicode string and frees the buffer with CoTaskMemFree, because the
        /// caller owns it. On failure the pointer is zero, so the path becomes null and the free
        /// does nothing; the HRESULT is returned as is.
        /// </summary>
        internal static int SHGetKnownFolderPath(Guid rfid, KNOWN_FOLDER_FLAG dwFlags, out string ppszPath)
        {
            IntPtr intPointer;

            int num = SHGetKnownFolderPathImpl(rfid, dwFlags, IntPtr.Zero, out intPointer);

            ppszPath = Marshal.PtrToStringUni(intPointer);
            Marshal.FreeCoTaskMem(intPointer);

            return num;
        }


        /// <summary>
        /// Mirrors the Win32 KNOWN_FOLDER_FLAG values. The package and appcontainer pairs share the
        /// same bits, so those names are aliases.
        /// </summary>
        [Flags]
        public enum KNOWN_FOLDER_FLAG : uint
        {
            KF_FLAG_DEFAULT = 0x00000000,
            KF_FLAG_FORCE_APP_DATA_REDIRECTION = 0x00080000,
            KF_FLAG_RETURN_FILTER_REDIRECTION_TARGET = 0x00040000,
            KF_FLAG_FORCE_PACKAGE_REDIRECTION = 0x00020000,
            KF_FLAG_NO_PACKAGE_REDIRECTION = 0x00010000,
            KF_FLAG_FORCE_APPCONTAINER_REDIRECTION = 0x00020000,
            KF_FLAG_NO_APPCONTAINER_REDIRECTION = 0x00010000,
            KF_FLAG_CREATE = 0x00008000,
            KF_FLAG_DONT_VERIFY = 0x00004000,
            KF_FLAG_DONT_UNEXPAND = 0x00002000,
            KF_FLAG_NO_ALIAS = 0x00001000,
            KF_FLAG_INIT = 0x00000800,
            KF_FLAG_DEFAULT_PATH = 0x00000400,
            KF_FLAG_NOT_PARENT_RELATIVE = 0x00000200,
            KF_FLAG_SIMPLE_IDLIST = 0x00000100,
            KF_FLAG_ALIAS_ONLY = 0x80000000
        }

        /// <summary>
        /// An HRESULT means success when its sign bit is clear, so 0 and other non-negative codes
        /// count as success and failure codes are negative.
        /// </summary>
        internal static bool Succeeded(int hresult)
        {
            return hresult >= 0;
        }


        /// <summary>
        /// Known folder ID that the constructor passes to SHGetKnownFolderPath for the per-user
        /// Program Files folder.
        /// </summary>
        internal static Guid FOLDERID_UserProgramFiles = new Guid("{5CD7AEE2-2219-4A67-B85D-6C9CE15660CB}");
    }
}
