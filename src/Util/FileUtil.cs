/*
 * Windows file-system helpers built on .NET file APIs and native calls. They delete a file or,
 * when that fails, rename it aside and schedule its removal at reboot. They also read the free
 * space available to the caller, set a directory's last-write time, probe whether a directory can
 * be written, and create symbolic links with flags chosen from the OS version. IsWritable relies
 * on SetDirectoryLastWriteUtc to undo the timestamp change its probe file causes.
 * GetDirectoryFreeSpace throws Win32Exception on failure, while the others return a bool.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Fine.Proxima.GuiTest.Util
{
    static class FileUtil
    {
        /// <summary>
        /// Deletes a file, or moves it aside and schedules its deletion on next boot if it cannot be deleted.
        /// </summary>
        public static bool DeleteRealSafe(this FileInfo fi)
        {
            // Any exception from Delete, such as for a file in use, falls through to the rename
            // path.
            bool success = false;

            try
            {
                fi.Delete();
                success = true;
            }
            catch
            {

            }

            if(!success)
            {
                // try moving
                try
                {
                    // The rename target is the full path plus "_old." and the current Unix time in
                    // seconds, so a.dll becomes a.dll_old. followed by that number. Success is
                    // reported once the rename succeeds, and MoveFileEx with a null target queues
                    // the renamed file for deletion at next reboot.
                    string temporaryOldFilename = fi.FullName + "_old." + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                    fi.MoveTo(temporaryOldFilename);
                    NativeMethods.MoveFileEx(temporaryOldFilename, null, NativeMethods.MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                    success = true;
                }
                catch
                {

                }
            }

            return success;
        }

        public static ulong GetDirectoryFreeSpace(string dirPath)
        {
            var free = NativeMethods.GetDiskFreeSpaceEx(dirPath,
                out ulong lpFreeBytesAvailable,
                out ulong lpTotalNumberOfBytes,
                out ulong lpTotalNumberOfFreeBytes);

            if (!free)
                    throw new System.ComponentModel.Win32Exception();

            // Returns the bytes available to the calling user, which can be less than the volume's
            // total free bytes when quotas apply.
            return lpFreeBytesAvailable;
        }

        public static bool SetDirectoryLastWriteUtc(string dirPath, DateTime lastWriteDate)
        {
            // BackupSemantics is needed to open a directory rather than a file; the using block
            // releases the handle on both return paths.
            using(var dirHandle = NativeMethods.CreateFile(dirPath,
                NativeMethods.EFileAccess.GenericWrite | NativeMethods.EFileAccess.GenericRead,
                FileShare.ReadWrite,
                IntPtr.Zero,
                FileMode.Open,
                NativeMethods.EFileAttributes.BackupSemantics,
                IntPtr.Zero))
            {
                // ToFileTime treats a Utc-kind DateTime as UTC and other kinds as local time; zero
                // pointers for creation and access times leave those unchanged.
                long lpLastWriteTime = lastWriteDate.ToFileTime();
                if(!NativeMethods.SetFileTime(dirHandle, IntPtr.Zero, IntPtr.Zero, ref lpLastWriteTime))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool IsWritable(string dirPath)
        {
            DateTime lastWrite;
            // The probe file gets a random name, a 1-byte buffer and DeleteOnClose, so disposing
            // it at once removes it. Creating it changes the directory's last-write time, which is
            // why that time is saved first and restored afterwards.
            try
            {
                // save old state
                lastWrite = Directory.GetLastWriteTimeUtc(dirPath);

                // test write
                using(var fstream = File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {

                }

                // restore state
                try
                {
                    // A failure to restore the timestamp does not change the result, since the
                    // write itself already succeeded.
                    SetDirectoryLastWriteUtc(dirPath, lastWrite);
                }
                catch
                {

                }

                return true;
            }
            catch
            {

            }

            // Any failure to read the timestamp or create the file means the directory is reported
            // as not writable.
            return false;
        }

        public enum SymbolicLink
        {
            File = 0,
            /// <summary>
            /// The values match the native directory flag bit, so Directory can be OR-ed straight
            /// into the flags.
            /// </summary>
            Directory = 1
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool CreateSymbolicLinkW(
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpSymlinkFileName,
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpTargetFileName,
            int dwFlags);

        // UNPRIVILEGED_USER_CAN_CREATE_SYMBOLIC_LINK flag
        const int SYMBOLIC_LINK_FLAG_ALLOW_UNPRIVILEGED_CREATE = 2;

        internal static bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, FileUtil.SymbolicLink dwFlags = FileUtil.SymbolicLink.File)
        {
            var winver = Environment.OSVersion.Version;
            // The unprivileged-create flag is added only on Windows 10 build 14972 or later, or on
            // a major version of 11 and up. For example, build 19041 requesting a directory link
            // sends 3, and an older build requesting a file link sends 0.
            bool requireUnpriv = winver.Major >= 11 || (winver.Major == 10 && winver.Build >= 14972);

            int opts = 0;
            if(requireUnpriv)
            {
                opts = SYMBOLIC_LINK_FLAG_ALLOW_UNPRIVILEGED_CREATE;
            }

            // append Directory flag if symlink is a directory symlink
            if (dwFlags == SymbolicLink.Directory)
            {
                // Directory flag value 1 is combined with the unprivileged flag value 2 where it is set, giving 3.
                opts |= ((int) SymbolicLink.Directory);
            }

            // Returns the native result as a bool; with SetLastError set, the caller can read the
            // failure code through the last Win32 error.
            return CreateSymbolicLinkW(lpSymlinkFileName, lpTargetFileName, opts);
        }
    }
}
