// Stand-in for the vendor's servers, which cannot be had here. It answers the requests that the
// setup sends to it as its web proxy (absolute URLs), whatever their host:
// - the licence API (paths under /api/): every request is refused; no account, key, date or
//   setting makes it accept;
// - the download server: under /proxima/install.1/2025/ the GEO5, FINEC and TRUSS4 manifests
//   gzipped, under /proxima/install.1/Support/ the Support manifest plain, and under both the
//   files gzipped, addressed by their SHA-256 hash. The manifests are made from the templates in
//   manifests/ and the placeholder files in files/<product>/, whose sizes and hashes it computes.
// It also stands in for the local licensing service, a Windows service that cannot run here, in one
// thing only: on http://localhost:<service port>/api it answers the service's version query with
// {"version":"..."}, the X86 Files Version of LicenseService in the Support manifest it serves. The
// service port is GaldaRel.DefaultPort (55567) unless the second argument gives another; the setup
// then needs port=<that port> in the [local] section of GallaTroSvc.ini.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Fine.Proxima.StandIn
{
    public class VendorStandIn : IDisposable
    {
        public const int DefaultPort = 8888;

        /// <summary>
        /// The local licensing service's default port, as GaldaRel.DefaultPort.
        /// </summary>
        public const int DefaultServicePort = 55567;

        const string RefusalJson = "{\"success\":false,\"message\":\"The licence API stand-in refuses every login.\"}";

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, byte[]> resources = new Dictionary<string, byte[]>();
        readonly int servicePort;
        readonly byte[] serviceVersionJson;

        /// <summary>
        /// The manifests as served, unpacked, by product name; for the README and the tests.
        /// </summary>
        public readonly Dictionary<string, XDocument> Manifests = new Dictionary<string, XDocument>();

        /// <param name="servicePort">When above 0, the licensing service's version query is also
        /// answered on localhost at this port.</param>
        public VendorStandIn(string dataFolder, int port, int servicePort = 0)
        {
            foreach (var template in Directory.GetFiles(Path.Combine(dataFolder, "manifests"), "*.xml"))
            {
                AddProduct(XDocument.Load(template), dataFolder);
            }
            listener.Prefixes.Add($"http://*:{port}/");

            this.servicePort = servicePort;
            if (servicePort > 0)
            {
                string version = Manifests["Support"].Root.Elements("Program")
                    .Where(p => p.Attribute("Name").Value == "LicenseService").Elements("Files")
                    .First(f => f.Attribute("Architecture").Value == "X86").Attribute("Version").Value;
                serviceVersionJson = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\"}}");
                listener.Prefixes.Add($"http://localhost:{servicePort}/");
            }
        }

        void AddProduct(XDocument manifest, string dataFolder)
        {
            string product = manifest.Root.Attribute("Name").Value;
            bool isSupport = product == "Support";
            string basePath = isSupport ? "/proxima/install.1/Support/" : "/proxima/install.1/2025/";
            var files = new XElement("Files");
            var ids = new Dictionary<string, int>();

            foreach (var file in manifest.Root.Elements().Elements("Files").Elements("File").ToList())
            {
                string name = file.Attribute("Name").Value;
                if (!ids.TryGetValue(name, out int id))
                {
                    id = ids.Count + 1;
                    ids[name] = id;
                    byte[] data = File.ReadAllBytes(Path.Combine(dataFolder, "files", product, name));
                    string hash;
                    using (var sha = SHA256.Create())
                    {
                        hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                    }
                    files.Add(new XElement("File", new XAttribute("Name", name), new XAttribute("Id", id),
                        new XAttribute("Size", data.Length), new XAttribute("Hash", hash)));
                    resources[basePath + hash] = Gzip(data);
                }
                file.ReplaceAttributes(new XAttribute("Id", id));
            }
            manifest.Root.AddFirst(files);
            Manifests[product] = manifest;

            byte[] xml = Encoding.UTF8.GetBytes(manifest.ToString());
            if (isSupport)
                resources[basePath + product + ".productxml"] = xml;
            else
                resources[basePath + product + ".productxmlgz"] = Gzip(xml);
        }

        static byte[] Gzip(byte[] data)
        {
            using (var packed = new MemoryStream())
            {
                using (var gz = new GZipStream(packed, CompressionMode.Compress))
                {
                    gz.Write(data, 0, data.Length);
                }
                return packed.ToArray();
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            byte[] body;
            using (var response = context.Response)
            {
                if (servicePort > 0 && context.Request.LocalEndPoint.Port == servicePort)
                {
                    response.StatusCode = path == "/api" ? 200 : 404;
                    body = path == "/api" ? serviceVersionJson : new byte[0];
                }
                else if (path.StartsWith("/api/", StringComparison.Ordinal))
                {
                    response.ContentType = "application/json";
                    body = Encoding.UTF8.GetBytes(RefusalJson);
                }
                else if (!resources.TryGetValue(path, out body))
                {
                    response.StatusCode = 404;
                    body = new byte[0];
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            int servicePort = args.Length > 1 ? int.Parse(args[1]) : DefaultServicePort;
            using (var standIn = new VendorStandIn(AppDomain.CurrentDomain.BaseDirectory, port, servicePort))
            {
                standIn.Start();
                Console.WriteLine($"Vendor stand-in listening on port {port}, licensing service version on localhost:{servicePort}; products: {string.Join(", ", standIn.Manifests.Keys)}");
                new ManualResetEvent(false).WaitOne();
            }
        }
    }
}
