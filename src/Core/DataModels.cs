/*
 * Plain data holders for a support tool: health-check rows and their overall result, the outcome
 * of a send, and deleted files found for recovery along with their cluster runs, shadow copies and
 * recovery totals. Check derives its user-facing owner label from Status and Owner.
 * RecoverableFile lets a bound page follow ticking and progress through change notifications.
 */
using System;
using System.Collections.Generic;

namespace Belrerex.SupportTool.Core
{
    public class Check
    {
        public string Area { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string Owner { get; set; }
        /// <summary>
        /// The label is empty whenever Status is exactly "OK". Otherwise Owner "ADMIN" gives
        /// "Support will fix", "CLIENT" gives "You can fix this", and any other value, including
        /// null, gives empty. The string comparisons are case-sensitive, so "ok" or "client" fall
        /// through to the other branches; for example, Status "FAIL" with Owner "CLIENT" yields
        /// "You can fix this".
        /// </summary>
        public string OwnerText
        {
            get
            {
                if (Status == "OK") return "";
                if (Owner == "ADMIN") return "Support will fix";
                if (Owner == "CLIENT") return "You can fix this";
                return "";
            }
        }
    }

    public class HealthResult
    {
        public string Verdict = "";
        public string Level = "OK";
        public List<Check> Checks = new List<Check>();
        public string ReportPath;
        public string BundlePath;
        public int Fails;
        public int Warns;
    }

    public class SendResult
    {
        public bool Ok;
        public string Message;
        public string TicketId;
    }

    // ---------- file recovery ----------

    /// <summary>One deleted file found by a recovery layer; the page ticks it and shows its state.</summary>
    public class RecoverableFile : Bindable
    {
        private bool _selected;
        private string _state = "";
        public string Layer { get; set; }
        public string Name { get; set; }
        public string OriginalPath { get; set; }
        public string SourcePath { get; set; }
        public string DriveLetter { get; set; }
        public long SizeBytes { get; set; }
        public DateTime? Timestamp { get; set; }
        public bool IsDirectory { get; set; }
        public string Chance { get; set; }
        public string ChanceDetail { get; set; }
        public string VolumeDevice { get; set; }
        public long MftRecordIndex { get; set; }
        public byte[] ResidentData { get; set; }
        public List<DataRun> DataRuns { get; set; }
        public int BytesPerCluster { get; set; }
        /// <summary>
        /// Only Selected and State raise change notifications, so a bound view sees later changes
        /// to just these two properties.
        /// </summary>
        public bool Selected { get { return _selected; } set { _selected = value; Raise("Selected"); } }
        public string State { get { return _state; } set { _state = value; Raise("State"); } }
    }

    /// <summary>A run of clusters; ClusterOffset -1 marks a sparse run.</summary>
    public class DataRun
    {
        public long ClusterOffset;
        public long ClusterCount;
    }

    public class ShadowCopyInfo
    {
        public string DeviceObject;
        public string OriginalVolume;
        public string CreationTime;
    }

    public class RecoveryResult
    {
        public int Recovered;
        public int Failed;
        public long BytesRecovered;
        public string LastError;
    }
}
