/*
 * Runs the tool's jobs once against sample data inside the sandbox and writes a PASS or FAIL
 * report, returning 0 when no step failed and 2 otherwise. Run refuses to do anything when
 * AppPaths.IsSandbox is false. Otherwise LayOut wipes and rebuilds the sandbox profile, and each
 * step lambda then calls ConnectorOps, Cleaner, HealthRunner, CaDoctor and DiskScan in a fixed
 * order. That order matters: the reset steps need the paired sample, restore brings back what
 * reset removed, and the clean step reuses the target the scan step found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Belrerex.SupportTool.Core
{
    /// <summary>
    /// Self-test mode (--selftest FILE): inside the sandbox, never the real folders, lays out
    /// sample data and runs each sandboxed job once through the real classes. Writes one PASS or
    /// FAIL line per step and returns 0 when all passed, 2 when any failed.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Report lines are gathered in memory and written only after every step has run. If the
        /// report cannot be written, that is logged and counted as one more failure, so the exit
        /// code becomes 2.
        /// </summary>
        public static int Run(string reportPath)
        {
            var lines = new List<string> { "JalleRen self-test v" + AppInfo.Version + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            int failed = 0;
            // Wraps each step so that an exception becomes a failure showing its type name and
            // message. A failing step never stops the run, so the later steps still run.
            Action<string, Func<string>> step = (name, body) =>
            {
                string result;
                try { result = body(); }
                catch (Exception ex) { result = "!" + ex.GetType().Name + ": " + ex.Message; }
                // A step answers its detail, or "!" and the reason it failed.
                bool ok = !result.StartsWith("!");
                if (!ok) failed++;
                // The step name is padded to 30 characters so the details line up, and a failure's
                // leading "!" is stripped. For example, "!found 0 bytes, expected 3000" is written
                // as "FAIL  clean-up scan" padded, followed by "found 0 bytes, expected 3000".
                lines.Add((ok ? "PASS  " : "FAIL  ") + name.PadRight(30) + (ok ? result : result.Substring(1)));
            };

            // Outside the sandbox nothing runs, because LayOut deletes AppPaths.UserProfile and
            // the later steps reset and clean data. This case counts as one failure, so the exit
            // code is 2.
            if (!AppPaths.IsSandbox)
            {
                lines.Add("FAIL  sandbox                       not in self-test mode; nothing was run");
                failed++;
            }
            else
            {
                step("sample data", LayOut);
                step("connector status", () =>
                {
                    var st = ConnectorOps.GetStatus();
                    return st.Installed && st.Paired && st.HasCredentials ? "installed and paired as " + st.NodeLabel : "!the sample connector does not read as paired";
                });
                // Set by the backup step and read by the restore step only for its file name in
                // the detail.
                string zip = null;
                step("connector backup", () => { zip = ConnectorOps.Backup(); return Path.GetFileName(zip); });
                // Sets BELREREX_FAKE_RUNNING to 1 and expects Reset to throw
                // InvalidOperationException. The finally block puts the earlier value back so the
                // next step's reset is not refused. A reset that goes ahead counts as a failure.
                step("reset refused while running", () =>
                {
                    string old = Environment.GetEnvironmentVariable("BELREREX_FAKE_RUNNING");
                    Environment.SetEnvironmentVariable("BELREREX_FAKE_RUNNING", "1");
                    try { ConnectorOps.Reset(); return "!reset went ahead while the connector was seen running"; }
                    catch (InvalidOperationException ex) { return "refused: " + ex.Message; }
                    finally { Environment.SetEnvironmentVariable("BELREREX_FAKE_RUNNING", old); }
                });
                // Must come after the backup step, because the pairing removed here comes back
                // only through the restore step.
                step("connector reset", () =>
                {
                    var r = ConnectorOps.Reset();
                    return ConnectorOps.GetStatus().Paired ? "!still paired after reset" : "removed " + r.Removed + ", kept " + r.Kept;
                });
                step("connector restore", () =>
                {
                    ConnectorOps.Restore(ConnectorOps.LastBackup());
                    return ConnectorOps.GetStatus().HasCredentials ? "pairing back from " + Path.GetFileName(zip) : "!the pairing did not come back";
                });

                CleanTarget temp = null;
                // LayOut wrote 2000 and 1000 bytes dated three days back and 500 bytes dated now,
                // so a scan that counts only the old files finds exactly 3000 bytes.
                step("clean-up scan", () =>
                {
                    temp = Cleaner.BuildTargets().First(t => t.Key == "temp");
                    long found = Cleaner.Scan(temp, CancellationToken.None);
                    return found == 3000 ? Files.Size(found) + " of old files" : "!found " + found + " bytes, expected 3000";
                });
                step("clean-up clean", () =>
                {
                    // Expects the two old files removed and today.tmp, written without a past
                    // date, still in the first root.
                    var stats = Cleaner.Clean(temp, CancellationToken.None);
                    bool youngKept = File.Exists(Path.Combine(temp.Roots().First(), "today.tmp"));
                    return stats.Removed == 2 && youngKept ? "removed " + stats.Removed + ", young file kept" : "!removed " + stats.Removed + ", young file kept: " + youngKept;
                });
                step("connection check", () =>
                {
                    // The sample config points at a loopback port that nothing listens on. The
                    // step passes whenever both the report and the bundle files exist, whatever
                    // level or verdict comes back.
                    var hr = HealthRunner.Run(null);
                    return File.Exists(hr.ReportPath) && File.Exists(hr.BundlePath) ? hr.Level + ": " + hr.Verdict : "!the report or bundle was not written";
                });
                step("CA doctor", () =>
                {
                    var rep = CaDoctor.RunAll(null, CancellationToken.None);
                    return rep.Checks.Count > 0 ? rep.Checks.Count + " check(s)" : "!no checks";
                });
                step("duplicates and recycle", () =>
                {
                    string docs = Path.Combine(AppPaths.UserProfile, "Documents");
                    // LayOut put two 4096-byte files of identical content and one 4096-byte file
                    // of different content in Documents, so exactly one group of two entries is
                    // expected.
                    var groups = DiskScan.Duplicates(new[] { docs }, 1, CancellationToken.None, null, null);
                    if (groups.Count != 1 || groups[0].Count != 2) return "!expected one pair of copies, found " + groups.Count + " group(s)";
                    // Sends the second entry of the group to the recycle bin; a null error alone
                    // is not enough, the file must also be gone.
                    string err = DiskScan.Recycle(groups[0][1].Path);
                    return err == null && !File.Exists(groups[0][1].Path) ? "one copy of " + groups[0][0].Name + " recycled" : "!" + (err ?? "the copy is still there");
                });
            }

            lines.Add(failed == 0 ? "ALL PASSED" : failed + " STEP(S) FAILED");
            try
            {
                // GetFullPath makes a bare file name resolve against the current folder, and a
                // folder is created only when the path names one.
                string dir = Path.GetDirectoryName(Path.GetFullPath(reportPath));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(reportPath, lines);
            }
            catch (Exception ex) { Log.Write("selftest: report not written: " + ex.Message); failed++; }
            Log.Write("selftest: " + (failed == 0 ? "passed" : failed + " failed"));
            return failed == 0 ? 0 : 2;
        }

        /// <summary>Empties the sandbox and lays out a paired connector, old and young temp files, and two copies of a file.</summary>
        static string LayOut()
        {
            // Deleting the whole sandbox profile first means each run starts from the same files,
            // so the byte totals and counts the steps expect hold every time.
            if (Directory.Exists(AppPaths.UserProfile)) Directory.Delete(AppPaths.UserProfile, true);

            // Paired with a closed loopback port, so the check reaches no outside host.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 makes the system pick a free port. After Stop nothing listens on it any more,
            // so the config written next points at a port where connections are refused.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Write(Path.Combine(AppPaths.DataRoot, "config.json"), "{\"dream_url\":\"http://127.0.0.1:" + port + "\",\"device_id\":\"selftest-device\",\"firm_id\":\"selftest-firm\",\"node_label\":\"Self-test PC\"}");
            Write(Path.Combine(AppPaths.DataRoot, "identity.json"), "{\"agent_id\":\"selftest-agent\",\"agent_token\":\"selftest-token\"}");
            Write(Path.Combine(AppPaths.DataRoot, "master.key"), "selftest-key");
            Write(Path.Combine(AppPaths.DataRoot, "DreamConnector.exe"), "sample program file");
            Write(Path.Combine(AppPaths.DataRoot, "connector.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " INFO sample line");
            Write(Path.Combine(AppPaths.RoamingRoot, "connector.lock"), "");

            // The files go into the first root of the clean-up target keyed "temp", the same root
            // the scan and clean steps look at.
            string temp = Cleaner.BuildTargets().First(t => t.Key == "temp").Roots().First();
            var old = DateTime.Now.AddDays(-3);
            Write(Path.Combine(temp, "setup.tmp"), new string('t', 2000), old);
            Write(Path.Combine(temp, "cache", "part.tmp"), new string('t', 1000), old);
            Write(Path.Combine(temp, "today.tmp"), new string('y', 500));

            string docs = Path.Combine(AppPaths.UserProfile, "Documents");
            Write(Path.Combine(docs, "GST return.xlsx"), new string('g', 4096), old);
            Write(Path.Combine(docs, "Copy of GST return.xlsx"), new string('g', 4096));
            Write(Path.Combine(docs, "Invoice.pdf"), new string('i', 4096));
            return "in " + AppPaths.UserProfile;
        }

        /// <summary>
        /// Creates any missing folders first. The write time is set after writing because
        /// WriteAllText stamps the file with the current time.
        /// </summary>
        static void Write(string path, string text, DateTime? modified = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            if (modified != null) File.SetLastWriteTime(path, modified.Value);
        }
    }
}
