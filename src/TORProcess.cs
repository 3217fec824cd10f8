using System.Threading;
using TorLib;

namespace TorControl
{
    /// <summary>
    /// One proxy of the list: Privoxy on Port, Tor's SOCKS and control ports on the next two.
    /// </summary>
    internal class TORProcess
    {
        public enum TORProcessStatus
        {
            Init, Success, SwitchingIP, Deleting, Deleted, Error
        }
        public int Port { get; set; }
        public TORProcessStatus Status { get; set; }
        /// <summary>
        /// The exit address, or the text of the latest error.
        /// </summary>
        public string ExternalIP { get; set; }
        public TorSharpProxy Proxy { get; set; }
        public TorSharpSettings Settings { get; set; }
        public Form2 TorLog { get; set; }
        public CancellationTokenSource TokenSource { get; set; }
        public CancellationToken Token { get; set; }

        /// <summary>
        /// The list box's text of the entry.
        /// </summary>
        public override string ToString()
        {
            return $"127.0.0.1:{Port}    {Status}    {ExternalIP}";
        }
    }
}
