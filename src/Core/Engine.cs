/*
 * Runs a set of read-only health checks for a Tally accounting setup, DSC signing tools and
 * statutory web portals, and collects the results into a CaDoctorReport as CaCheck entries. RunAll
 * calls RunTallyChecks and then RunDscAndPortalChecks. Each stage fills report fields such as
 * TallyInstalled and EmSignerRunning and appends findings tagged OK, WARN or FAIL with an optional
 * action hint. Most helpers catch their own exceptions and fall back to "not found", so a scan
 * still returns a report when the registry, processes or disk can't be read. The same file also
 * defines CleanTarget and CleanStats, two bindable data holders for a cleanup list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.Win32;

namespace Belrerex.SupportTool.Core
{
    /// <summary>Standalone CA / accountant PC health scanner for TallyPrime, DSC, and India portals.</summary>
    public static class CaDoctor
    {
        /// <summary>
        /// One static client is reused by every portal probe. Each request gets its own 6-second
        /// limit through a linked token, not through a client-wide timeout.
        /// </summary>
        private static readonly HttpClient Http = HealthRunner.CreateSharedHttp(8);

        /// <summary>
        /// Returns the report even when cancelled, so callers must accept partial results.
        /// Cancellation is checked only between the two stages, because RunTallyChecks takes no
        /// token and always runs to the end.
        /// </summary>
        public static CaDoctorReport RunAll(Action<string> progress, CancellationToken ct)
        {
            // A null callback becomes a no-op so the progress calls below need no null checks.
            if (progress == null) progress = delegate(string s) { };
            var rep = new CaDoctorReport();

            progress("Checking TallyPrime / Tally.ERP 9 and Port 9000...");
            RunTallyChecks(rep);
            // Stopping here skips all DSC and portal entries. The report then holds only Tally,
            // Backup and Firewall checks.
            if (ct.IsCancellationRequested) return rep;

            progress("Checking DSC tokens, emSigner, and statutory portals...");
            RunDscAndPortalChecks(rep, ct);

            return rep;
        }

        /// <summary>
        /// Order matters here. TallyInstalled and TallyRunning are set before the port branch and
        /// before CheckFirewallForTally, because both read them. A null report is ignored silently.
        /// </summary>
        public static void RunTallyChecks(CaDoctorReport rep)
        {
            if (rep == null) return;
            // In sandbox mode a single OK entry is added and nothing touches processes, ports or
            // disk. TallyInstalled, TallyRunning, TallyPort and TallyDataDir keep their default
            // values.
            if (AppPaths.IsSandbox)
            {
                rep.Checks.Add(new CaCheck { Category = "Tally", Area = "Tally", Status = "OK", Detail = "Sandbox: Tally binary and port probing skipped.", ActionHint = "" });
                return;
            }

            // 1) Locate Tally executable
            string tallyExe = FindTallyExe();
            // Install state comes only from a file found in the fixed folders. Running state comes
            // from exact process-name matches, so the two can disagree, for example when Tally
            // runs from a LAN share.
            rep.TallyInstalled = (tallyExe != null);
            rep.TallyRunning = IsAnyProcessRunning(new string[] { "tally", "tallyprime", "tally9", "tallyerp9" });

            if (rep.TallyInstalled)
            {
                rep.Checks.Add(new CaCheck { Category = "Tally", Area = "Tally Install", Status = "OK", Detail = "Tally found at " + tallyExe, ActionHint = "" });
            }
            else
            {
                rep.Checks.Add(new CaCheck { Category = "Tally", Area = "Tally Install", Status = "WARN", Detail = "Tally executable was not found in standard folders. Ignore if Tally runs over LAN from a server.", ActionHint = "" });
            }

            // 2) Check Port 9000 / ODBC dynamic port
            int port = DetectListeningTallyPort();
            // A port of 0 means no candidate answered. The FAIL/WARN split then depends on whether
            // a Tally process was seen, and only the FAIL case gives connection-settings steps.
            rep.TallyPort = port;
            if (port > 0)
            {
                rep.Checks.Add(new CaCheck { Category = "Tally", Area = "Port 9000", Status = "OK", Detail = "Tally HTTP/ODBC server is listening on port " + port + ".", ActionHint = "" });
            }
            else if (rep.TallyRunning)
            {
                rep.Checks.Add(new CaCheck { Category = "Tally", Area = "Port 9000", Status = "FAIL", Detail = "Tally is open, but port 9000 is not accepting connections. Press F1 > Settings > Connectivity > Client/Server Configuration and enable HTTP/ODBC on port 9000.", ActionHint = "Client" });
            }
            else
            {
                rep.Checks.Add(new CaCheck { Category = "Tally", Area = "Port 9000", Status = "WARN", Detail = "Tally is currently closed, so port 9000 is offline.", ActionHint = "Client" });
            }

            // 3) Data dir inspection
            string dataDir = FindTallyDataDir(tallyExe);
            // The data directory may be null when no tally.ini or fallback folder was found.
            // AnalyzeTallyDataPath then emits only the drive headroom entry.
            rep.TallyDataDir = dataDir;
            double driveFree = GetSystemDriveFreeGb();
            DateTime? latestBackup = FindLatestBackupUtc(dataDir);
            rep.Checks.AddRange(AnalyzeTallyDataPath(dataDir, driveFree, latestBackup));

            CheckFirewallForTally(rep);
        }

        /// <summary>
        /// This method is pure over its inputs: free space, path and backup time are passed in
        /// rather than read, so thresholds can be exercised without a real machine. The headroom
        /// entry is always added. Cloud and backup entries appear only when dataDir is non-blank,
        /// and the path is not checked for existence here.
        /// </summary>
        public static List<CaCheck> AnalyzeTallyDataPath(string dataDir, double driveFreeGb, DateTime? latestBackupUtc)
        {
            var list = new List<CaCheck>();

            // Drive & Backup headroom
            if (driveFreeGb < 1.0)
            {
                // Thresholds run strict less-than. 0.8 GB gives FAIL, 3.2 GB gives WARN, and
                // exactly 5.0 GB falls to OK and prints as "5" with the N0 format.
                list.Add(new CaCheck { Category = "Backup", Area = "Drive Headroom", Status = "FAIL", Detail = "System drive has critically low free space (" + driveFreeGb.ToString("N1") + " GB). Tally transactions or SQLite cache may fail.", ActionHint = "Use Clean up" });
            }
            else if (driveFreeGb < 5.0)
            {
                list.Add(new CaCheck { Category = "Backup", Area = "Drive Headroom", Status = "WARN", Detail = "Only " + driveFreeGb.ToString("N1") + " GB free on Windows drive. Keep at least 5 GB free for Tally & GST exports.", ActionHint = "Use Clean up" });
            }
            else
            {
                list.Add(new CaCheck { Category = "Backup", Area = "Drive Headroom", Status = "OK", Detail = driveFreeGb.ToString("N0") + " GB free space available for Tally and exports.", ActionHint = "" });
            }

            // Data folder cloud lock check
            if (!string.IsNullOrWhiteSpace(dataDir))
            {
                // Cloud detection is a case-insensitive substring test on the whole path. Any
                // folder whose name contains one of these words is flagged, even if it isn't a
                // sync root.
                string lower = dataDir.ToLowerInvariant();
                bool cloud = lower.Contains("onedrive") || lower.Contains("dropbox") || lower.Contains("google drive") || lower.Contains("googledrive");
                if (cloud)
                {
                    list.Add(new CaCheck { Category = "Backup", Area = "Cloud Lock Risk", Status = "WARN", Detail = "Tally data folder appears inside a cloud sync folder (" + dataDir + "). Live sync locks can slow Tally or corrupt vouchers.", ActionHint = "Exclude folder" });
                }
                else
                {
                    list.Add(new CaCheck { Category = "Backup", Area = "Data Folder", Status = "OK", Detail = "Tally data path (" + dataDir + ") is on local/non-cloud storage.", ActionHint = "" });
                }

                // Backup freshness
                if (latestBackupUtc.HasValue)
                {
                    // Age is measured in UTC against the file's UTC write time and only truncated
                    // for display. A backup 20.7 days old prints as "20 days" and warns, while
                    // exactly 14.0 days stays OK.
                    double daysOld = (DateTime.UtcNow - latestBackupUtc.Value).TotalDays;
                    if (daysOld > 14)
                    {
                        list.Add(new CaCheck { Category = "Backup", Area = "Tally Backup", Status = "WARN", Detail = "Newest Tally backup file seen was " + ((int)daysOld) + " days ago (" + latestBackupUtc.Value.ToLocalTime().ToString("dd MMM yyyy") + "). Take a fresh Tally backup soon.", ActionHint = "Take backup" });
                    }
                    else
                    {
                        list.Add(new CaCheck { Category = "Backup", Area = "Tally Backup", Status = "OK", Detail = "Recent Tally backup detected (" + latestBackupUtc.Value.ToLocalTime().ToString("dd MMM yyyy") + ").", ActionHint = "" });
                    }
                }
                else
                {
                    // This warning fires when FindLatestBackupUtc saw no matching extension in the
                    // scanned folders, or when its directory read failed.
                    list.Add(new CaCheck { Category = "Backup", Area = "Tally Backup", Status = "WARN", Detail = "No .TBK / .ZIP Tally backup spotted inside " + dataDir + " (ignore if backups go to another drive/NAS).", ActionHint = "" });
                }
            }

            return list;
        }

        /// <summary>
        /// This method probes for the signing bridge and token software, then sends a HEAD request
        /// to each portal. It adds at most one emSigner entry, one driver entry and one entry per
        /// portal. Runtime is bounded by five 250 ms port probes plus up to 6 seconds per portal.
        /// </summary>
        public static void RunDscAndPortalChecks(CaDoctorReport rep, CancellationToken ct)
        {
            if (rep == null) return;
            if (AppPaths.IsSandbox)
            {
                rep.Checks.Add(new CaCheck { Category = "DSC", Area = "emSigner", Status = "OK", Detail = "Sandbox: DSC & portal probing skipped.", ActionHint = "" });
                return;
            }

            // 1) emSigner installation and running state
            string emSignerExe = FindEmSignerExe();
            // The path is stored even when null, so the report shows whether an install was found,
            // independent of whether it is running.
            rep.EmSignerExe = emSignerExe;
            bool emRunning = IsEmSignerRunning();
            // These fixed local ports are probed one by one. Any one accepting a connection counts
            // as the bridge being live.
            int[] livePorts = new int[] { 1585, 1645, 2015, 2095, 2645 };
            List<int> openPorts = new List<int>();
            foreach (var p in livePorts)
            {
                if (HealthRunner.TestPort("127.0.0.1", p, 250)) openPorts.Add(p);
            }
            // Either signal is enough. A process match with no open port still reports running,
            // and the OK detail then omits the port list.
            rep.EmSignerRunning = (emRunning || openPorts.Count > 0);

            if (rep.EmSignerRunning)
            {
                rep.Checks.Add(new CaCheck { Category = "DSC", Area = "emSigner DSC", Status = "OK", Detail = "emSigner / DSC bridge is active" + (openPorts.Count > 0 ? " on port(s) " + string.Join(", ", openPorts) + "." : "."), ActionHint = "" });
            }
            else if (emSignerExe != null)
            {
                rep.Checks.Add(new CaCheck { Category = "DSC", Area = "emSigner DSC", Status = "WARN", Detail = "emSigner is installed (" + emSignerExe + ") but not listening on DSC ports (1585/1645/2015). Click 'Restart emSigner' before signing GST/IT/MCA returns.", ActionHint = "Restart emSigner" });
            }
            else
            {
                rep.Checks.Add(new CaCheck { Category = "DSC", Area = "emSigner DSC", Status = "OK", Detail = "emSigner is not installed on this PC (install from GST/IT portal only if this PC uses a USB DSC).", ActionHint = "" });
            }

            // 2) USB Token Driver Detection
            var drivers = DetectDscTokenMiddleware();
            // No entry is added when no token software folder is found, so absence is silent
            // rather than a warning.
            if (drivers.Count > 0)
            {
                rep.Checks.Add(new CaCheck { Category = "DSC", Area = "USB Token Driver", Status = "OK", Detail = "DSC token software detected: " + string.Join(", ", drivers) + ".", ActionHint = "" });
            }

            // 3) Public Portal Reachability
            var portals = new[]
            {
                new { Name = "GST Portal",     Url = "https://www.gst.gov.in/" },
                new { Name = "Income Tax",     Url = "https://www.incometax.gov.in/iec/foportal/" },
                new { Name = "MCA Portal",     Url = "https://www.mca.gov.in/" },
                new { Name = "TRACES (TDS)",   Url = "https://contents.tdscpc.gov.in/" }
            };

            // Portals are probed one at a time. A cancel between portals stops the loop without
            // adding entries for the remaining ones.
            foreach (var portal in portals)
            {
                // Cancellation is checked once per portal. A cancel during a request is handled by
                // the linked token and the catch below.
                if (ct.IsCancellationRequested) break;
                try
                {
                    var sw = Stopwatch.StartNew();
                    using (var req = new HttpRequestMessage(HttpMethod.Head, portal.Url))
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        cts.CancelAfter(TimeSpan.FromSeconds(6));
                        // The call blocks the calling thread until headers arrive or the linked
                        // token fires. ResponseHeadersRead avoids downloading a body, since only
                        // the status code is used.
                        var resp = Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                        sw.Stop();
                        using (resp)
                        {
                            int code = (int)resp.StatusCode;
                            // Any status below 500 counts as reachable, including 403 or 404,
                            // because the goal is proving the server answered. Only 5xx responses
                            // become WARN.
                            if (code < 500)
                            {
                                rep.Checks.Add(new CaCheck { Category = "Portals", Area = portal.Name, Status = "OK", Detail = "Reachable (" + sw.ElapsedMilliseconds + " ms).", ActionHint = "" });
                            }
                            else
                            {
                                rep.Checks.Add(new CaCheck { Category = "Portals", Area = portal.Name, Status = "WARN", Detail = "Government portal returned HTTP " + code + " (server-side maintenance or busy).", ActionHint = "" });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure lands here, including DNS errors, TLS errors, the 6-second
                    // timeout and an outer cancellation during the request. All of them are
                    // reported with the same timeout wording and the exception type name.
                    rep.Checks.Add(new CaCheck { Category = "Portals", Area = portal.Name, Status = "WARN", Detail = "Did not respond within 6s (" + ex.GetType().Name + "). Try 'Flush Portal DNS' or check office firewall.", ActionHint = "Flush DNS" });
                }
            }
        }

        /// <summary>
        /// Returns null on success and a user-facing message otherwise. Callers must treat null as
        /// "restarted". Matching processes are asked to close, given 1.5 seconds, then killed, and
        /// the executable is started again.
        /// </summary>
        public static string RestartEmSigner()
        {
            if (AppPaths.IsSandbox) return "Sandbox: emSigner restart is disabled in self-test mode.";

            string exe = FindEmSignerExe();
            // The File.Exists check repeats the one in FindEmSignerExe, so a file removed between
            // the two calls still gives the not-found message instead of an exception.
            if (exe == null || !File.Exists(exe))
                return "emSigner executable was not found in standard folders. Please open emSigner from Desktop or Start Menu.";

            try
            {
                foreach (var proc in Process.GetProcesses())
                {
                    try
                    {
                        string pName = proc.ProcessName.ToLowerInvariant();
                        bool match = pName.Contains("emsigner") || pName.Contains("embridge");
                        // A generic java host is matched only when its main module path contains
                        // one of the keywords. Reading MainModule can throw for processes the tool
                        // can't inspect, and the path then stays empty and doesn't match.
                        if (!match && pName == "javaw")
                        {
                            string path = "";
                            try { path = proc.MainModule?.FileName ?? ""; } catch { }
                            if (path.IndexOf("emsigner", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                path.IndexOf("emudhra", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                match = true;
                            }
                        }
                        if (match)
                        {
                            try
                            {
                                proc.CloseMainWindow();
                                // Close is tried first so the window can exit on its own. Kill is
                                // used only if the process is still alive after 1.5 seconds.
                                // Per-process errors are swallowed so one protected process
                                // doesn't stop the loop.
                                if (!proc.WaitForExit(1500)) proc.Kill();
                            }
                            catch { }
                        }
                    }
                    finally { proc.Dispose(); }
                }

                string workDir = Path.GetDirectoryName(exe);
                // The working directory is set to the executable's folder. Shell execute starts it
                // like a user double-click.
                var psi = new ProcessStartInfo(exe) { WorkingDirectory = workDir, UseShellExecute = true };
                // Disposing the returned handle only releases this tool's handle. The started
                // process keeps running, and a null return is tolerated.
                Process.Start(psi)?.Dispose();
                return null;
            }
            catch (Exception ex)
            {
                Log.Write("ca-doctor: RestartEmSigner failed: " + ex.Message);
                return "Could not restart emSigner: " + ex.Message;
            }
        }

        /// <summary>
        /// This check reads firewall rule values from the registry rather than querying the
        /// firewall service. It adds an entry only when a rule is found or Tally is installed, and
        /// any registry error silently adds nothing.
        /// </summary>
        private static void CheckFirewallForTally(CaDoctorReport rep)
        {
            try
            {
                bool found = false;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules"))
                {
                    if (key != null)
                    {
                        foreach (string name in key.GetValueNames())
                        {
                            string val = Convert.ToString(key.GetValue(name)) ?? "";
                            // A rule counts only if its text allows traffic and either mentions
                            // tally anywhere or names local port 9000. The first such rule ends
                            // the scan.
                            if (val.IndexOf("Action=Allow", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                if (val.IndexOf("tally", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    val.IndexOf("LPort=9000", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (found)
                {
                    rep.Checks.Add(new CaCheck { Category = "Tally", Area = "Windows Firewall", Status = "OK", Detail = "Windows Firewall allow rule found for Tally / Port 9000.", ActionHint = "" });
                }
                else if (rep.TallyInstalled)
                {
                    // With no matching rule, an installed Tally still gets an OK entry, since
                    // local use needs no rule. When Tally is neither installed nor covered by a
                    // rule, no firewall entry is added.
                    rep.Checks.Add(new CaCheck { Category = "Tally", Area = "Windows Firewall", Status = "OK", Detail = "Localhost Port 9000 works without a LAN firewall rule (add one only if other PCs access Tally over LAN).", ActionHint = "" });
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries each folder in order with each of three file names and returns the first existing
        /// file. The Program Files roots are checked before fixed drive paths, and null means
        /// nothing matched.
        /// </summary>
        private static string FindTallyExe()
        {
            string[] roots = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TallyPrime"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tally.ERP9"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TallyPrime"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tally.ERP9"),
                @"C:\TallyPrime",
                @"C:\Tally.ERP9",
                @"D:\TallyPrime",
                @"D:\Tally.ERP9"
            };

            foreach (var r in roots)
            {
                string[] candidates = new[] { "tally.exe", "TallyPrime.exe", "tally9.exe" };
                foreach (var c in candidates)
                {
                    string path = Path.Combine(r, c);
                    if (File.Exists(path)) return path;
                }
            }
            return null;
        }

        private static string FindTallyDataDir(string tallyExe)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrEmpty(tallyExe))
            {
                // tally.ini beside the found executable is tried first. The fixed paths follow,
                // and Distinct drops a repeat when the executable lives in one of those folders.
                candidates.Add(Path.Combine(Path.GetDirectoryName(tallyExe), "tally.ini"));
            }
            candidates.Add(@"C:\TallyPrime\tally.ini");
            candidates.Add(@"C:\Tally.ERP9\tally.ini");

            foreach (var ini in candidates.Distinct())
            {
                try
                {
                    if (!File.Exists(ini)) continue;
                    // The file is read with a 65536 limit passed to the shared reader, and any
                    // read error skips to the next candidate.
                    string content = Files.ReadShared(ini, 65536);
                    foreach (string line in content.Split('\n'))
                    {
                        // Trimming first also strips a trailing carriage return from CRLF files.
                        // For a line like Data = "D:\Tally Data", the group captures the quoted
                        // text and the quotes are removed. The first non-empty Data line wins.
                        var m = System.Text.RegularExpressions.Regex.Match(line.Trim(), @"^\s*Data\s*=\s*(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            string dp = m.Groups[1].Value.Trim().Trim('"');
                            if (!string.IsNullOrWhiteSpace(dp)) return dp;
                        }
                    }
                }
                catch { }
            }

            // Common fallback
            var common = new[] { @"C:\Users\Public\TallyPrime\Data", @"C:\Users\Public\Tally.ERP9\Data", @"D:\TallyData", @"C:\TallyData" };
            // These folders are used only when no ini gave a Data line, and each one must exist.
            // The first existing folder is returned.
            foreach (var c in common)
            {
                if (Directory.Exists(c)) return c;
            }

            return null;
        }

        /// <summary>
        /// Builds candidate ports in priority order: the saved port file, the health snapshot
        /// value, then 9000 and 9001. It returns the first port that accepts a local connection
        /// within 450 ms, or 0.
        /// </summary>
        private static int DetectListeningTallyPort()
        {
            var cand = new List<int>();
            try
            {
                // Each JSON value is read as a double and truncated by the cast below. A failed
                // read of either file skips both saved values but still leaves the fixed
                // candidates.
                double? savedPort = Json.Num(Json.ReadFile(Path.Combine(AppPaths.DataRoot, "tally_port.json")), "port");
                double? gatekeeperPort = Json.Num(Json.ReadFile(Path.Combine(AppPaths.DataRoot, "health_snapshot.json")), "tally_gatekeeper", "tally_port");
                if (savedPort.HasValue) cand.Add((int)savedPort.Value);
                if (gatekeeperPort.HasValue) cand.Add((int)gatekeeperPort.Value);
            }
            catch { }
            cand.Add(9000);
            cand.Add(9001);

            // Out-of-range values are dropped and repeats removed while keeping order. If both
            // files say 9000, the probe order is 9000 then 9001.
            foreach (var p in cand.Where(x => x > 0 && x < 65536).Distinct())
            {
                if (HealthRunner.TestPort("127.0.0.1", p, 450)) return p;
            }
            return 0;
        }

        /// <summary>
        /// Free space is reported in GiB on the drive holding the system directory. For example,
        /// 5368709120 bytes divided by 1073741824 gives 5.0.
        /// </summary>
        private static double GetSystemDriveFreeGb()
        {
            try
            {
                var d = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                return d.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
            }
            catch { return 99.0; }
        }

        /// <summary>
        /// Scans the data folder, its parent and the parent's Backup subfolder. For
        /// C:\Users\Public\TallyPrime\Data, that is Data, TallyPrime and TallyPrime\Backup. Only
        /// top-level files are read, and the newest write time among the listed extensions is
        /// returned.
        /// </summary>
        private static DateTime? FindLatestBackupUtc(string dataDir)
        {
            if (string.IsNullOrWhiteSpace(dataDir) || !Directory.Exists(dataDir)) return null;
            DateTime? latest = null;
            int seenCount = 0;
            try
            {
                string[] targets = new[] { dataDir, Path.GetDirectoryName(dataDir) };
                // For a drive root such as D:\, the parent is null. The null target is skipped,
                // and the Backup folder is built under the root itself.
                string backupSub = Path.Combine(Path.GetDirectoryName(dataDir) ?? dataDir, "Backup");
                targets = targets.Concat(new[] { backupSub }).ToArray();

                foreach (var root in targets)
                {
                    if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                    var di = new DirectoryInfo(root);
                    // Junctions and symlinked folders are skipped so the scan stays on the folder
                    // itself.
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    foreach (var f in di.EnumerateFiles())
                    {
                        // The counter is shared across all roots. Once 500 files have been seen,
                        // each remaining root stops at its first file, so a newer backup beyond
                        // the limit can be missed.
                        if (++seenCount > 500) break;
                        string ext = f.Extension.ToLowerInvariant();
                        if (ext == ".tbk" || ext == ".tbk900" || ext == ".tsf" || ext == ".zip")
                        {
                            if (!latest.HasValue || f.LastWriteTimeUtc > latest.Value) latest = f.LastWriteTimeUtc;
                        }
                    }
                }
            }
            catch { }
            return latest;
        }

        /// <summary>
        /// Candidate paths are tried in this order and the first existing file is returned. The
        /// GSTN build under the x86 folder is preferred, and null means none exist.
        /// </summary>
        private static string FindEmSignerExe()
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            var paths = new[]
            {
                Path.Combine(programFilesX86, "eMudhra", "emSignerGSTN", "emSignerGSTN.exe"),
                Path.Combine(programFilesX86, "eMudhra", "emSigner", "emSigner.exe"),
                Path.Combine(programFiles, "eMudhra", "emSignerGSTN", "emSignerGSTN.exe"),
                Path.Combine(programFiles, "eMudhra", "emSigner", "emSigner.exe"),
                @"C:\emSigner\emSigner.exe",
                @"C:\emSignerGSTN\emSignerGSTN.exe",
                Path.Combine(programFilesX86, "eMudhra Limited", "emSigner", "emSigner.exe"),
                Path.Combine(programFilesX86, "C-DAC", "emBridge", "emBridge.exe")
            };

            return paths.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Returns at the first process whose name contains either keyword. A generic java host
        /// matches only when its window title mentions emSigner, which differs from the module-path
        /// test used by RestartEmSigner.
        /// </summary>
        private static bool IsEmSignerRunning()
        {
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        string name = p.ProcessName.ToLowerInvariant();
                        if (name.Contains("emsigner") || name.Contains("embridge")) return true;
                        if (name == "javaw")
                        {
                            try
                            {
                                string title = p.MainWindowTitle ?? "";
                                if (title.IndexOf("emsigner", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                            }
                            catch { }
                        }
                    }
                    finally { p.Dispose(); }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Looks only at first-level folder names under the two Program Files roots, with
        /// case-insensitive substring matching. The set keeps each display name once even when it
        /// is found under both roots.
        /// </summary>
        private static List<string> DetectDscTokenMiddleware()
        {
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var keywords = new[]
            {
                new { Nice = "ePass2003", Kw = "epass2003" },
                new { Nice = "ProxKey", Kw = "proxkey" },
                new { Nice = "SafeNet", Kw = "safenet" },
                new { Nice = "mToken", Kw = "mtoken" },
                new { Nice = "Watchdata", Kw = "watchdata" }
            };

            try
            {
                string[] roots = {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                };

                foreach (var r in roots)
                {
                    if (string.IsNullOrEmpty(r) || !Directory.Exists(r)) continue;
                    foreach (var d in Directory.GetDirectories(r))
                    {
                        string folderName = Path.GetFileName(d);
                        foreach (var item in keywords)
                        {
                            if (folderName.IndexOf(item.Kw, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                found.Add(item.Nice);
                            }
                        }
                    }
                }
            }
            catch { }

            return found.ToList();
        }

        /// <summary>
        /// Compares exact lowercase process names, which carry no .exe suffix. The given names must
        /// already be lowercase, and any enumeration failure reports not running.
        /// </summary>
        private static bool IsAnyProcessRunning(string[] lowerNames)
        {
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        string pName = p.ProcessName.ToLowerInvariant();
                        if (lowerNames.Contains(pName)) return true;
                    }
                    finally { p.Dispose(); }
                }
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// A bindable row describing one cleanup target. Roots and FileFilter are delegates supplied by
    /// whoever builds the list, and the display properties derive from Blocked, Excluded,
    /// NeedsAdmin and Warning.
    /// </summary>
    public class CleanTarget : INotifyPropertyChanged
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public bool NeedsAdmin { get; set; }
        public bool Excluded { get; set; }
        public int MinAgeHours { get; set; }
        public Func<IEnumerable<string>> Roots { get; set; }
        public Func<FileInfo, bool> FileFilter { get; set; }
        public bool TopLevelFilesOnly { get; set; }
        public string Glyph { get; set; }
        public string Warning { get; set; }
        public string Blocked { get; set; }
        /// <summary>
        /// Recycle bin handling is keyed only on the Key string "recycle".
        /// </summary>
        public bool IsRecycleBin { get { return Key == "recycle"; } }
        public long ItemCount { get; set; }

        private bool _active;
        public bool Active { get { return _active; } set { _active = value; Raise("Active"); } }

        private bool _selected;
        /// <summary>
        /// Selection is forced off when the target is not Available. Setting true on a blocked,
        /// excluded or admin-only target, without admin rights, stores false but still raises the
        /// change.
        /// </summary>
        public bool Selected { get { return _selected; } set { _selected = value && Available; Raise("Selected"); } }

        private long _size = -1;
        /// <summary>
        /// -1 marks "not measured yet" and shows as "-". Setting the size also raises SizeText, so
        /// bound size labels refresh together.
        /// </summary>
        public long SizeBytes { get { return _size; } set { _size = value; Raise("SizeBytes"); Raise("SizeText"); } }

        private string _state = "";
        public string State { get { return _state; } set { _state = value; Raise("State"); } }

        public bool Available
        {
            // Available, TagIsWarning and Tag are computed on each read and raise no change
            // events. Bindings see new values for them only when they are read again.
            get { return string.IsNullOrEmpty(Blocked) && !Excluded && (!NeedsAdmin || AppInfo.IsAdmin); }
        }

        public bool TagIsWarning
        {
            get { return Available && !string.IsNullOrEmpty(Warning); }
        }

        public string SizeText
        {
            get { return _size >= 0 ? Files.Size(_size) : "-"; }
        }

        public string Tag
        {
            get
            {
                // Precedence is Blocked text, then Excluded, then missing admin rights, then
                // Warning. A target that is both blocked and warned shows only the blocked text.
                if (!string.IsNullOrEmpty(Blocked)) return Blocked;
                if (Excluded) return "Never touched";
                if (NeedsAdmin && !AppInfo.IsAdmin) return "Needs administrator";
                return Warning ?? "";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n)
        {
            PropertyChangedEventHandler h = PropertyChanged;
            // The handler is copied to a local first so a subscriber removed between the check and
            // the call can't cause a null invocation.
            if (h != null) h(this, new PropertyChangedEventArgs(n));
        }
    }

    /// <summary>
    /// Mutable counters for a cleanup run, with an optional callback that receives the same
    /// instance to report progress.
    /// </summary>
    public class CleanStats
    {
        public long Freed;
        public int Removed;
        public int Skipped;
        public Action<CleanStats> OnProgress;
    }
}
