namespace TorLib
{
    /// <summary>
    /// What a running Tor has printed.
    /// </summary>
    public class TorRunner
    {
        /// <summary>
        /// The latest line of Tor's output.
        /// </summary>
        public string OutputData { get; internal set; }
    }
}
