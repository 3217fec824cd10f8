namespace TorControl
{
    /// <summary>
    /// The main window's choices for adding and switching proxies.
    /// </summary>
    internal class TORControlSettings
    {
        /// <summary>
        /// Comma-separated codes such as "{DE},{FR}"; empty means any exit.
        /// </summary>
        public string Locations { get; set; }
        public int StartPort { get; set; }
        /// <summary>
        /// How many proxies to add.
        /// </summary>
        public int AddNewProc { get; set; }
        public bool OnlyUniqueIP { get; set; }
        /// <summary>
        /// Seconds Tor has to report that it has started.
        /// </summary>
        public int TorTimerValue { get; set; }
        public bool ShowTorWindow { get; set; }
    }
}
