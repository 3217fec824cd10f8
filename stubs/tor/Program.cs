// Stand-in for the Tor program: the Tor network can't be reached on this machine. It reads the
// configuration file given with -f, prints Tor-like notice lines ending with
// "Bootstrapped 100% (done): Done", serves SOCKS5 on SocksPort (no auth, CONNECT), connecting out
// from its current exit address (one of 127.0.0.0/8 other than 127.0.0.1), and serves the control
// port (AUTHENTICATE, SIGNAL NEWNYM, QUIT). Host names ending in ".localhost" are taken as
// 127.0.0.1. TOR_STUB_EXITS sets how many exit addresses it draws from (default 250); the first
// is the SocksPort's place in them, so proxies three ports apart share it when there are three.
// NEWNYM draws another at random. TOR_STUB_STEP_MS sets the pause before each bootstrap line
// (default 300).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

static class Program
{
    static readonly Random random = new Random();
    static readonly object exitLock = new object();
    static int exitCount;
    static int exitIndex;

    static int Main(string[] args)
    {
        int f = Array.IndexOf(args, "-f");
        if (f < 0 || f + 1 >= args.Length)
        {
            Console.Error.WriteLine("usage: tor -f <torrc>");
            return 1;
        }
        // Only DataDirectory, SocksPort and ControlPort are used; ExitNodes and StrictNodes, which
        // real Tor honours, have no effect here, and a repeated key throws, whereas Tor accepts
        // options such as SocksPort more than once.
        var config = File.ReadAllLines(args[f + 1])
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#"))
            .Select(l => l.Split(new[] { ' ' }, 2))
            .ToDictionary(p => p[0], p => p.Length > 1 ? p[1].Trim() : "", StringComparer.OrdinalIgnoreCase);
        exitCount = int.TryParse(Environment.GetEnvironmentVariable("TOR_STUB_EXITS"), out int n) ? Math.Clamp(n, 1, 60000) : 250;
        int step = int.TryParse(Environment.GetEnvironmentVariable("TOR_STUB_STEP_MS"), out int ms) ? ms : 300;

        Notice($"Tor stand-in 0.4.8 running; read configuration from \"{args[f + 1]}\".");
        if (config.TryGetValue("DataDirectory", out string data))
        {
            Directory.CreateDirectory(data);
        }
        // A missing SocksPort or ControlPort throws here, unlike real Tor, which defaults
        // SocksPort to 9050 and leaves the control port closed.
        exitIndex = Port(config["SocksPort"]) % exitCount;
        Notice($"New circuits exit from {Exit(exitIndex)}");
        foreach (var (key, handler) in new (string, Func<TcpClient, Task>)[] { ("SocksPort", Socks), ("ControlPort", Control) })
        {
            var listener = new TcpListener(IPAddress.Loopback, Port(config[key]));
            listener.Start();
            Notice($"Opened {key} listener on {listener.LocalEndpoint}");
            _ = Serve(listener, handler);
        }
        foreach (string stage in new[] { "0% (starting): Starting", "10% (conn_done): Connected to a relay",
            "14% (handshake): Handshaking with a relay", "75% (enough_dirinfo): Loaded enough directory info to build circuits",
            "90% (ap_handshake_done): Handshake finished with a relay to build circuits",
            "95% (circuit_create): Establishing a Tor circuit", "100% (done): Done" })
        {
            Thread.Sleep(step);
            Notice("Bootstrapped " + stage);
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static int Port(string value) => int.Parse(value.Split(':').Last());

    static void Notice(string text)
    {
        Console.WriteLine($"{DateTime.Now.ToString("MMM dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [notice] {text}");
    }

    static IPAddress Exit(int index) => new IPAddress(new byte[] { 127, 0, (byte)(index / 250), (byte)(index % 250 + 2) });

    static void NewExit()
    {
        lock (exitLock)
        {
            int next;
            do
            {
                next = random.Next(exitCount);
            } while (next == exitIndex && exitCount > 1);
            exitIndex = next;
            Notice($"New circuits exit from {Exit(exitIndex)}");
        }
    }

    static async Task Serve(TcpListener listener, Func<TcpClient, Task> handler)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => handler(client));
        }
    }

    static async Task<byte[]> Read(Stream stream, int count)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, 0, count);
        return buffer;
    }

    static Task Reply(Stream stream, byte code) => stream.WriteAsync(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 }).AsTask();

    static async Task Socks(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                var greeting = await Read(stream, 2);
                if (greeting[0] != 5)
                {
                    return;
                }
                await Read(stream, greeting[1]);
                // Method 0 is always chosen, even when the client did not offer it; real Tor also
                // offers username/password and answers 0xFF when no offered method fits.
                await stream.WriteAsync(new byte[] { 5, 0 });
                var request = await Read(stream, 4);
                IPAddress address;
                switch (request[3])
                {
                    case 1:
                        address = new IPAddress(await Read(stream, 4));
                        break;
                    case 4:
                        address = new IPAddress(await Read(stream, 16));
                        break;
                    case 3:
                        string name = Encoding.ASCII.GetString(await Read(stream, (await Read(stream, 1))[0]));
                        address = name == "localhost" || name.EndsWith(".localhost")
                            ? IPAddress.Loopback
                            : (await Dns.GetHostAddressesAsync(name)).First();
                        break;
                    default:
                        await Reply(stream, 8);
                        return;
                }
                var port = await Read(stream, 2);
                // Only CONNECT is served; real Tor also answers its RESOLVE extensions.
                if (request[1] != 1)
                {
                    await Reply(stream, 7);
                    return;
                }
                using (var remote = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork && IPAddress.IsLoopback(address))
                    {
                        lock (exitLock)
                        {
                            remote.Bind(new IPEndPoint(Exit(exitIndex), 0));
                        }
                    }
                    try
                    {
                        await remote.ConnectAsync(address, port[0] << 8 | port[1]);
                    }
                    catch (SocketException)
                    {
                        await Reply(stream, 5);
                        return;
                    }
                    await Reply(stream, 0);
                    using (var remoteStream = new NetworkStream(remote))
                    {
                        await Task.WhenAny(stream.CopyToAsync(remoteStream), remoteStream.CopyToAsync(stream));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException)
            {
                // The client went away or the name didn't resolve: the connection just ends.
            }
        }
    }

    static async Task Control(TcpClient client)
    {
        using (client)
        using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
        using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
        {
            bool authenticated = false;
            string line;
            try
            {
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    string command = line.Split(' ')[0].ToUpperInvariant();
                    if (command == "AUTHENTICATE")
                    {
                        // No control password is configured, so any credential is accepted.
                        authenticated = true;
                        await writer.WriteLineAsync("250 OK");
                    }
                    else if (command == "QUIT")
                    {
                        await writer.WriteLineAsync("250 closing connection");
                        return;
                    }
                    else if (!authenticated)
                    {
                        await writer.WriteLineAsync("514 Authentication required.");
                        return;
                    }
                    else if (line.Trim().Equals("SIGNAL NEWNYM", StringComparison.OrdinalIgnoreCase))
                    {
                        // Takes effect at once with no rate limit, unlike real Tor, which spaces
                        // out NEWNYM signals.
                        NewExit();
                        await writer.WriteLineAsync("250 OK");
                    }
                    else
                    {
                        await writer.WriteLineAsync($"510 Unrecognized command \"{command}\"");
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
