using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TorLib
{
    /// <summary>
    /// Fetches the newest tool archives (tor-&lt;version&gt;.zip, privoxy-&lt;version&gt;.zip) from the
    /// web folder named by the appSettings key ToolsUrl into ZippedToolsDirectory.
    /// </summary>
    public class TorSharpToolFetcher
    {
        internal static readonly string[] ToolNames = { "tor", "privoxy" };
        readonly TorSharpSettings settings;
        readonly HttpClient httpClient;

        public TorSharpToolFetcher(TorSharpSettings settings, HttpClient httpClient)
        {
            this.settings = settings;
            this.httpClient = httpClient;
        }

        /// <summary>
        /// Reads the site's listing; a tool has an update when its newest archive is not yet in
        /// ZippedToolsDirectory, or always when UseExistingTools is off. A site without one of the
        /// tools throws.
        /// </summary>
        public async Task<ToolUpdates> CheckForUpdatesAsync()
        {
            var site = new Uri(ConfigurationManager.AppSettings["ToolsUrl"] ?? throw new ConfigurationErrorsException("appSettings has no ToolsUrl"));
            string listing = await httpClient.GetStringAsync(site);
            var links = Regex.Matches(listing, "href=\"([^\"]+)\"").Cast<Match>().Select(m => Uri.UnescapeDataString(m.Groups[1].Value)).ToList();
            var updates = new ToolUpdates();
            foreach (string tool in ToolNames)
            {
                string link = Newest(links, tool) ?? throw new FileNotFoundException($"{site} has no {tool} archive");
                string path = Path.Combine(settings.ZippedToolsDirectory, Path.GetFileName(link));
                if (!settings.UseExistingTools || !File.Exists(path))
                {
                    updates.Downloads.Add(new KeyValuePair<Uri, string>(new Uri(site, link), path));
                }
            }
            return updates;
        }

        public async Task FetchAsync(ToolUpdates updates)
        {
            Directory.CreateDirectory(settings.ZippedToolsDirectory);
            foreach (var download in updates.Downloads)
            {
                File.WriteAllBytes(download.Value, await httpClient.GetByteArrayAsync(download.Key));
            }
        }

        /// <summary>
        /// The name or link of the tool's archive with the highest version, or null.
        /// </summary>
        internal static string Newest(IEnumerable<string> names, string tool)
        {
            var pattern = new Regex("^" + tool + @"-(\d+(?:\.\d+){1,3})\.zip$", RegexOptions.IgnoreCase);
            return names
                .Select(name => new { name, match = pattern.Match(Path.GetFileName(name)) })
                .Where(archive => archive.match.Success)
                .OrderByDescending(archive => Version.Parse(archive.match.Groups[1].Value))
                .Select(archive => archive.name)
                .FirstOrDefault();
        }
    }

    public class ToolUpdates
    {
        /// <summary>
        /// Archive address and the path it is saved to, for each tool with an update.
        /// </summary>
        internal List<KeyValuePair<Uri, string>> Downloads { get; } = new List<KeyValuePair<Uri, string>>();

        public bool HasUpdate => Downloads.Count > 0;
    }
}
