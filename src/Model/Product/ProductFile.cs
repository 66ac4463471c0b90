/*
 * Brings one manifest-listed file into a target folder, keeping an existing copy when its length
 * and SHA-256 match and otherwise downloading it again. InstallFile first checks that the file
 * name stays inside the target folder. It then hashes any local copy of the expected length,
 * reporting progress and honouring cancellation through the ProgressInfo event. If the copy is
 * wrong or absent, it streams the gzip-compressed download through one shared buffer into the file
 * while hashing it. A mismatched or cancelled result is deleted.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Fine.Proxima.GuiTest.Model.Product
{
    public class ProductFile
    {
        /// <summary>
        /// The one buffer, 512 KiB, serves both the local hash pass and the copy of the
        /// decompressed download.
        /// </summary>
        const int BufferMaxSize = 1024 * 512;
        const int BufferInitSize = 65536;

        /// <summary>
        /// The owning manifest turns Hash into the download URL, and its IsSupport flag is copied
        /// into IsSupportFile.
        /// </summary>
        public readonly ProductsManifest Manifest;
        public readonly string Name;
        /// <summary>
        /// The expected SHA-256 as hex digits. It is compared ignoring case with the computed
        /// digest.
        /// </summary>
        public readonly string Hash;
        /// <summary>
        /// The expected length of the decompressed file. A local file of any other length is
        /// replaced without being hashed.
        /// </summary>
        public readonly int Size;
        public readonly int Id;
        public readonly bool IsSupportFile;

        /// <summary>
        /// Stays null unless ProductsManifest.GetInstallFiles assigns it for a program's
        /// executable.
        /// </summary>
        public string ProgramName { get; set; }

        public ProductFile(ProductsManifest manifest, string name, string hash, int size, int id)
        {
            Manifest = manifest;
            Name = name;
            Hash = hash;
            Size = size;
            Id = id;
            ProgramName = null;
            IsSupportFile = manifest.IsSupport;
        }

        /// <summary>
        /// Raised once per buffer. A handler sets the ref cancel flag to true to stop InstallFile,
        /// which then returns false.
        /// </summary>
        public event ProgressInfo ProgressInfo;

        private void OnProgressInfo(int curpos, int size, int totalcurpos, ref bool cancel)
        {
            ProgressInfo?.Invoke(this, curpos, size, totalcurpos, ref cancel);
        }

        /// <summary>
        /// Tests containment on full paths with a trailing separator. For example, folder C:\app
        /// becomes C:\app\, so C:\app\x.dll passes while C:\app\..\x.dll (resolving to C:\x.dll)
        /// and the sibling C:\apps\x.dll fail. The comparison ignores case.
        /// </summary>
        private static bool IsPathInFolder(string folder, string path)
        {
            // An empty or null folder is taken as the current directory.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when targetPath\Name ends up with content whose SHA-256 equals Hash.
        /// totalposStart offsets the running total passed to ProgressInfo, so several files can
        /// share one progress scale. Exceptions from the web request or streams propagate without
        /// the cleanup at the end.
        /// </summary>
        public async Task<bool> InstallFile(WebClient client, string targetPath, int totalposStart)
        {
            var srcUrl = Manifest.GetFileURL(Hash);
            var targetFile = Path.Combine(targetPath, Name);
            // A Name that resolves outside targetPath is refused before any file is read, deleted
            // or written.
            if (!IsPathInFolder(targetPath, targetFile))
                return false;

            int curpos = 0;
            int shapos = 0;
            bool doCancel = false;
            
            //Create initial buffer
            var buffer = new byte[BufferMaxSize];

            using (var sha = SHA256.Create())
            {
                //ma soubor lokalne nevadi ani GZIP komprese
                var fi = new FileInfo(targetFile);
                if (fi.Exists)
                {
                    // Only a file of exactly Size bytes is worth hashing. Any other length goes
                    // straight to deletion.
                    if (fi.Length == this.Size)
                    {
                        using (var stream = fi.OpenRead())
                        {
                            int bytesRead;
                            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                            {
                                sha.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                                
                                // Hashing is weighted at a tenth of its bytes on the progress
                                // scale. For example, a 1,000,000-byte file read as 524,288 +
                                // 475,712 bytes adds 52,428 + 47,571 = 99,999 to shapos.
                                shapos += bytesRead / 10;
                                OnProgressInfo(curpos, Size, totalposStart + shapos, ref doCancel);
                                if (doCancel)
                                    return false;
                            }
                            // The loop ends only when bytesRead is 0, so this call just finalises
                            // the digest without adding data.
                            sha.TransformFinalBlock(buffer, 0, bytesRead);
                            // BitConverter yields dash-separated uppercase pairs. Stripping the
                            // dashes leaves the 64-digit hex digest.
                            var localhash = BitConverter.ToString(sha.Hash).Replace("-", "");

                            //Soubor je v lokalkpu OK
                            if (string.Equals(localhash, Hash, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }

                    //nedostupny stary soubor smazeme
                    Util.FileUtil.DeleteRealSafe(fi);
                    // A fresh FileInfo is used so the OpenWrite below reflects the state after
                    // deletion rather than the stale Exists and Length.
                    fi = new FileInfo(targetFile);
                }
                
                if(doCancel)
                    return false;

                // The hash state is reset because the local check may already have fed data into
                // it.
                sha.Initialize();
                using (var fileStream = fi.OpenWrite())
                {
                    using (var srcStream = await client.OpenReadTaskAsync(srcUrl))
                    {
                        // The download is decompressed on the fly, so Size and Hash describe the
                        // decompressed bytes that are written and hashed.
                        using (GZipStream gzStream = new GZipStream(srcStream, CompressionMode.Decompress))
                        {
                            int bytesRead;
                            while ((bytesRead = await gzStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead);
                                sha.TransformBlock(buffer, 0, bytesRead, buffer, 0);

                                curpos += bytesRead;

                                // While the download is still behind twice the hash progress, the
                                // total continues from shapos at a tenth of the download rate,
                                // which keeps the bar from jumping back. With shapos 99,999 and
                                // curpos 150,000, the total is start + 99,999 + 15,000. Once
                                // curpos reaches 199,998, the raw curpos is used.
                                if (curpos < shapos * 2)
                                {
                                    OnProgressInfo(curpos, Size, totalposStart + shapos + curpos / 10, ref doCancel);
                                }
                                else
                                {
                                    OnProgressInfo(curpos, Size, totalposStart + curpos, ref doCancel);
                                }

                                // A cancelled download falls through to the hash check and then
                                // the deletion below.
                                if (doCancel)
                                    break;
                            }

                            sha.TransformFinalBlock(buffer, 0, bytesRead);
    
                            var localhash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();

                            //Soubor je v lokalkpu OK
                            if (string.Equals(localhash, Hash, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                }

                // This is reached on a hash mismatch or a cancel, after the using blocks have
                // closed the write stream so the file can be removed. Delete errors are ignored
                // and the method reports false.
                try
                {
                    fi.Delete();
                }
                catch { }
            }
            return false;
        }
    }
}
