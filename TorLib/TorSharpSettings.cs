namespace TorLib
{
    /// <summary>
    /// Where the tool archives lie and are unpacked, and how one proxy's Tor and Privoxy run.
    /// </summary>
    public class TorSharpSettings
    {
        public string ZippedToolsDirectory { get; set; }
        public string ExtractedToolsDirectory { get; set; }
        /// <summary>
        /// Keeps archives already downloaded and copies already unpacked.
        /// </summary>
        public bool UseExistingTools { get; set; }
        public bool ShowTor { get; set; }
        public TorSharpPrivoxySettings PrivoxySettings { get; } = new TorSharpPrivoxySettings();
        public TorSharpTorSettings TorSettings { get; } = new TorSharpTorSettings();
    }

    public class TorSharpPrivoxySettings
    {
        /// <summary>
        /// The HTTP proxy port on 127.0.0.1.
        /// </summary>
        public int Port { get; set; }
    }

    public class TorSharpTorSettings
    {
        public int SocksPort { get; set; }
        public int ControlPort { get; set; }
        /// <summary>
        /// Comma-separated country codes such as "{DE},{FR}"; empty means any exit.
        /// </summary>
        public string ExitNodes { get; set; }
        public bool StrictNodes { get; set; }
        public string ControlPassword { get; set; }
    }
}
