/*
 * Runs a set of local Tor and Privoxy proxy pairs behind a WinForms list box: it starts them on
 * port triples, waits until Tor reports it is ready, records each one's external IP, switches
 * identities and stops them. Each TORProcess entry's Status is the signal shared between UI calls
 * and background tasks. When Delete is asked to remove an entry that is still starting, it only
 * marks the entry Deleting, and the next background step that sees Deleting calls Delete again to
 * finish the job. Adding an entry runs a three-stage task chain: extract the tools, start the
 * proxy under a lock so that one starts at a time, then poll for readiness and fetch the external
 * IP through the proxy. UpdateList moves list and button refreshes onto the UI thread, and
 * GetTools has to fetch the tool archives before it enables the add button.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorLib;

namespace TorControl
{
    /// <summary>
    /// Owns the list of proxy entries and keeps it bound to form.lbProcesses. Both UI handlers and
    /// thread-pool tasks read and change the same entries and their Status values.
    /// </summary>
    internal class TORProcesses
    {
        /// <summary>
        /// Comes from the ExternalIPService app setting, with ipify as the fallback. The body this
        /// service returns is stored as the entry's ExternalIP, and uniqueness is checked by exact
        /// string equality.
        /// </summary>
        string externalIPService = System.Configuration.ConfigurationManager.AppSettings["ExternalIPService"] ?? "https://api.ipify.org";
        /// <summary>
        /// CheckProcess polls the latest Tor output line until it contains this text, and only then
        /// treats Tor as ready.
        /// </summary>
        string torReadinessStr = "Bootstrapped 100%";
        /// <summary>
        /// Status of Tor's processes
        /// </summary>
        public enum TORProcessesStatus
        {
            Idle, Switching, SwitchingAll, Deleting, DeletingAll, Adding
        }
        readonly Form1 form;
        /// <summary>
        /// Shared by the UI thread and background tasks. Entries are found by Port, which
        /// AddProcesses keeps unique by skipping any start port already in use.
        /// </summary>
        readonly List<TORProcess> processes = new List<TORProcess>();
        /// <summary>
        /// A List&lt;T&gt; raises no change notifications, so the list box only shows additions,
        /// removals and status changes after UpdateList calls ResetBindings on this source.
        /// </summary>
        readonly BindingSource bs = new BindingSource();
        /// <summary>
        /// Held around StartProcess in the AddProcesses chain, so several added entries start their
        /// proxies one after another instead of all at once.
        /// </summary>
        readonly object startLock = new object();

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Binds the list box to the entries through the binding source when the object is built.
        /// Because of this, the form's controls must already exist and UpdateList can refresh them
        /// later.
        /// </summary>
        public TORProcesses(Form1 form)
        {
            this.form = form;
            bs.DataSource = processes;
            form.lbProcesses.DataSource = bs;
        }
        /// <summary>
        /// Delete all processes
        /// </summary>
        public bool DeleteAll()
        {
            // Logs the start only when there are entries. The finish message further down also
            // needs at least one entry to have been stopped.
            if (processes.Count > 0)
            {
                log.Info($"Deleting {processes.Count} processes is started");
            }
            // Kills every process named tor or privoxy that GetProcessesByName returns, whether or
            // not one of these entries started it. This happens before the tracked proxies are
            // stopped.
            foreach (Process pc in Process.GetProcessesByName("tor"))
            {
                pc.Kill();
            }
            foreach (Process pc in Process.GetProcessesByName("privoxy"))
            {
                pc.Kill();
            }
            int deletedCount = 0;
            // Entries that are past Init and not already Deleting or SwitchingIP get stopped here.
            // These can be Success, Error or Deleted.
            List<TORProcess> processesToStop = processes
                .Where(p => p.Status != TORProcess.TORProcessStatus.Init &&
                p.Status != TORProcess.TORProcessStatus.Deleting && p.Status != TORProcess.TORProcessStatus.SwitchingIP)
                .ToList();
            // Init and SwitchingIP entries are only marked Deleting. Their running background
            // tasks check for Deleting and call Delete themselves. Entries that are already
            // Deleting are in neither list and are left to the task handling them.
            List<TORProcess> processesToDelete = processes
                .Where(p => p.Status == TORProcess.TORProcessStatus.Init || p.Status == TORProcess.TORProcessStatus.SwitchingIP)
                .ToList();
            foreach (TORProcess process in processesToDelete)
            {
                process.Status = TORProcess.TORProcessStatus.Deleting;
            }
            foreach (var process in processesToStop)
            {
                process.Status = TORProcess.TORProcessStatus.Deleting;
                // An entry without a Proxy keeps the Deleting status it was just given and is not
                // counted. It stays in the list, so DeleteAll returns false.
                if (process.Proxy != null)
                {
                    try
                    {
                        if (process.TorLog != null)
                        {
                            if (!process.TorLog.IsDisposed)
                            {
                                // The log window belongs to the UI thread, so Close is sent
                                // through Invoke, and only while the window is not disposed.
                                process.TorLog.Invoke(new MethodInvoker(delegate
                                {
                                    process.TorLog.Close();
                                }));
                            }
                        }
                        // Cancelling the token makes any uniqueness loop or pending task that
                        // watches this entry's token stop before the proxy is stopped.
                        process.TokenSource.Cancel();
                        process.Proxy.Stop(process.Settings.ExtractedToolsDirectory);
                        process.Status = TORProcess.TORProcessStatus.Deleted;
                        deletedCount++;
                    }
                    catch (Exception ex) {
                        // A failed stop leaves the entry in the list with Error status and shows
                        // the failure text in its ExternalIP column.
                        CriticalLogger.Error(ex);
                        log.Info($"Deleting process 127.0.0.1:{process.Port} was failed ({ex.Message})");
                        process.Status = TORProcess.TORProcessStatus.Error;
                        process.ExternalIP = $"Failed to delete 127.0.0.1:{process.Port}";
                    }
                }
            }
            if (processes.Count > 0)
            {
                if (deletedCount > 0)
                {
                    log.Info($"Deleting {deletedCount} processes is finished");
                }
            }
            // Only entries marked Deleted are removed. For example, with three entries where one
            // was Init, two are removed, the Init one stays Deleting, and the method returns
            // false.
            processes.RemoveAll(p => p.Status == TORProcess.TORProcessStatus.Deleted);
            UpdateList();
            return processes.Count == 0;
        }

        /// <summary>
        /// Returns the running process with this name whose main module path equals the tool's
        /// ExecutablePath. It returns null when the tool is null or nothing matches. Delete uses it
        /// to kill only the tor and privoxy processes that belong to one entry.
        /// </summary>
        public Process GetProcess(string name, TorLib.Tools.Tool tool)
        {
            if(tool == null)
            {
                return null;
            }
            if (Process.GetProcessesByName(name).Length >= 1)
            {
                foreach (Process pc in Process.GetProcessesByName(name))
                {
                    try
                    {
                        if (pc.MainModule.FileName == tool.ExecutablePath)
                        {
                            return pc;
                        }
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // Another user's process, or one of other bitness, isn't this tool's.
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Delete a TORProcess instance on a specified port of 127.0.0.1
        /// </summary>
        /// <param name="port">Port to select</param>
        public bool Delete(int port)
        {
            // Takes the first entry on this port. Ports are unique, so at most one entry can
            // match.
            TORProcess process = processes.Where(p => p.Port == port).FirstOrDefault();
            if (process != null)
            {
                try
                {
                    // First half of the two-step delete. An entry still in Init is only marked
                    // Deleting and false is returned. The AddProcesses chain or CheckProcess later
                    // sees Deleting and calls Delete again, and that call takes the else branch
                    // and does the stopping.
                    if (process.Status == TORProcess.TORProcessStatus.Init)
                    {
                        process.Status = TORProcess.TORProcessStatus.Deleting;
                        log.Info($"Deleting process 127.0.0.1:{process.Port} is started");
                        return false;
                    }
                    else
                    {
                        // A repeated call on an entry that is already Deleting skips the status
                        // change and the start message, and goes straight to stopping.
                        if (process.Status != TORProcess.TORProcessStatus.Deleting)
                        {
                            process.Status = TORProcess.TORProcessStatus.Deleting;
                            log.Info($"Deleting process 127.0.0.1:{process.Port} is started");
                        }
                        // Without a Proxy nothing is stopped. The entry keeps Deleting status,
                        // stays in the list, and the method returns false.
                        if (process.Proxy != null)
                        {
                            // Kills the entry's own tor and privoxy processes, matched by
                            // executable path, before the proxy is told to stop.
                            Process pr = GetProcess("tor", process.Proxy.Tor);
                            if (pr != null)
                            {
                                pr.Kill();
                            }
                            pr = GetProcess("privoxy", process.Proxy.Privoxy);
                            if (pr != null)
                            {
                                pr.Kill();
                            }
                            try
                            {
                                if (process.TorLog != null)
                                {
                                    if (!process.TorLog.IsDisposed)
                                    {
                                        process.TorLog.Invoke(new MethodInvoker(delegate
                                        {
                                            process.TorLog.Close();
                                        }));
                                    }
                                }
                            }
                            catch
                            {
                                // Runs if the marshalled close throws. A direct Close is tried and
                                // any error from it is ignored, so trouble with the log window
                                // never prevents the proxy from being stopped.
                                try
                                {
                                    process.TorLog.Close();
                                }
                                catch
                                {

                                }
                            }
                            // Cancels the entry's token before stopping, so a switch or check loop
                            // that is watching it ends.
                            process.TokenSource.Cancel();
                            process.Proxy.Stop(process.Settings.ExtractedToolsDirectory);
                            process.Status = TORProcess.TORProcessStatus.Deleted;
                            // The calling thread blocks for one second before the entry is removed
                            // from the list on the UI thread, which walks and changes it too.
                            Thread.Sleep(1000);
                            log.Info($"Deleting process 127.0.0.1:{process.Port} is finished");
                            // The entry is removed inside form.Invoke, so the removal runs on the
                            // UI thread.
                            form.Invoke(new Action(() => processes.Remove(process)));
                            return true;
                        }
                    }
                }
                catch (Exception ex) {
                    CriticalLogger.Error(ex);
                    log.Info($"Deleting process 127.0.0.1:{process.Port} was failed ({ex.Message})");
                    // Any failure while stopping leaves the entry in the list with Error status
                    // and a failure message in place of its IP.
                    process.Status = TORProcess.TORProcessStatus.Error;
                    process.ExternalIP = $"Failed to delete 127.0.0.1:{process.Port}";
                }
                finally
                {
                    // Runs on every path, including the early return for Init, so the list always
                    // shows the new status.
                    UpdateList();
                }
            }
            return false;
        }
        /// <summary>
        /// Switch IPs for all TORProcesses
        /// </summary>
        public void SwitchIPs(TORControlSettings appSettings)
        {
            // Only entries in Success status are switched. Each one gets its own background task,
            // and this method returns without waiting for any of them.
            log.Info($"Switching {processes.Count} processes is started");
            foreach (TORProcess process in processes)
            {
                if (process.Status == TORProcess.TORProcessStatus.Success) {
                    // The status is set and the list refreshed before the task starts, so
                    // SwitchAll can't pick the same entry twice and Delete can see the switch is
                    // in progress.
                    process.Status = TORProcess.TORProcessStatus.SwitchingIP;
                    UpdateList();
                    // A new token source replaces the one from AddProcesses, so a later Delete or
                    // DeleteAll cancels this particular switch.
                    process.TokenSource = new CancellationTokenSource();
                    process.Token = process.TokenSource.Token;
                    Task.Factory.StartNew(() =>
                    {
                        // The HTTP client goes through this entry's Privoxy port, so the IP
                        // service sees the Tor exit address and not the machine's own.
                        var handler = new HttpClientHandler
                        {
                            Proxy = new System.Net.WebProxy(new Uri($"http://localhost:{process.Port}"))
                        };
                        using (handler)
                        using (var httpClient = new HttpClient(handler))
                        {
                            try
                            {
                                // Blocks the pool thread twice: first while Tor changes identity,
                                // then while the new external IP is fetched through the proxy.
                                process.Proxy.GetNewIdentityAsync().GetAwaiter().GetResult();
                                var externalIp = httpClient.GetStringAsync(externalIPService).Result;
                                if (appSettings.OnlyUniqueIP)
                                {
                                    // Loops while any entry shows the same address. This entry's
                                    // ExternalIP still holds its old address, so getting the same
                                    // exit again also counts as a duplicate and leads to another
                                    // identity request.
                                    while (processes.Where(p => p.ExternalIP == externalIp).Count() > 0)
                                    {
                                        // Leaves the loop when the token is cancelled, or when
                                        // another call changed the status away from SwitchingIP,
                                        // for example to Deleting.
                                        if (process.Token.IsCancellationRequested || process.Status != TORProcess.TORProcessStatus.SwitchingIP)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            try
                                            {
                                                log.Info($"External IP {externalIp} isn't unique. Getting a new identity of http://localhost:{process.Settings.PrivoxySettings.Port}");
                                                process.Proxy.GetNewIdentityAsync().GetAwaiter().GetResult();
                                                externalIp = httpClient.GetStringAsync(externalIPService).Result;
                                            }
                                            catch
                                            {
                                                // If a retry fails, the entry is marked Error unless
                                                // a delete is pending. The loop then ends, and the
                                                // Error status stops the result below from being
                                                // written.
                                                if (process.Status != TORProcess.TORProcessStatus.Deleting)
                                                {
                                                    process.Status = TORProcess.TORProcessStatus.Error;
                                                    process.ExternalIP = "Couldn't connect to Tor";
                                                    log.Error($"Couldn't connect to Tor for http://localhost:{process.Settings.PrivoxySettings.Port}");
                                                }
                                                break;
                                            }
                                        }
                                    }
                                    // After the loop, an entry that was not cancelled gets its new
                                    // IP unless it is Deleting or Error. A Deleting entry is
                                    // finished through Delete.
                                    if (!process.Token.IsCancellationRequested)
                                    {
                                        if (process.Status != TORProcess.TORProcessStatus.Deleting)
                                        {
                                            if (process.Status != TORProcess.TORProcessStatus.Error)
                                            {
                                                process.Status = TORProcess.TORProcessStatus.Success;
                                                process.ExternalIP = externalIp;
                                                log.Info($"Identity of http://localhost:{process.Settings.PrivoxySettings.Port} was updated");
                                            }
                                        }
                                        else
                                        {
                                            // Second half of the two-step delete. The entry was
                                            // marked Deleting during the switch and is stopped and
                                            // removed now.
                                            Delete(process.Port);
                                        }
                                    }
                                    else
                                    {
                                        // A cancelled switch is reported as Error unless a delete
                                        // is pending. In that case the delete is completed
                                        // instead.
                                        if (process.Status != TORProcess.TORProcessStatus.Deleting)
                                        {
                                            process.Status = TORProcess.TORProcessStatus.Error;
                                            process.ExternalIP = "Couldn't get an unique address";
                                            log.Error($"Switching IP for http://localhost:{process.Settings.PrivoxySettings.Port} was canceled");
                                        }
                                        else
                                        {
                                            Delete(process.Port);
                                        }
                                    }
                                }
                                else
                                {
                                    // Without the uniqueness rule, the first address fetched is
                                    // accepted as it is.
                                    if (process.Status != TORProcess.TORProcessStatus.Deleting)
                                    {
                                        process.Status = TORProcess.TORProcessStatus.Success;
                                        process.ExternalIP = externalIp;
                                        log.Info($"Identity of http://localhost:{process.Settings.PrivoxySettings.Port} was updated");
                                    }
                                    else
                                    {
                                        Delete(process.Port);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                CriticalLogger.Error(ex);
                                // If the status is still SwitchingIP, the failure becomes an
                                // Error. Any other status means something changed it during the
                                // switch, and Delete is called to finish.
                                if (process.Status == TORProcess.TORProcessStatus.SwitchingIP)
                                {
                                    process.Status = TORProcess.TORProcessStatus.Error;
                                    process.ExternalIP = "Couldn't switch IP";
                                    log.Error($"Couldn't switch IP for http://localhost:{process.Port} ({ex.Message})");
                                }
                                else
                                {
                                    Delete(process.Port);
                                }
                            }
                        }
                        // Refreshes the list and buttons once the task is done, whatever the
                        // outcome.
                        UpdateList();

                    }, process.Token);
                }
            }
        }
        /// <summary>
        /// Shows the entry's log window. AddProcesses creates it hidden, and the log callback in
        /// StartProcess keeps filling it.
        /// </summary>
        internal void ShowLog(TORProcess process)
        {
            process.TorLog.Visible = true;
        }
        /// <summary>
        /// Get new external IP from a service
        /// </summary>
        /// <param name="port">Port of a TORProcess</param>
        public async Task SwitchIP(TORControlSettings appSettings, int port)
        {
            // Switches a single entry. It does nothing unless the entry exists and is in Success
            // status.
            TORProcess process = processes.Where(p => p.Port == port).FirstOrDefault();
            if (process != null)
            {
                if (process.Status != TORProcess.TORProcessStatus.Success)
                {
                    return;
                }
                process.Status = TORProcess.TORProcessStatus.SwitchingIP;
                // Passes true so only the list is refreshed here. The buttons are updated by the
                // full refresh in finally.
                UpdateList(true);
                process.TokenSource = new CancellationTokenSource();
                process.Token = process.TokenSource.Token;
                try
                {
                    var handler = new HttpClientHandler
                    {
                        Proxy = new System.Net.WebProxy(new Uri($"http://localhost:{process.Port}"))
                    };
                    using (handler)
                    using (var httpClient = new HttpClient(handler))
                    {
                        // Waits for the new identity and the first external IP without blocking
                        // the caller.
                        await process.Proxy.GetNewIdentityAsync();
                        var externalIp = await httpClient.GetStringAsync(externalIPService);
                        if (appSettings.OnlyUniqueIP)
                        {
                            // The uniqueness loop blocks on every retry, so it runs on a pool
                            // task. Awaiting that task keeps the finally refresh until after it
                            // ends. If the token is cancelled before the task starts, the await
                            // throws and the catch below handles it.
                            await Task.Factory.StartNew(() =>
                            {
                                // Like SwitchIPs, this entry's old address still counts, so the
                                // loop goes on until Tor gives an address that no entry shows.
                                while (processes.Where(p => p.ExternalIP == externalIp).Count() > 0)
                                {
                                    if (process.Token.IsCancellationRequested || process.Status != TORProcess.TORProcessStatus.SwitchingIP)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            log.Info($"External IP {externalIp} isn't unique. Getting a new identity of http://localhost:{process.Settings.PrivoxySettings.Port}");
                                            process.Proxy.GetNewIdentityAsync().GetAwaiter().GetResult();
                                            externalIp = httpClient.GetStringAsync(externalIPService).Result;
                                        }
                                        catch
                                        {
                                            if (process.Status != TORProcess.TORProcessStatus.Deleting)
                                            {
                                                process.Status = TORProcess.TORProcessStatus.Error;
                                                process.ExternalIP = "Couldn't connect to Tor";
                                                log.Error($"Couldn't connect to Tor for http://localhost:{process.Settings.PrivoxySettings.Port}");
                                            }
                                            break;
                                        }
                                    }
                                }
                                // Like SwitchIPs: the IP is written only when not cancelled and
                                // neither Deleting nor Error, and a pending delete is completed.
                                if (!process.Token.IsCancellationRequested)
                                {
                                    if (process.Status != TORProcess.TORProcessStatus.Deleting)
                                    {
                                        if (process.Status != TORProcess.TORProcessStatus.Error)
                                        {
                                            process.Status = TORProcess.TORProcessStatus.Success;
                                            process.ExternalIP = externalIp;
                                            log.Info($"Identity of http://localhost:{process.Settings.PrivoxySettings.Port} was updated");
                                        }
                                    }
                                    else
                                    {
                                        Delete(process.Port);
                                    }
                                }
                                else
                                {
                                    if (process.Status != TORProcess.TORProcessStatus.Deleting)
                                    {
                                        process.Status = TORProcess.TORProcessStatus.Error;
                                        process.ExternalIP = "Couldn't get an unique address";
                                        log.Error($"Switching IP for http://localhost:{process.Settings.PrivoxySettings.Port} was canceled");
                                    }
                                    else
                                    {
                                        Delete(process.Port);
                                    }
                                }
                            }, process.Token);
                        }
                        else
                        {
                            if (process.Status != TORProcess.TORProcessStatus.Deleting)
                            {
                                process.Status = TORProcess.TORProcessStatus.Success;
                                process.ExternalIP = externalIp;
                                log.Info($"Identity of http://localhost:{process.Settings.PrivoxySettings.Port} was updated");
                            }
                            else
                            {
                                Delete(process.Port);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    CriticalLogger.Error(ex);
                    // A failure while the status is still SwitchingIP becomes an Error. Otherwise
                    // a delete requested during the switch is completed.
                    if (process.Status == TORProcess.TORProcessStatus.SwitchingIP)
                    {
                        process.Status = TORProcess.TORProcessStatus.Error;
                        process.ExternalIP = "Couldn't switch IP";
                        log.Error($"Couldn't switch IP for http://localhost:{process.Port} ({ex.Message})");
                    }
                    else
                    {
                        Delete(process.Port);
                    }
                }
                finally
                {
                    UpdateList();
                }
            }
        }

        /// <summary>
        /// On a form closing
        /// </summary>
        public void CloseForm()
        {
            // Stops all entries and kills tor and privoxy processes by name when the form closes.
            // The result of DeleteAll is not used.
            DeleteAll();
        }
        
        /// <summary>
        /// Update lbProcesses binding list
        /// </summary>
        private void UpdateList(bool onlyList = false)
        {
            form.lbProcesses.Invoke(new Action(() => {
                bs.ResetBindings(false);
            }));
            if (!onlyList)
            {
                form.Invoke(new Action(() =>
                {
                    form.btDeleteAll.Enabled = processes.Count > 0;
                    // SwitchAll is enabled only while at least one entry is in Success status, the
                    // only status that SwitchIPs and SwitchIP act on.
                    form.btSwitchAll.Enabled = processes.Where(p => p.Status == TORProcess.TORProcessStatus.Success).Count() > 0;
                    form.btDelete.Enabled = form.lbProcesses.SelectedItem != null;
                    if (processes.Count == 0)
                    {
                        // Switch is only ever disabled here, when the list is empty. AddProcesses
                        // enables it when an entry starts successfully.
                        form.btSwitch.Enabled = false;
                    }
                }));
            }
        }

        /// <summary>
        /// Check if a TORProcess on a specified port is ready for TOR identity changing
        /// </summary>
        /// <param name="port">Port of a TORProcess</param>
        public bool IsSuccess(int port)
        {
            // True only when an entry exists on the port and is in Success, the one state SwitchIP
            // accepts.
            TORProcess process = processes.Where(p => p.Port == port).FirstOrDefault();
            return process != null && process.Status == TORProcess.TORProcessStatus.Success;
        }
        /// <summary>
        /// Check if a TORProcess on a specified port is removable
        /// </summary>
        /// <param name="port">Port of a TORProcess</param>
        public bool IsRemovable(int port)
        {
            // True once ConfigureProcess has attached a Proxy. An Init entry that has not reached
            // extraction yet is not removable by this check.
            TORProcess process = processes.Where(p => p.Port == port).FirstOrDefault();
            return process != null && process.Proxy != null;
        }

        /// <summary>
        /// Get some tools for TorLib library
        /// </summary>
        public async Task GetTools()
        {
            try
            {
                log.Info("Initialization (This may take some time. Please wait...)");
                using (HttpClient httpClient = new HttpClient())
                {
                    // UseExistingTools lets tools already present in Data be reused, so the fetch
                    // runs only when CheckForUpdatesAsync reports something newer.
                    TorSharpSettings settings = new TorSharpSettings()
                    {
                        ZippedToolsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"),
                        UseExistingTools = true
                    };
                    TorSharpToolFetcher fetcher = new TorSharpToolFetcher(settings, httpClient);

                    //Check updates before the fetch
                    var updates = await fetcher.CheckForUpdatesAsync();
                    if (updates.HasUpdate)
                    {
                        log.Info("Loading tools (Tor,Privoxy). Please wait...");
                        //Will download, extract
                        await fetcher.FetchAsync(updates);
                        log.Info("Tools was loaded.");
                    }
                    form.btnAdd.Invoke(new Action(() =>
                    {
                        form.btnAdd.Enabled = true;
                    }));
                }
                log.Info("Done. Now you can add proxies!");

            }
            catch (Exception ex)
            {
                CriticalLogger.Error(ex);
                log.Error("Couldn't get tools");
            }
        }
        /// <summary>
        /// Extract tools of TorLib library
        /// </summary>
        /// <param name="torSettings">Configured TorSharpSettings</param>
        /// <param name="process">TORProcess instance</param>
        int ConfigureProcess(TorSharpSettings torSettings, TORProcess process)
        {
            TorSharpProxy proxy = new TorSharpProxy(torSettings);
            try
            {
                // Proxy is set before Configure runs, so even an entry that failed extraction has
                // a Proxy and can be removed through Delete.
                process.Proxy = proxy;
                log.Info($"Extracting tools (Tor,Privoxy) for http://localhost:{torSettings.PrivoxySettings.Port}...");
                proxy.Configure();
                log.Info($"Tools for http://localhost:{torSettings.PrivoxySettings.Port} was extracted");
                return torSettings.PrivoxySettings.Port;
            }
            catch (Exception ex) {
                CriticalLogger.Error(ex);
                if (process.Status != TORProcess.TORProcessStatus.Deleting)
                {
                    process.Status = TORProcess.TORProcessStatus.Error;
                    process.ExternalIP = "Couldn't extract tools";
                    log.Error($"Couldn't extract tools for http://localhost:{torSettings.PrivoxySettings.Port}");
                }
                else
                {
                    // If the entry was marked Deleting while the tools were being extracted, the
                    // delete is finished now. Returning 0 stops the rest of the chain.
                    Delete(process.Port);
                }
                return 0;
            }
        }
        /// <summary>
        /// Start TorLib.TorSharpProxy instance
        /// </summary>
        /// <param name="torSettings">TorLib settings for this process</param>
        /// <param name="appSettings">TORControl settings</param>
        /// <param name="proxy">TorLib.TorSharpProxy instance</param>
        /// <param name="process">TORProcess instance</param>
        async Task<bool> StartProcess(TorSharpSettings torSettings, TORControlSettings appSettings, TorSharpProxy proxy, TORProcess process)
        {
                try
                {
                    log.Info($"Starting process for http://localhost:{torSettings.PrivoxySettings.Port}...");
                    await proxy.StartAsync((logdata) => {
                        // Skips lines that arrive after the log window was closed, for example by
                        // Delete or DeleteAll.
                        if (!process.TorLog.IsDisposed)
                        {
                            process.TorLog?.UpdateList(logdata);
                        }
                    });
                    return true;
                }
                catch (Exception ex)
                {
                    CriticalLogger.Error(ex);
                    if (process.Status != TORProcess.TORProcessStatus.Deleting)
                    {
                        proxy.Stop(null);
                        log.Error($"Couldn't start process for http://localhost:{torSettings.PrivoxySettings.Port} ({ex.Message})");
                    }
                    else
                    {
                        Delete(process.Port);
                    }
                    return false;
                }
        }
        /// <summary>
        /// Check a TORProcess instance for abilities to work on TOR
        /// </summary>
        /// <param name="torSettings">TorLib settings for this process</param>
        /// <param name="appSettings">TORControl settings</param>
        /// <param name="proxy">TorLib.TorSharpProxy instance</param>
        /// <param name="process">TORProcess instance</param>
        async Task<bool> CheckProcess(TorSharpSettings torSettings, TORControlSettings appSettings, TorSharpProxy proxy, CancellationToken token, TORProcess process)
        {
            try
            {
                log.Info($"Check TOR starting for http://localhost:{torSettings.PrivoxySettings.Port}");
                var watch = Stopwatch.StartNew();
                string latestOutputLine = "";
                do
                {
                    // Checked before each wait, so a cancellation or a delete request ends the
                    // polling within about one second.
                    if (token.IsCancellationRequested || process.Status == TORProcess.TORProcessStatus.Deleting)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                    // The elapsed time is checked after each one-second wait. With a TorTimerValue
                    // of 60, the loop gives up on the first check after 60000 ms, around the 61st
                    // wait.
                    if (watch.ElapsedMilliseconds > appSettings.TorTimerValue * 1000)
                    {
                        break;
                    }
                    latestOutputLine = proxy.TorRunner.OutputData;
                } while (String.IsNullOrEmpty(latestOutputLine) || !latestOutputLine.Contains(torReadinessStr));
                watch.Stop();

                //after this cycle latestOutputLine will contain the latest line from output 
                if (!latestOutputLine.Contains(torReadinessStr))
                {
                    // On a timeout the entry becomes an Error with a message in its IP column. If
                    // polling stopped because of a pending delete, the delete is finished instead.
                    if (process.Status != TORProcess.TORProcessStatus.Deleting)
                    {
                        log.Error($"Couldn't start TOR for {appSettings.TorTimerValue} sec (http://localhost:{torSettings.PrivoxySettings.Port})");
                        process.Status = TORProcess.TORProcessStatus.Error;
                        process.ExternalIP = "Couldn't start Tor";
                        UpdateList();
                    }
                    else
                    {
                        Delete(process.Port);
                    }
                    return false;
                }
                else
                {
                    // Tor became ready but a delete was requested meanwhile, so the entry is
                    // removed and no IP is fetched.
                    if (process.Status == TORProcess.TORProcessStatus.Deleting)
                    {
                        Delete(process.Port);
                        return false;
                    }
                    log.Info($"Getting external IP for http://localhost:{torSettings.PrivoxySettings.Port}");
                    var handler = new HttpClientHandler
                    {
                        Proxy = new System.Net.WebProxy(new Uri($"http://localhost:{torSettings.PrivoxySettings.Port}"))
                    };
                    using (handler)
                    using (var httpClient = new HttpClient(handler))
                    {
                        var externalIp = await httpClient.GetStringAsync(externalIPService);
                        if (appSettings.OnlyUniqueIP)
                        {
                            // The loop continues while any other entry already shows this address.
                            // Unlike the switch loops, only cancellation ends it early. A Deleting
                            // status does not.
                            while (processes.Where(p => p.ExternalIP == externalIp).Count() > 0)
                            {
                                if (token.IsCancellationRequested)
                                {
                                    break;
                                }
                                try
                                {
                                    log.Info($"External IP {externalIp} isn't unique. Getting a new identity of http://localhost:{torSettings.PrivoxySettings.Port}");
                                    proxy.GetNewIdentityAsync().GetAwaiter().GetResult();
                                    externalIp = httpClient.GetStringAsync(externalIPService).Result;
                                }
                                catch
                                {
                                    // A failed retry marks the entry Error unless a delete is
                                    // pending, and returns false. The caller then skips the
                                    // success UI changes.
                                    if (process.Status != TORProcess.TORProcessStatus.Deleting)
                                    {
                                        process.Status = TORProcess.TORProcessStatus.Error;
                                        process.ExternalIP = "Couldn't connect to Tor";
                                        UpdateList();
                                    }
                                    log.Error($"Couldn't connect to Tor for http://localhost:{torSettings.PrivoxySettings.Port}");
                                    return false;
                                }
                            }
                            if (!token.IsCancellationRequested)
                            {
                                // The status is checked again because a delete can arrive during
                                // the IP fetch. In that case true is still returned, and the
                                // caller's own Deleting check finishes the delete.
                                if (process.Status == TORProcess.TORProcessStatus.Init)
                                {
                                    process.Status = TORProcess.TORProcessStatus.Success;
                                    process.ExternalIP = externalIp;
                                    UpdateList();
                                }
                            }
                            else
                            {
                                if (process.Status != TORProcess.TORProcessStatus.Deleting)
                                {
                                    process.Status = TORProcess.TORProcessStatus.Error;
                                    process.ExternalIP = "Couldn't get an unique addresss";
                                    UpdateList();
                                }
                                log.Error($"Couldn't get an unique address for http://localhost:{torSettings.PrivoxySettings.Port}");
                                return false;
                            }
                        }
                        else
                        {
                            if (process.Status == TORProcess.TORProcessStatus.Init)
                            {
                                process.Status = TORProcess.TORProcessStatus.Success;
                                process.ExternalIP = externalIp;
                                UpdateList();
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                CriticalLogger.Error(ex);
                // Any other failure, such as the first IP request throwing, becomes an Error
                // unless a delete is pending. The caller still sees Deleting and removes the
                // entry.
                if (process.Status != TORProcess.TORProcessStatus.Deleting)
                {
                    process.Status = TORProcess.TORProcessStatus.Error;
                    process.ExternalIP = "Couldn't check external ip";
                    UpdateList();
                    log.Error($"Couldn't check external ip for http://localhost:{torSettings.PrivoxySettings.Port}");
                }
                return false;
            }
        }
        /// <summary>
        /// Add additional TOR processes
        /// </summary>
        /// <param name="appSettings">TORControl settings instance</param>
        public void AddProcesses(TORControlSettings appSettings)
        {
            // StrictNodes is turned on only when Locations has a single entry. For example "a"
            // splits into 1 part and is strict, while "a,b" splits into 2 and is not.
            bool isStrictNode = appSettings.Locations.Split(',').Length == 1;
            int startPort = appSettings.StartPort;
            // Each new entry uses three ports: Privoxy on the start port, Tor SOCKS on start+1 and
            // Tor control on start+2. For example, with StartPort 8000, entries on 8000 and 8003,
            // and AddNewProc set to 2, the loop skips to 8006 for the first entry and uses 8009
            // for the second.
            for (int i = 1; i <= appSettings.AddNewProc; i++)
            {
                // Skips start ports already used by an entry, moving in steps of three so triples
                // never share a start port.
                while (processes.Where(p => p.Port == startPort).Count() > 0)
                {
                    startPort = startPort + 3;
                }
                int proxyPort = startPort;
                log.Info($"Adding process 127.0.0.1:{proxyPort}");
                //TorLib settings init
                TORProcess process = new TORProcess()
                {
                    Port = proxyPort,
                    Status = TORProcess.TORProcessStatus.Init,
                };
                process.TokenSource = new CancellationTokenSource();
                process.Token = process.TokenSource.Token;
                // The log window is created on the calling thread and kept hidden until ShowLog
                // makes it visible.
                process.TorLog = new Form2($"TOR log of 127.0.0.1:{proxyPort}");
                process.TorLog.Visible = false;
                // The entry is added before any task runs, so Delete can find it and mark it
                // Deleting while it is still starting.
                processes.Add(process);
                UpdateList();
                // Stage one runs on the pool. It builds the per-port settings, with tools
                // extracted into Data/_data plus the port number so entries don't share files, and
                // returns ConfigureProcess's port or 0.
                Task.Factory.StartNew(() =>
                {
                    TorSharpSettings settings = new TorSharpSettings() // TorLib settings
                    {
                        ZippedToolsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"),
                        ExtractedToolsDirectory = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"), $"_data{proxyPort}"),
                        PrivoxySettings = { Port = proxyPort },
                        TorSettings = { SocksPort = proxyPort + 1, ControlPort = proxyPort + 2, ExitNodes = appSettings.Locations, StrictNodes = isStrictNode, ControlPassword = "" },
                        UseExistingTools = true,
                        ShowTor = appSettings.ShowTorWindow
                    };
                    process.Settings = settings;
                    return ConfigureProcess(settings, process);
                }, process.Token).ContinueWith((antecedent) => { //if we extracted tools then we will run one process at the same time
                    var port = antecedent.Result;
                    // A port of 0 means an earlier stage failed or deleted the entry. It is passed
                    // through unchanged so the next stage also does nothing.
                    if (port > 0)
                    {
                        TORProcess tpProcess = processes.Where(p => p.Port == port).FirstOrDefault();
                        if (tpProcess != null)
                        {
                            if (tpProcess.Status == TORProcess.TORProcessStatus.Init)
                            {
                                lock (startLock)
                                {
                                    StartProcess(tpProcess.Proxy.ProxySettings, appSettings, tpProcess.Proxy, tpProcess).GetAwaiter().GetResult();
                                }
                            }
                            else if (tpProcess.Status == TORProcess.TORProcessStatus.Deleting)
                            {
                                Delete(port);
                                return 0;
                            }
                        }
                    }
                    return port;
                }, process.Token).ContinueWith((antecedent) => { //after starting of a process we will check it in parallel
                    var port = antecedent.Result;
                    if (port > 0)
                    {
                        TORProcess tpProcess = processes.Where(p => p.Port == port).FirstOrDefault();
                        if (tpProcess != null)
                        {
                            if (tpProcess.Status == TORProcess.TORProcessStatus.Init)
                            {
                                TorSharpProxy proxy = tpProcess.Proxy;
                                // Blocks this pool thread until the readiness check and the IP
                                // fetch finish, or until they fail.
                                var success = CheckProcess(proxy.ProxySettings, appSettings, proxy, tpProcess.Token, tpProcess).Result;
                                // A delete requested during the check is completed here, and no
                                // success changes are made to the UI.
                                if (tpProcess.Status == TORProcess.TORProcessStatus.Deleting)
                                {
                                    Delete(port);
                                    return 0;
                                }
                                else
                                {
                                    form.lbProcesses.Invoke(new Action(() =>
                                    {
                                        if (success)
                                        {
                                            // On success this selects the last item in the list
                                            // and enables the per-entry buttons. The list-box
                                            // change is done through Invoke on the UI thread.
                                            form.lbProcesses.SelectedIndex = processes.Count - 1;
                                            form.btSwitch.Enabled = true;
                                            form.btDelete.Enabled = true;
                                        }
                                    }));
                                    if (success)
                                    {
                                        log.Info($"Process http://localhost:{port} was started");
                                    }
                                }
                            }
                            else if (tpProcess.Status == TORProcess.TORProcessStatus.Deleting)
                            {
                                Delete(port);
                                return 0;
                            }
                        }
                    }
                    return port;
                }, process.Token);
                // Moves past the triple just used, so the next entry's search starts at the
                // following free start port.
                startPort = startPort + 3;
            }
        }
    }
}
