/*
 * Runs one Tor-plus-Privoxy proxy pair from zipped tool archives. Configure must run first: it
 * unpacks each archive into its own folder under ExtractedToolsDirectory, fills Tor and Privoxy
 * with their paths, and writes a Tor config plus a Privoxy config that forwards to Tor's
 * SocksPort. StartAsync launches both processes from those paths and feeds Tor's output lines to
 * TorRunner.OutputData and a callback. GetNewIdentityAsync talks to the running Tor over its
 * ControlPort, and Stop kills both processes and can delete the extracted tree.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TorLib.Tools;

namespace TorLib
{
    /// <summary>
    /// One local proxy: its own unpacked copy of Tor and Privoxy, Privoxy on 127.0.0.1 forwarding
    /// to Tor's SOCKS port.
    /// </summary>
    public class TorSharpProxy
    {
        /// <summary>
        /// Worked out once; on Windows the executables carry .exe, are not chmod-ed, and Privoxy
        /// gets no --no-daemon.
        /// </summary>
        static readonly bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        Process torProcess;
        Process privoxyProcess;

        public TorSharpProxy(TorSharpSettings settings)
        {
            ProxySettings = settings;
        }

        public TorSharpSettings ProxySettings { get; }
        public Tool Tor { get; private set; }
        public Tool Privoxy { get; private set; }
        public TorRunner TorRunner { get; } = new TorRunner();

        /// <summary>
        /// Unpacks the newest archive of each tool into ExtractedToolsDirectory and writes both
        /// configurations.
        /// </summary>
        public void Configure()
        {
            Tor = Unpack("tor");
            Privoxy = Unpack("privoxy");
            var tor = ProxySettings.TorSettings;
            // With SocksPort 9050 and ControlPort 9051 the file holds SocksPort 9050, ControlPort
            // 9051 and DataDirectory ExtractedToolsDirectory/tor-data, one per line; because the
            // data directory lies inside the extracted tree, Stop removes it when handed that
            // directory.
            var torrc = new StringBuilder()
                .AppendLine($"SocksPort {tor.SocksPort}")
                .AppendLine($"ControlPort {tor.ControlPort}")
                .AppendLine($"DataDirectory {Path.Combine(ProxySettings.ExtractedToolsDirectory, "tor-data")}");
            // ExitNodes is written only when set, and StrictNodes only alongside it, as 1 or 0.
            if (!string.IsNullOrEmpty(tor.ExitNodes))
            {
                torrc.AppendLine($"ExitNodes {tor.ExitNodes}").AppendLine($"StrictNodes {(tor.StrictNodes ? 1 : 0)}");
            }
            File.WriteAllText(Tor.ConfigurationPath, torrc.ToString());
            // Privoxy listens on loopback only, and forward-socks5t with the pattern / sends every
            // request to Tor's SOCKS port, letting Tor resolve host names; the final dot means no
            // further HTTP proxy.
            File.WriteAllText(Privoxy.ConfigurationPath,
                $"listen-address 127.0.0.1:{ProxySettings.PrivoxySettings.Port}\nforward-socks5t / 127.0.0.1:{tor.SocksPort} .\n");
        }

        /// <summary>
        /// Throws FileNotFoundException when ZippedToolsDirectory is missing, when Newest yields no
        /// archive for name, or when the unpacked tree holds no executable of that name.
        /// </summary>
        Tool Unpack(string name)
        {
            string zipped = ProxySettings.ZippedToolsDirectory;
            string archive = TorSharpToolFetcher.Newest(Directory.Exists(zipped) ? Directory.GetFiles(zipped) : new string[0], name)
                ?? throw new FileNotFoundException($"{zipped} has no {name} archive");
            // The folder is named after the archive minus its extension, so tor-win.zip unpacks to
            // ExtractedToolsDirectory/tor-win.
            string folder = Path.Combine(ProxySettings.ExtractedToolsDirectory, Path.GetFileNameWithoutExtension(archive));
            // Without UseExistingTools an old folder is wiped and unpacked again; with it, an
            // existing folder is reused as it stands and extraction is skipped.
            if (!ProxySettings.UseExistingTools && Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            if (!Directory.Exists(folder))
            {
                ZipFile.ExtractToDirectory(archive, folder);
            }
            // Takes the first file with exactly that name anywhere under the folder, whatever the
            // archive's layout.
            string executable = Directory.GetFiles(folder, windows ? name + ".exe" : name, SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new FileNotFoundException($"{archive} holds no {name} executable");
            if (!windows)
            {
                // Zip extraction drops the mode bits.
                Process.Start(new ProcessStartInfo("chmod", $"+x \"{executable}\"") { UseShellExecute = false }).WaitForExit();
            }
            return new Tool { ExecutablePath = Path.GetFullPath(executable), ConfigurationPath = Path.Combine(folder, name + ".conf") };
        }

        /// <summary>
        /// Starts Tor, handing each line it prints to onOutput, and Privoxy.
        /// </summary>
        public Task StartAsync(Action<string> onOutput)
        {
            // Tor and Privoxy are null until Configure has run; only Tor's output is redirected.
            torProcess = Start(Tor, $"-f \"{Tor.ConfigurationPath}\"", true);
            // The handler runs on a thread-pool thread, so OutputData and onOutput change off the
            // caller's thread; a null Data marks the end of the stream and is skipped.
            torProcess.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    TorRunner.OutputData = e.Data;
                    onOutput?.Invoke(e.Data);
                }
            };
            torProcess.BeginOutputReadLine();
            // Without --no-daemon Privoxy forks away from the process that Stop ends.
            privoxyProcess = Start(Privoxy, (windows ? "" : "--no-daemon ") + $"\"{Privoxy.ConfigurationPath}\"", false);
            return Task.CompletedTask;
        }

        Process Start(Tool tool, string arguments, bool redirectOutput)
        {
            return Process.Start(new ProcessStartInfo(tool.ExecutablePath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirectOutput,
                CreateNoWindow = !ProxySettings.ShowTor,
                WorkingDirectory = Path.GetDirectoryName(tool.ExecutablePath)
            });
        }

        /// <summary>
        /// Asks Tor through its control port for new circuits, and so a new exit address.
        /// </summary>
        public async Task GetNewIdentityAsync()
        {
            var tor = ProxySettings.TorSettings;
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(IPAddress.Loopback, tor.ControlPort);
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                using (var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                {
                    // Backslashes are doubled before quotes are escaped, so the backslashes added
                    // for quotes stay single: a password of a"b is sent as AUTHENTICATE "a\"b",
                    // and a null password as AUTHENTICATE "".
                    string password = (tor.ControlPassword ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                    foreach (string command in new[] { $"AUTHENTICATE \"{password}\"", "SIGNAL NEWNYM" })
                    {
                        await writer.WriteLineAsync(command);
                        string reply = await reader.ReadLineAsync();
                        // Each command needs a reply line starting with 250 and a space before the
                        // next one is sent; a closed connection (null) or any other reply throws,
                        // and the message names only the command's first word, so the password
                        // never appears in it.
                        if (reply == null || !reply.StartsWith("250 "))
                        {
                            throw new InvalidOperationException($"Tor's control port refused {command.Split(' ')[0]}: {reply}");
                        }
                    }
                    await writer.WriteLineAsync("QUIT");
                }
            }
        }

        /// <summary>
        /// Ends Tor and Privoxy if they still run, then deletes extractedToolsDirectory unless null.
        /// </summary>
        public void Stop(string extractedToolsDirectory)
        {
            // A process is killed only if it is still running; an exit between that check and Kill
            // ends up in the catch below, and the process is still disposed.
            foreach (Process process in new[] { torProcess, privoxyProcess }.Where(p => p != null))
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                    process.WaitForExit();
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
                {
                    // It ended meanwhile, e.g. killed by name.
                }
                process.Dispose();
            }
            // Cleared so that a second Stop skips the processes and only deals with the directory.
            torProcess = privoxyProcess = null;
            if (extractedToolsDirectory != null && Directory.Exists(extractedToolsDirectory))
            {
                Directory.Delete(extractedToolsDirectory, true);
            }
        }
    }
}
