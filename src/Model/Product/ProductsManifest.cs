/*
 * Downloads a product group's XML manifest, gunzipping it when needed, and parses its file list
 * into ProductFile objects keyed by Id. Each file gets a download URL made from its hash under a
 * cloud base, which is chosen by whether the product is the support one. GetInstallFiles maps the
 * user's selected programs and locales, for one architecture, to the distinct files to install.
 * ProductFile.InstallFile then fetches each one through GetFileURL. The parsed document can also
 * be saved, checked or deleted as Manifest.xml in an install folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Markup;
using System.Xml.Linq;

namespace Fine.Proxima.GuiTest.Model.Product
{
    public class ProductsManifest
    {
        /// <summary>
        /// There is one manifest location per product group. All but the support manifest are
        /// gzip-compressed, matching the compressed flag set in CreateFromOnline.
        /// </summary>
        const string GEO5_OnlineManifestUrl = "http://cdn-s3-eu.vendor.example/proxima/install.1/2025/GEO5.productxmlgz";
        const string FINEC_OnlineManifestUrl = "http://cdn-s3-eu.vendor.example/proxima/install.1/2025/FINEC.productxmlgz";
        const string TRUSS4_OnlineManifestUrl = "http://cdn-s3-eu.vendor.example/proxima/install.1/2025/TRUSS4.productxmlgz";
        const string Support_OnlineManifestUrl = "http://cdn-s3-eu.vendor.example/proxima/install.1/Support/Support.productxml";

        /// <summary>
        /// File downloads resolve a hash relative to this base. The trailing slash makes the hash
        /// append as a new segment instead of replacing the last one.
        /// </summary>
        const string CloudMasterUrl2025 = "http://cdn-cf.vendor.example/proxima/install.1/2025/";

        const string CloudMasterUrlSupport = "http://cdn-cf.vendor.example/proxima/install.1/Support/";

        public const string ManifestFileName = "Manifest.xml";

        public readonly bool IsSupport;
        /// <summary>
        /// Gets the product version
        /// </summary>
        public readonly string Version;
        protected readonly XDocument XDoc;
        protected readonly ProductProduct Product;
        protected Uri OnlineSourcePath { get; }
        protected Uri CloudSourcePath { get; }

        /// <summary>
        /// All files listed under the root Files element, keyed by Id. GetInstallFiles resolves
        /// program and locale file references through it.
        /// </summary>
        protected readonly Dictionary<int, ProductFile> ProductFiles = new Dictionary<int, ProductFile>();
        /// <summary>
        /// Used as a set of file names. The value is always true, and a repeated name simply
        /// overwrites its entry.
        /// </summary>
        protected readonly Dictionary<string, bool> KnownFiles = new Dictionary<string,bool>();

        /// <summary>
        /// Required attributes are read directly, so a missing Version, Name, Files, Id, Size or
        /// Hash throws, as does a non-numeric Id or Size. CreateFromOnline turns any such failure
        /// into a null result.
        /// </summary>
        private ProductsManifest(Uri onlinePath, XDocument document)
        {
            OnlineSourcePath = new Uri(onlinePath, ".");
            XDoc = document;
            Version = XDoc.Root.Attribute("Version").Value;
            var productName = XDoc.Root.Attribute("Name").Value;
            Product = new ProductProduct(productName, document.Root);
            // The product named "Support", in any letter case, gets the support download base
            // below.
            IsSupport = string.Equals(Product.Name, "Support", StringComparison.OrdinalIgnoreCase);

            //Files
            var filesElement = XDoc.Root.Element("Files");
            foreach (var item in filesElement.Elements("File"))
            {
                var fileName = item.Attribute("Name").Value;
                var fileId = int.Parse(item.Attribute("Id").Value);
                var fileSize = int.Parse(item.Attribute("Size").Value);
                var fileHash = item.Attribute("Hash").Value;

                var pfile = new ProductFile(this, fileName, fileHash, fileSize, fileId);
                // Dictionary.Add throws on a repeated Id, so file Ids must be unique in the
                // manifest.
                this.ProductFiles.Add(fileId, pfile);
                this.KnownFiles[fileName] = true;
            }

            if (IsSupport)
            {
                CloudSourcePath = new Uri(CloudMasterUrlSupport);
            }
            else
            {
                CloudSourcePath = new Uri(CloudMasterUrl2025);
            }
        }

        /// <summary>
        /// The name lookup is exact and case-sensitive.
        /// </summary>
        public bool IsKnownFile(string name) => KnownFiles.ContainsKey(name);

        public IEnumerable<string> GetKnownFiles() => KnownFiles.Keys;


        /// <summary>
        /// Picks the manifest URL for the group, reads it fully as UTF-8, gunzipping when flagged,
        /// and parses it. A group without a case here throws. Network errors propagate. Parse or
        /// construction errors return null instead of throwing.
        /// </summary>
        public static async Task<ProductsManifest> CreateFromOnline(ProductGroup productGroup)
        {
            using (var client = new WebClient())
            {
                string url;
                bool compressed = false;

                switch (productGroup)
                {
                    case ProductGroup.GEO5:
                        url = GEO5_OnlineManifestUrl;
                        compressed = true;
                        break;
                    case ProductGroup.FINEC:
                        url = FINEC_OnlineManifestUrl;
                        compressed = true;
                        break;
                    case ProductGroup.TRUSS4:
                        url = TRUSS4_OnlineManifestUrl;
                        compressed = true;
                        break;
                    case ProductGroup.Support:
                        url = Support_OnlineManifestUrl;
                        break;
                    default:
                        throw new Exception("Product not suported");
                }

                var uri = new Uri(url);

                await Task.Delay(10);

                string res;
                var srs = await client.OpenReadTaskAsync(uri);
                if (compressed)
                {
                    using (GZipStream gzStream = new GZipStream(srs, CompressionMode.Decompress))
                    {
                        using (StreamReader sr = new StreamReader(gzStream, Encoding.UTF8))
                        {
                            res = await sr.ReadToEndAsync();
                        }
                    }
                }
                else
                {
                    using (StreamReader sr = new StreamReader(srs, Encoding.UTF8))
                    {
                        res = await sr.ReadToEndAsync();
                    }
                }

                // On a developer machine, the raw XML is also written to the parent of the current
                // directory, named after the group.
                if (Machine.MachineInfo.Instance.IsDevMachine)
                {
                    //Save xml to file, for devs only
                    File.WriteAllText($"..\\prod_{productGroup}.xml", res);
                }

                try
                {
                    var doc = XDocument.Parse(res);
                    var result = new ProductsManifest(uri, doc);
                    return result;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Finds the first Program whose Name matches ignoring case, then the first of its Files
        /// children whose Architecture parses to the requested value, and returns that element's
        /// Version attribute. Returns null when nothing matches or Version is absent. Passing
        /// Unknown matches Files whose Architecture is neither X64 nor X86.
        /// </summary>
        internal string GetProgramVersion(string program, ProductArchitecture architecture)
        {
            var root = Product.Xml;
            //XML struktura dokumentu
            foreach (var item in root.Elements("Program"))
            {
                var progName = item.Attribute("Name").Value;
                if (string.Equals(program, progName, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var filesElement in item.Elements("Files"))
                    {
                        var architectureValue = ProductArchitectureHelper.ParseProductArchitecture(filesElement.Attribute("Architecture").Value);
                        if (architectureValue == architecture)
                        {
                            return filesElement.Attribute("Version")?.Value;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a lookup from program name to its Files element for the architecture, and another
        /// from locale name to the same. It then collects the files referenced by every selected
        /// program and locale. Results are keyed by Id, so a file shared by several programs or
        /// locales appears once. Each referenced Id must exist in ProductFiles, or the indexer
        /// throws.
        /// </summary>
        internal IEnumerable<ProductFile> GetInstallFiles(User.UserSelectedFeatures userFeatures, ProductArchitecture architecture, ProductDefinition proddef)
        {
            var root = Product.Xml;

            var res = new Dictionary<int, ProductFile>();

            //Produkty
            var programDict = new Dictionary<string, XElement>();
            foreach (var item in root.Elements("Program"))
            {
                var programId = item.Attribute("Name").Value;
                foreach (var filesElement in item.Elements("Files"))
                {
                    var architectureValue = ProductArchitectureHelper.ParseProductArchitecture(filesElement.Attribute("Architecture").Value);
                    if (architectureValue == architecture)
                    {
                        // The trailing "_4", "_5" or "_ec" is stripped, so "Foo_5" is found under
                        // the selected name "Foo". When two Program entries reduce to the same
                        // name, the later one wins.
                        if (programId.EndsWith("_4", StringComparison.OrdinalIgnoreCase))
                        {
                            programId = programId.Substring(0, programId.Length - 2);
                        }
                        else if (programId.EndsWith("_5", StringComparison.OrdinalIgnoreCase))
                        {
                            programId = programId.Substring(0, programId.Length - 2);
                        }
                        else if (programId.EndsWith("_ec", StringComparison.OrdinalIgnoreCase))
                        {
                            programId = programId.Substring(0, programId.Length - 3);
                        }
                        // Only the first Files element matching the architecture is kept for each
                        // program.
                        programDict[programId] = filesElement;
                        break;
                    }
                }
            }

            // Locales use the Name unchanged. As with programs, the first Files element matching
            // the architecture wins.
            var localeDict = new Dictionary<string, XElement>();
            foreach (var item in root.Elements("Locale"))
            {
                var locname = item.Attribute("Name").Value;
                foreach (var filesElement in item.Elements("Files"))
                {
                    var architectureValue = ProductArchitectureHelper.ParseProductArchitecture(filesElement.Attribute("Architecture").Value);
                    if (architectureValue == architecture)
                    {
                        localeDict[locname] = filesElement;
                        break;
                    }
                }
            }

            //Query select programs
            var prolst = userFeatures.SelectedProgramsList;

            foreach (var prog in prolst)
            {
                if (programDict.TryGetValue(prog, out var filesElement))
                {
                    foreach (var item in filesElement.Elements("File"))
                    {
                        var id = int.Parse(item.Attribute("Id").Value);
                        // This is the shared ProductFile instance, so the ProgramName set below
                        // stays on it for later callers.
                        var fl = ProductFiles[id];
                        //pozor na _support predponu
                        if (fl.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only an .exe whose name starts with the program name plus an
                            // underscore is labelled, for example "Foo_setup.exe" for "Foo".
                            // ProgramName becomes null when proddef is null.
                            if (fl.Name.StartsWith(prog + "_", StringComparison.OrdinalIgnoreCase))
                            {
                                fl.ProgramName = proddef?.GetLocalizedProgramName(prog);
                            }
                        }
                        res[id] = fl;
                    }
                }
            }

            var loclst = userFeatures.SelectedLocalesList;
            foreach (var loc in loclst)
            {
                if (localeDict.TryGetValue(loc, out var filesElement))
                {
                    foreach (var item in filesElement.Elements("File"))
                    {
                        var id = int.Parse(item.Attribute("Id").Value);
                        res[id] = ProductFiles[id];
                    }
                }
            }

            // The set is deduplicated by Id, so a file needed by several selections is installed
            // once.
            return res.Values;
        }

        /// <summary>
        /// Writes the downloaded document unchanged as Manifest.xml in the target folder. Exists
        /// and Delete look at the same file name.
        /// </summary>
        public void Save(string targetFolder)
        {
            XDoc.Save(Path.Combine(targetFolder, ManifestFileName));
        }

        /// <summary>
        /// Failures to delete, such as a missing folder or a locked file, are ignored.
        /// </summary>
        public void Delete(string targetFolder)
        {
            try
            {
                File.Delete(Path.Combine(targetFolder, ManifestFileName));
            }
            catch { }
        }

        public bool Exists(string targetFolder)
        {
            return File.Exists(Path.Combine(targetFolder, ManifestFileName));
        }

        /// <summary>
        /// The file is addressed by its hash relative to the cloud base chosen in the constructor,
        /// not by its name.
        /// </summary>
        internal Uri GetFileURL(string hash)
        {
            return new Uri(CloudSourcePath, hash);
        }
    }
}
