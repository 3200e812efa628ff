/*
 * Database backup settings. KeepLastDays defaults to 7, and RemotePort is kept as the string
 * "9090".
 */
using System;

namespace elvezo.Models.Options
{
    public class ManageDatabaseOption
    {
        public bool IsWeeklyDatabaseBackups;
        public int KeepLastDays = 7;
        public string BackupPath = "";
        /// <summary>
        /// Both backup dates start at the local time of construction, not at an empty value.
        /// </summary>
        public DateTime LastBackupDate = DateTime.Now;
        public DateTime LastSepareteBackupDate = DateTime.Now;
        public string LastSepareteBackupDBFile = "";
        public int SelectedLocationIdx;
        public string RemoteIP = "";
        public string RemotePort = "9090";

        public void Init()
        {
        }
    }
}
