/*
 * Drives the main window end to end through App. Each test opens a fresh window, adds proxies on
 * its own port range, presses a button, then checks the entry list, the running processes, the
 * per-port data folders, and the address that the external-IP service reports through each proxy.
 * The environment variables TOR_STUB_EXITS and TOR_STUB_STEP_MS change how the launched Tor
 * behaves for a single test; they are set before the window is created and cleared in finally.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TorControl;
using Xunit;
using Status = TorControl.TORProcess.TORProcessStatus;

namespace tests
{
    /// <summary>
    /// The main window's jobs, against the stand-ins.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Matches by process name, then by full module path, so a same-named process started from
        /// another folder doesn't count.
        /// </summary>
        static bool Running(string executable) =>
            Process.GetProcessesByName(Path.GetFileName(executable)).Any(p => p.MainModule.FileName == executable);

        /// <summary>
        /// One folder per port; for example, port 9418 maps to Data\_data9418 under the base
        /// directory.
        /// </summary>
        static string DataFolder(int port) => Path.Combine(App.BaseDirectory, "Data", $"_data{port}");

        [Fact]
        public void StartFetchesToolsAndEnablesAdd()
        {
            // Removing Data makes the window fetch both archives again, so exactly one archive of
            // each tool should appear.
            if (Directory.Exists(Path.Combine(App.BaseDirectory, "Data")))
            {
                Directory.Delete(Path.Combine(App.BaseDirectory, "Data"), true);
            }
            using (var app = new App())
            {
                App.WaitUntil(() => App.Run(() => app.Form.btnAdd.Enabled));
                Assert.Single(Directory.GetFiles(Path.Combine(App.BaseDirectory, "Data"), "tor-*.zip"));
                Assert.Single(Directory.GetFiles(Path.Combine(App.BaseDirectory, "Data"), "privoxy-*.zip"));
            }
        }

        [Fact]
        public void StartWithToolsSiteUnreachableKeepsAddDisabledAndWritesLogErr()
        {
            string logErr = Path.Combine(App.BaseDirectory, "log.err");
            // Removed first, so the wait below only sees a log written during this run.
            File.Delete(logErr);
            // appSettings can't change once loaded, so the window runs in a domain of its own.
            string config = Path.Combine(App.BaseDirectory, "unreachable.config");
            // A copy of the test config whose tools URL points at port 1 on localhost instead of
            // port 8500.
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("localhost:8500/tools/", "localhost:1/tools/"));
            // A new domain has its own statics, so App builds a fresh UI thread and window there,
            // and they read the altered config.
            var domain = AppDomain.CreateDomain("unreachable", null, new AppDomainSetup { ApplicationBase = App.BaseDirectory, ConfigurationFile = config });
            try
            {
                // UnreachableStart derives from MarshalByRefObject, so its method runs inside the
                // other domain and only the bool comes back.
                var start = (UnreachableStart)domain.CreateInstanceAndUnwrap(typeof(UnreachableStart).Assembly.FullName, typeof(UnreachableStart).FullName);
                Assert.False(start.AddEnabledOnceLogErrIsWritten(logErr));
            }
            finally
            {
                // Unloads the domain even when the assertion fails, so its window and thread don't
                // outlive the test.
                AppDomain.Unload(domain);
            }
        }

        public class UnreachableStart : MarshalByRefObject
        {
            public bool AddEnabledOnceLogErrIsWritten(string logErr)
            {
                using (var app = new App())
                {
                    // log.err appearing marks the failed fetch; Add must still be disabled at that
                    // point.
                    App.WaitUntil(() => File.Exists(logErr));
                    return App.Run(() => app.Form.btnAdd.Enabled);
                }
            }
        }

        [Fact]
        public void AddTwoWithOnlyUniqueAddressesGivesEachItsOwnAddress()
        {
            // Three exits: the stand-in gives proxies three ports apart the same first exit.
            Environment.SetEnvironmentVariable("TOR_STUB_EXITS", "3");
            try
            {
                using (var app = new App())
                {
                    app.Add(9118, onlyUnique: true);
                    // Both calls start from 9118; the second has to move to a port that yields a
                    // different exit address.
                    var entries = app.Add(9118, onlyUnique: true);
                    Assert.Equal(new[] { 9118, 9121 }, entries.Select(p => p.Port));
                    Assert.All(entries, p => Assert.Equal(Status.Success, p.Status));
                    Assert.NotEqual(entries[0].ExternalIP, entries[1].ExternalIP);
                    Assert.All(entries, p => Assert.Contains(p.ExternalIP, new[] { "127.0.0.2", "127.0.0.3", "127.0.0.4" }));
                    // Each proxy must actually serve the address recorded on its entry.
                    Assert.All(entries, p => Assert.Equal(p.ExternalIP, App.GetThrough(p.Port)));
                }
            }
            finally
            {
                // Cleared, so later windows start Tor with default behaviour.
                Environment.SetEnvironmentVariable("TOR_STUB_EXITS", null);
            }
        }

        [Fact]
        public void SwitchGivesTheSelectedProxyANewAddress()
        {
            using (var app = new App())
            {
                var entry = app.Add(9218).Single();
                string before = entry.ExternalIP;
                App.WaitUntil(() => App.Run(() => app.Form.btSwitch.Enabled));
                app.Do(() => app.Form.btSwitch.PerformClick());
                // The entry is polled directly rather than through Run, because the list holds
                // this same entry and it is updated in place.
                App.WaitUntil(() => entry.Status == Status.Success && entry.ExternalIP != before);
                Assert.Equal(entry.ExternalIP, App.GetThrough(entry.Port));
            }
        }

        [Fact]
        public void SwitchAllGivesEveryProxyANewAddress()
        {
            using (var app = new App())
            {
                var entries = app.Add(9318, 2);
                var before = entries.Select(p => p.ExternalIP).ToArray();
                App.WaitUntil(() => App.Run(() => app.Form.btSwitchAll.Enabled));
                app.Do(() => app.Form.btSwitchAll.PerformClick());
                // Compares each proxy's address with its own earlier one, pairing them in list
                // order.
                App.WaitUntil(() => entries.All(p => p.Status == Status.Success) && entries.Select(p => p.ExternalIP).Zip(before, (now, was) => now != was).All(changed => changed));
            }
        }

        [Fact]
        public void DeleteStopsAndRemovesTheSelectedProxy()
        {
            using (var app = new App())
            {
                var entries = app.Add(9418, 2);
                var deleted = entries[0];
                app.Do(() =>
                {
                    // Delete acts on the selected entry.
                    app.Form.lbProcesses.SelectedItem = deleted;
                    app.Form.btDelete.PerformClick();
                });
                // There is no wait after the click, so Delete must finish stopping, removing and
                // cleaning up before PerformClick returns.
                Assert.Equal(new[] { entries[1] }, app.Entries);
                Assert.False(Running(deleted.Proxy.Tor.ExecutablePath));
                Assert.False(Running(deleted.Proxy.Privoxy.ExecutablePath));
                Assert.False(Directory.Exists(DataFolder(deleted.Port)));
                // The remaining proxy must keep working after its neighbour is deleted.
                Assert.Equal(entries[1].ExternalIP, App.GetThrough(entries[1].Port));
            }
        }

        [Fact]
        public void DeleteWhileStartingRemovesTheProxyOnlyOnceTheWindowIsDoneWithTheList()
        {
            // Slows each startup step to 2 seconds, so the delete arrives while the proxy is still
            // starting.
            Environment.SetEnvironmentVariable("TOR_STUB_STEP_MS", "2000");
            try
            {
                using (var app = new App())
                {
                    App.WaitUntil(() => App.Run(() => app.Form.btnAdd.Enabled));
                    // Add is not used here because it waits for the entry to leave Init, and this
                    // test must act before then.
                    app.Do(() =>
                    {
                        app.Form.numStartPort.Value = 10018;
                        app.Form.numAddNewProc.Value = 1;
                        app.Form.btnAdd.PerformClick();
                    });
                    var entry = app.Entries.Single();
                    // The first line in Tor's log shows that Tor is running but not yet done
                    // starting.
                    App.WaitUntil(() => App.Run(() => entry.TorLog.lbLog.Items.Count > 0));
                    app.Do(() =>
                    {
                        app.Form.lbProcesses.SelectedItem = entry;
                        app.Form.btDelete.PerformClick();
                    });
                    // A pool task finishes the delete: it stops the proxy and then removes the
                    // entry while the window's thread walks the list.
                    App.WaitUntil(() => entry.Status == Status.Deleted);
                    app.Do(() =>
                    {
                        var watch = Stopwatch.StartNew();
                        // The stopwatch spans the whole loop, so the UI thread stays inside this
                        // enumeration of the binding source for about 3 seconds in total, however
                        // many entries it holds.
                        foreach (var listed in (BindingSource)app.Form.lbProcesses.DataSource)
                        {
                            while (watch.ElapsedMilliseconds < 3000)
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                        }
                    });
                    // The entry may disappear only after the UI thread leaves the loop above.
                    App.WaitUntil(() => app.Entries.Length == 0);
                    Assert.False(Running(entry.Proxy.Tor.ExecutablePath));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TOR_STUB_STEP_MS", null);
            }
        }

        [Fact]
        public void DeleteAllStopsAndRemovesEveryProxy()
        {
            using (var app = new App())
            {
                var entries = app.Add(9518, 2);
                // No wait follows, so Delete All must stop and remove every proxy before the click
                // returns.
                app.Do(() => app.Form.btDeleteAll.PerformClick());
                Assert.Empty(app.Entries);
                // Each proxy must be both stopped and without its data folder.
                Assert.All(entries, p => Assert.False(Running(p.Proxy.Tor.ExecutablePath) || Directory.Exists(DataFolder(p.Port))));
            }
        }

        [Fact]
        public void DoubleClickShowsTorsLogAgainAfterItsCloseBox()
        {
            using (var app = new App())
            {
                var entry = app.Add(9618).Single();
                // OnDoubleClick is protected, so reflection raises the list box's DoubleClick the
                // way a real double click would.
                var onDoubleClick = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
                app.Do(() => onDoubleClick.Invoke(app.Form.lbProcesses, new object[] { EventArgs.Empty }));
                Assert.True(App.Run(() => entry.TorLog.Visible));
                // The log window must already hold Tor's finished bootstrap line.
                Assert.Contains(App.Run(() => entry.TorLog.lbLog.Items.Cast<string>().ToArray()), line => line.Contains("Bootstrapped 100%"));
                // The close box closes through Form.Close, not Form2's own Close.
                app.Do(() => ((Form)entry.TorLog).Close());
                // After the close box, the log window must be hidden but not disposed, so a later
                // double click can show it again.
                Assert.False(App.Run(() => entry.TorLog.Visible || entry.TorLog.IsDisposed));
                app.Do(() => onDoubleClick.Invoke(app.Form.lbProcesses, new object[] { EventArgs.Empty }));
                Assert.True(App.Run(() => entry.TorLog.Visible));
            }
        }

        [Fact]
        public void ClosingTheWindowStopsEveryProxy()
        {
            // Declared outside the using block so the entry can be checked after Dispose has
            // closed the window.
            TORProcess entry;
            using (var app = new App())
            {
                entry = app.Add(9718).Single();
                Assert.True(Running(entry.Proxy.Tor.ExecutablePath));
            }
            // No wait follows the close, so both Tor and Privoxy must be stopped by the time the
            // window has closed.
            Assert.False(Running(entry.Proxy.Tor.ExecutablePath) || Running(entry.Proxy.Privoxy.ExecutablePath));
        }

        [Fact]
        public void TorTimeoutShorterThanTorsStartFails()
        {
            using (var app = new App())
            {
                // A 1-second Tor timeout ends startup in Error, which still leaves Init, so Add
                // returns.
                var entry = app.Add(9818, timeout: 1).Single();
                Assert.Equal(Status.Error, entry.Status);
                // On failure, the ExternalIP field holds the error text instead of an address.
                Assert.Equal("Couldn't start Tor", entry.ExternalIP);
            }
        }

        [Fact]
        public void StrictNodesOnlyForASingleLocation()
        {
            using (var app = new App())
            {
                app.Do(() => app.Form.clbLocations.SetItemChecked(0, true));
                var single = app.Add(9918).Single();
                // Location 0 stays checked, so this second Add runs with two locations.
                app.Do(() => app.Form.clbLocations.SetItemChecked(1, true));
                // Both Adds start from 9918; Last picks the entry added second.
                var two = app.Add(9918).Last();
                // One location leads to StrictNodes 1, two lead to StrictNodes 0.
                Assert.Contains("StrictNodes 1", File.ReadAllText(single.Proxy.Tor.ConfigurationPath));
                Assert.Contains("ExitNodes {AD},{AE}", File.ReadAllText(two.Proxy.Tor.ConfigurationPath));
                Assert.Contains("StrictNodes 0", File.ReadAllText(two.Proxy.Tor.ConfigurationPath));
            }
        }
    }
}
