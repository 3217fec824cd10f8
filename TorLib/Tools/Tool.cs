namespace TorLib.Tools
{
    /// <summary>
    /// One unpacked tool (Tor or Privoxy) of a proxy.
    /// </summary>
    public class Tool
    {
        public string ExecutablePath { get; set; }
        public string ConfigurationPath { get; set; }
    }
}
