/*
 * Runs the GEO5 install path against VendorStandIn, which is set as the default web proxy. The
 * manifest is fetched through it, the X86 files for one program and one locale are chosen, and
 * each file is installed into a temporary folder and checked by size. The proxy is process-wide,
 * so it is restored in finally.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Fine.Proxima.GuiTest.Model;
using Fine.Proxima.GuiTest.Model.Product;
using Fine.Proxima.GuiTest.Model.User;
using Fine.Proxima.StandIn;
using Xunit;

namespace Fine.Proxima.GuiTest.Tests
{
    public class InstallTests
    {
        const string GEO5ManifestUrl = "http://cdn-s3-eu.vendor.example/proxima/install.1/2025/GEO5.productxmlgz";

        /// <summary>
        /// CreateFromOnline ends by asking MachineInfo, which cannot be made here, so the manifest
        /// is downloaded as it does and handed to the same private constructor.
        /// </summary>
        static ProductsManifest DownloadManifest(string url)
        {
            using (var client = new WebClient())
            using (var packed = new GZipStream(client.OpenRead(url), CompressionMode.Decompress))
            {
                // Single throws unless exactly one non-public instance constructor exists. That
                // constructor takes the manifest URL and the unpacked XML.
                var constructor = typeof(ProductsManifest).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
                return (ProductsManifest)constructor.Invoke(new object[] { new Uri(url), XDocument.Load(packed) });
            }
        }

        [Fact]
        public async Task SelectedFilesOfTheArchitectureAreDownloadedAndHashChecked()
        {
            int port = TestEnvironment.FreePort();
            var previousProxy = WebRequest.DefaultWebProxy;
            string target = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(target);
            using (var standIn = new VendorStandIn(AppDomain.CurrentDomain.BaseDirectory, port))
            {
                standIn.Start();
                WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{port}/", true);
                try
                {
                    var manifest = DownloadManifest(GEO5ManifestUrl);
                    var features = new UserSelectedFeatures(new ProductDefinition(ProductGroup.GEO5, null));
                    features.ForceProgramSelected("Pile");
                    features.UpdateSelection(new LocaleItem(null, "DE") { IsSelected = true });

                    // The expected set is the 32-bit engine, the German help, Pile's executable
                    // and the product icon. Engine64.dll is left out under X86, although the
                    // manifest still knows it.
                    var files = manifest.GetInstallFiles(features, ProductArchitecture.X86, null).ToList();
                    Assert.Equal(new[] { "Engine32.dll", "Help_DE.chm", "Pile_GEO5.exe", "ProductIcons_GEO5.ico" },
                        files.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray());

                    // A local copy with the right size but other content fails the hash and is replaced.
                    var exe = files.Single(f => f.Name == "Pile_GEO5.exe");
                    // A file of exe.Size 'x' characters has the right size but the wrong content,
                    // so InstallFile must download it again. The placeholder text checked
                    // afterwards shows that it did.
                    File.WriteAllText(Path.Combine(target, exe.Name), new string('x', exe.Size));
                    using (var client = new WebClient())
                    {
                        foreach (var file in files)
                        {
                            Assert.True(await file.InstallFile(client, target, 0));
                            Assert.Equal(file.Size, new FileInfo(Path.Combine(target, file.Name)).Length);
                        }
                    }
                    Assert.StartsWith("Placeholder for Pile_GEO5.exe", File.ReadAllText(Path.Combine(target, exe.Name)));
                    Assert.True(manifest.IsKnownFile("Engine64.dll"));
                    Assert.Equal("25010000", manifest.Version);
                }
                finally
                {
                    WebRequest.DefaultWebProxy = previousProxy;
                    Directory.Delete(target, true);
                }
            }
        }
    }
}
