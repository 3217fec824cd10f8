/*
 * Hosts the application's main window for tests on one shared STA thread with its own message
 * loop, and drives it from the test thread. A hidden Control created on that thread is the Invoke
 * target, so Run moves every read or write of a control onto the UI thread and blocks until it
 * returns. Add fills in the window's inputs, clicks Add and polls with WaitUntil until no entry is
 * left in Init. GetThrough fetches the configured external-IP service through a local proxy port.
 * Tests in the assembly run one at a time, so only one window uses that thread at once.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using TorControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// A main window shown on one UI thread, as Program runs it, driven through its controls.
    /// Disposing closes it.
    /// </summary>
    sealed class App : IDisposable
    {
        /// <summary>
        /// Built once per AppDomain on first use of App, so a test running in a separate domain
        /// gets its own UI thread there.
        /// </summary>
        static readonly Control ui = StartUiThread();
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        public readonly Form1 Form;

        public App()
        {
            Form = Run(() =>
            {
                var form = new Form1();
                form.Show();
                return form;
            });
        }

        static Control StartUiThread()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                // The handle must exist before ready is set, because Control.Invoke throws on a
                // control whose handle hasn't been created.
                control.CreateControl();
                ready.Set();
                // Runs a message loop with no form, so Invoke calls are served until the process
                // ends; the thread is a background thread, so it never keeps the test process
                // alive.
                Application.Run();
            });
            // Windows Forms controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Blocks until the control exists, so the first Run can't arrive too early.
            ready.Wait();
            return control;
        }

        /// <summary>
        /// Control.Invoke waits for the delegate to finish and rethrows its exception on the
        /// caller, so a failure on the UI thread fails the calling test.
        /// </summary>
        public static T Run<T>(Func<T> action) => (T)ui.Invoke(action);

        public void Do(Action action) => Run(() => { action(); return 0; });

        /// <summary>
        /// A snapshot of the list taken on the UI thread; call it again to see later additions or
        /// removals.
        /// </summary>
        public TORProcess[] Entries => Run(() => Form.lbProcesses.Items.Cast<TORProcess>().ToArray());

        /// <summary>
        /// Checks the condition on the caller's thread every 200 ms, so the default of 30 seconds
        /// allows about 150 checks before the Assert fails the test.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Waits for tools, adds proxies from startPort with the window's choices, and waits until
        /// count entries have left Init.
        /// </summary>
        public TORProcess[] Add(int startPort, int count = 1, bool onlyUnique = false, int timeout = 60)
        {
            // Add stays disabled until the tools are in place.
            WaitUntil(() => Run(() => Form.btnAdd.Enabled));
            Do(() =>
            {
                Form.numStartPort.Value = startPort;
                Form.numAddNewProc.Value = count;
                Form.cbOnlyUniqueIP.Checked = onlyUnique;
                Form.numTorTimer.Value = timeout;
                Form.btnAdd.PerformClick();
            });
            // This covers every entry in the list, not only the new ones, and the whole list is
            // returned, so callers index into all the entries.
            WaitUntil(() => Entries.All(p => p.Status != TORProcess.TORProcessStatus.Init));
            return Entries;
        }

        public static string GetThrough(int port)
        {
            using (var handler = new HttpClientHandler { Proxy = new WebProxy($"http://localhost:{port}") })
            using (var client = new HttpClient(handler))
            {
                // .Result blocks until the response arrives; the URL comes from the
                // ExternalIPService app setting.
                return client.GetStringAsync(ConfigurationManager.AppSettings["ExternalIPService"]).Result;
            }
        }

        public void Dispose()
        {
            // Closing runs on the UI thread; closing the window also stops its proxies, as the
            // window-closing test checks.
            Do(() => Form.Close());
        }
    }
}
