/*
 * Keeps an XML-serializable record of files, each stored with the last-write time it had when it
 * was listed, so a path counts as listed only while its modification time still matches. Entries
 * are looked up by path ignoring case. AddFile replaces any existing entry, IsFileBlacklisted
 * compares times, and CleanupObsoleteEntries drops entries whose file is gone or has changed on
 * disk. Every change stamps LastUpdated. Dates are persisted as tick counts, and the DateTime
 * properties only wrap them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System;
using System.IO;

namespace elvezo.Models
{
    [Serializable]
    [XmlRoot("BlackList")]
    public class BlackList
    {
        [XmlElement("RootFolder")]
        public string RootFolder { get; set; } = string.Empty;

        [XmlArray("BlackListItems")]
        [XmlArrayItem("Item")]
        public List<BlackListItem> Items { get; set; } = new List<BlackListItem>();

        /// <summary>
        /// The default is overwritten by the XML value on deserialization. Rebuilding from ticks
        /// yields a DateTime of Unspecified kind, so the original Local or Utc kind is not kept.
        /// </summary>
        [XmlElement("LastUpdatedTicks")]
        public long LastUpdatedTicks { get; set; } = DateTime.Now.Ticks;

        [XmlIgnore]
        public DateTime LastUpdated
        {
            get { return new DateTime(LastUpdatedTicks); }
            set { LastUpdatedTicks = value.Ticks; }
        }

        public BlackList() { }

        public BlackList(string rootFolder)
        {
            RootFolder = rootFolder;
            LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// Removing before adding leaves at most one entry per path. AddFile("A.txt") followed by
        /// AddFile("a.txt") leaves a single entry, stored as "a.txt" with the newer date and
        /// reason.
        /// </summary>
        public void AddFile(string filePath, DateTime modifiedDate, string reason = "Import failed")
        {
            // Remove existing entry if present
            RemoveFile(filePath);

            // Add new entry
            Items.Add(new BlackListItem(filePath, modifiedDate, reason));

            LastUpdated = DateTime.Now;
        }

        public bool RemoveFile(string filePath)
        {
            var item = Items.Find(x => string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                Items.Remove(item);
                LastUpdated = DateTime.Now;
                return true;
            }
            return false;
        }

        /// <summary>
        /// DateTime equality compares ticks only. If the stored time is 10:00:00 and the file now
        /// reports 10:00:05, the result is false and the file is treated as changed. The entry
        /// itself stays until CleanupObsoleteEntries or RemoveFile removes it.
        /// </summary>
        public bool IsFileBlacklisted(string filePath, DateTime modifiedDate)
        {
            var item = Items.Find(x => string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                // Check if the modified date matches - if not, the file has changed and should be rescanned
                return item.ModifiedDate == modifiedDate;
            }
            return false;
        }

        /// <summary>
        /// Remove entries for files that no longer exist or have been modified
        /// </summary>
        public void CleanupObsoleteEntries()
        {
            // Matches are gathered first because removing from Items inside the foreach would
            // throw.
            var itemsToRemove = new List<BlackListItem>();

            foreach (var item in Items)
            {
                // A file-system error on one path leaves that entry in place and moves on to the
                // next.
                try
                {
                    if (!File.Exists(item.FilePath))
                    {
                        itemsToRemove.Add(item);
                        continue;
                    }

                    // File.GetLastWriteTime returns local time, so entries stored with a time
                    // taken in another time basis never match and are removed here.
                    var currentModified = File.GetLastWriteTime(item.FilePath);
                    if (currentModified != item.ModifiedDate)
                    {
                        itemsToRemove.Add(item);
                    }
                }
                catch
                {
                }
            }

            foreach (var item in itemsToRemove)
            {
                Items.Remove(item);
            }

            // LastUpdated changes only when at least one entry was removed.
            if (itemsToRemove.Count > 0)
            {
                LastUpdated = DateTime.Now;
            }
        }
    }

    [Serializable]
    public class BlackListItem
    {
        [XmlElement("FilePath")]
        public string FilePath { get; set; } = string.Empty;

        [XmlElement("ModifiedDateTicks")]
        public long ModifiedDateTicks { get; set; }

        [XmlElement("Reason")]
        public string Reason { get; set; } = string.Empty;

        [XmlElement("BlacklistedDateTicks")]
        public long BlacklistedDateTicks { get; set; } = DateTime.Now.Ticks;

        [XmlIgnore]
        public DateTime ModifiedDate
        {
            get { return new DateTime(ModifiedDateTicks); }
            set { ModifiedDateTicks = value.Ticks; }
        }

        [XmlIgnore]
        public DateTime BlacklistedDate
        {
            get { return new DateTime(BlacklistedDateTicks); }
            set { BlacklistedDateTicks = value.Ticks; }
        }

        public BlackListItem() { }

        /// <summary>
        /// BlacklistedDate is set to the creation time here. The parameterless constructor, used by
        /// XML deserialization, keeps the field's default until the XML value replaces it.
        /// </summary>
        public BlackListItem(string filePath, DateTime modifiedDate, string reason = "")
        {
            FilePath = filePath;
            ModifiedDate = modifiedDate;
            Reason = reason;
            BlacklistedDate = DateTime.Now;
        }
    }
}
