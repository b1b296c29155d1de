using System.Collections.Generic;

namespace Belrerex.SupportTool.Core
{
    public class Check
    {
        public string Area { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string Owner { get; set; }
        public string OwnerText
        {
            get
            {
                // A status of exactly "OK" yields no owner hint whatever Owner holds; the
                // comparisons are case-sensitive, so "ok" or "admin" fall through.
                if (Status == "OK") return "";
                if (Owner == "ADMIN") return "Support will fix";
                if (Owner == "CLIENT") return "You can fix this";
                // Null or any other Owner value yields an empty hint.
                return "";
            }
        }
    }

    public class HealthResult
    {
        public string Verdict;
        public string Level;
        /// <summary>
        /// Starts as an empty list, never null.
        /// </summary>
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
}
