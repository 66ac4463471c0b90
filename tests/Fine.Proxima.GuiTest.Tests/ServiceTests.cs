/*
 * Tests how GaldaRel reads the service port from its INI file and queries the version on that
 * port, then StreamString over a named pipe, then two FileUtil helpers. The constructor keeps the
 * INI file's text, and Dispose writes it back or deletes the file. Because xUnit builds a new
 * instance for each test, every test may overwrite the file.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Fine.Proxima.GuiTest.Model.Machine;
using Fine.Proxima.GuiTest.Util;
using Xunit;

namespace Fine.Proxima.GuiTest.Tests
{
    /// <summary>
    /// The local licensing service as GaldaRel finds and asks it, and the helper's pipe framing.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        readonly string iniPath = GaldaRel.GetConfigFileName();
        readonly string savedIni;

        public ServiceTests()
        {
            savedIni = File.Exists(iniPath) ? File.ReadAllText(iniPath) : null;
            // The INI file's folder may not exist yet, and the tests write the file directly.
            Directory.CreateDirectory(Path.GetDirectoryName(iniPath));
        }

        public void Dispose()
        {
            if (savedIni != null)
                File.WriteAllText(iniPath, savedIni);
            else
                File.Delete(iniPath);
        }

        [Fact]
        public void PortIsReadFromTheLocalSectionOnly()
        {
            // Only the section named local counts, matched without regard to case. The last port
            // line there wins, so the result is 3333.
            File.WriteAllText(iniPath, "[server]\nport=1111\n[LOCAL]\nport=abc\nport = 2222\nport=3333\n");
            Assert.Equal(3333, GaldaRel.GetServicePortFromConfig());

            File.WriteAllText(iniPath, "[local]\nhost=x\n[server]\nport=1111\n");
            // A local section without a port gives null, and the client URL then falls back to
            // DefaultPort. A missing file also gives null.
            Assert.Null(GaldaRel.GetServicePortFromConfig());
            Assert.Equal($"http://localhost:{GaldaRel.DefaultPort}/", GaldaRel.GetServiceClientUrl());

            File.Delete(iniPath);
            Assert.Null(GaldaRel.GetServicePortFromConfig());
        }

        [Fact]
        public async Task ServiceVersionIsAskedOnTheConfiguredPort()
        {
            int port = TestEnvironment.FreePort();
            File.WriteAllText(iniPath, $"[local]\nport={port}\n");
            string reply = "{\"version\":\"2.5.0\"}";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                // Each request is answered with the value reply holds at that moment, so changing
                // reply between calls changes what the next query sees.
                _ = Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        try
                        {
                            var context = listener.GetContext();
                            byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/api" ? reply : "");
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                    }
                });

                // The query goes to /api on the port from the INI file. A body that is not version
                // JSON gives null, and the sync variant reads the version the same way.
                Assert.Equal("2.5.0", await GaldaRel.GetApiServiceVersion(5000));
                reply = "<html>not the service</html>";
                Assert.Null(await GaldaRel.GetApiServiceVersion(5000));
                reply = "{\"version\":\"2.6.0\"}";
                Assert.Equal("2.6.0", GaldaRel.GetApiServiceVersionSync(5000));
            }
            // Outside the using block the listener is closed, so nothing answers and the query
            // gives null.
            Assert.Null(await GaldaRel.GetApiServiceVersion(5000));
        }

        [Fact]
        public async Task PipeCarriesTheHelpersCommandsAndEndsWithEmpty()
        {
            string name = "Proxima_" + Guid.NewGuid();
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut))
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            {
                Task connected = server.WaitForConnectionAsync();
                client.Connect(5000);
                await connected;

                var writer = new StreamString(server);
                await writer.WriteStringAsync("remove");
                // The non-ASCII path checks that the UTF-8 byte count is framed, not the character
                // count.
                await writer.WriteStringAsync(@"C:\Users\Žluťoučký kůň\Common\GallaTroSvc.exe");
                // The test expects frames written before Disconnect to still reach the client,
                // followed by "" once the pipe has no more data.
                server.Disconnect();

                var reader = new StreamString(client);
                Assert.Equal("remove", reader.ReadString());
                Assert.Equal(@"C:\Users\Žluťoučký kůň\Common\GallaTroSvc.exe", reader.ReadString());
                Assert.Equal("", reader.ReadString());
            }
        }

        [Fact]
        public void FolderChecksAndSafeDelete()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                Assert.True(FileUtil.IsWritable(folder));
                Assert.Empty(Directory.GetFileSystemEntries(folder));
                // IsWritable is false for a folder that does not exist. The empty-folder check
                // above shows that the earlier IsWritable call leaves no file behind.
                Assert.False(FileUtil.IsWritable(Path.Combine(folder, "missing")));

                var file = new FileInfo(Path.Combine(folder, "old.exe"));
                File.WriteAllText(file.FullName, "old");
                Assert.True(file.DeleteRealSafe());
                Assert.False(File.Exists(file.FullName));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
