/*
 * Plain data holders for a diagnostic report: each CaCheck is one finding stored as strings, and
 * CaDoctorReport gathers Tally and EmSigner state plus a list of such checks.
 */
using System;
using System.Collections.Generic;

namespace Belrerex.SupportTool.Core
{
    public class CaCheck
    {
        public string Category { get; set; }
        public string Area { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string ActionHint { get; set; }
    }

    public class CaDoctorReport
    {
        public bool TallyInstalled;
        public bool TallyRunning;
        public bool EmSignerRunning;
        public int TallyPort;
        public string TallyDataDir;
        public string EmSignerExe;
        public List<CaCheck> Checks = new List<CaCheck>();
        /// <summary>
        /// Set from local time when the report object is constructed, not when its checks are
        /// filled in.
        /// </summary>
        public DateTime CheckedAt = DateTime.Now;
    }
}
