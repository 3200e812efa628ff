/*
 * Records database backups as a list of database path and backup date pairs.
 */
using System;
using System.Collections.Generic;

namespace elvezo.Models.Options
{
    public class BackupHistory
    {
        public string DBPath;
        public DateTime BackupDate;
    }

    public class BackupHistoryOption
    {
        public List<BackupHistory> BackupHistory = new List<BackupHistory>();
    }
}
