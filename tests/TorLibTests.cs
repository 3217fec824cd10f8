/*
 * Exercises TorLib directly, without the window: unpacking the newest archive of each tool,
 * deciding whether a fetch counts as an update, and turning a refused control-port reply into an
 * exception. Tests that need files work in their own temporary folder and delete it at the end.
 * The control-port test answers from a local TcpListener on a port chosen by the system.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using TorLib;
using Xunit;

namespace tests
{
    /// <summary>
    /// TorLib's own rules and error paths.
    /// </summary>
    public class TorLibTests
    {
        static string TempFolder()
        {
            // A new GUID per call keeps each test's folder apart from the others.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void ConfigureUnpacksTheNewestArchiveOfEachTool()
        {
            string zipped = TempFolder();
            // The versions must be compared as numbers: 0.4.10 beats 0.4.9 and 3.0.34 beats 3.0.4,
            // where plain string order would pick the other archive of each pair.
            foreach (string archive in new[] { "tor-0.4.9.zip", "tor-0.4.10.zip", "privoxy-3.0.34.zip", "privoxy-3.0.4.zip" })
            {
                using (var zip = ZipFile.Open(Path.Combine(zipped, archive), ZipArchiveMode.Create))
                {
                    // Each archive holds one entry named after its tool, for example tor, which is
                    // what the executable path must end in.
                    zip.CreateEntry(archive.Split('-')[0]);
                }
            }
            var proxy = new TorSharpProxy(new TorSharpSettings { ZippedToolsDirectory = zipped, ExtractedToolsDirectory = Path.Combine(zipped, "_data1") });
            proxy.Configure();
            // The extraction folder is named after the archive without its .zip extension, under
            // ExtractedToolsDirectory.
            Assert.Equal(Path.Combine(zipped, "_data1", "tor-0.4.10", "tor"), proxy.Tor.ExecutablePath);
            Assert.Equal(Path.Combine(zipped, "_data1", "privoxy-3.0.34", "privoxy"), proxy.Privoxy.ExecutablePath);
            Directory.Delete(zipped, true);
        }

        [Fact]
        public async Task AnArchiveAlreadyInTheFolderIsNoUpdateUnlessExistingToolsAreNotUsed()
        {
            string zipped = TempFolder();
            using (var client = new HttpClient())
            {
                var settings = new TorSharpSettings { ZippedToolsDirectory = zipped, UseExistingTools = true };
                var fetcher = new TorSharpToolFetcher(settings, client);
                // Starting from an empty folder, a check followed by a fetch should leave exactly
                // one archive per tool.
                await fetcher.FetchAsync(await fetcher.CheckForUpdatesAsync());
                Assert.Equal(2, Directory.GetFiles(zipped).Length);
                // With UseExistingTools on, the archives already in the folder mean no update;
                // turning it off makes the same folder report an update.
                Assert.False((await fetcher.CheckForUpdatesAsync()).HasUpdate);
                settings.UseExistingTools = false;
                Assert.True((await fetcher.CheckForUpdatesAsync()).HasUpdate);
            }
            Directory.Delete(zipped, true);
        }

        [Fact]
        public async Task ARefusedControlCommandThrows()
        {
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint
            // for the control port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var proxy = new TorSharpProxy(new TorSharpSettings());
            proxy.ProxySettings.TorSettings.ControlPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            var refusal = Task.Run(async () =>
            {
                using (var client = await listener.AcceptTcpClientAsync())
                using (var writer = new StreamWriter(client.GetStream()))
                {
                    // Reads the one command line the proxy sends, then answers with a 515 status
                    // line.
                    new StreamReader(client.GetStream()).ReadLine();
                    writer.Write("515 Authentication failed: Password did not match\r\n");
                }
            });
            // The 515 reply must come out of GetNewIdentityAsync as InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => proxy.GetNewIdentityAsync());
            // Awaiting the listener task makes any error on the server side fail the test.
            await refusal;
            listener.Stop();
        }
    }
}
