/*
 * Keeps a serializable list of blacklisted files under a root folder, where each entry is matched
 * by a case-insensitive path plus the file's last-write time. Dates are stored as tick counts for
 * XML, and `DateTime` wrapper properties marked `XmlIgnore` convert to and from them. `AddFile`
 * replaces any earlier entry for the same path. `IsFileBlacklisted` matches only when the recorded
 * time equals the one given. `CleanupObsoleteEntries` drops entries whose file is gone or has been
 * rewritten. The methods that change the list also stamp `LastUpdated`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json;
using Newtonsoft.Json;

namespace elvezo.Models
{
    /// <summary>
    /// Root blacklist data structure that handles entire drive
    /// </summary>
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
        /// The initializer runs on every construction, and `XmlSerializer` then overwrites it when
        /// the element is present in the document.
        /// </summary>
        [XmlElement("LastUpdatedTicks")]
        public long LastUpdatedTicks { get; set; } = DateTime.Now.Ticks;
        
        [XmlIgnore]
        public DateTime LastUpdated 
        { 
            // `new DateTime(ticks)` gives `Kind` Unspecified, but `DateTime` equality compares
            // ticks only, so matching is unaffected.
            get => new DateTime(LastUpdatedTicks); 
            set => LastUpdatedTicks = value.Ticks; 
        }
        
        /// <summary>
        /// `XmlSerializer` needs a public parameterless constructor to rebuild instances.
        /// </summary>
        public BlackList()
        {
        }
        
        public BlackList(string rootFolder)
        {
            this.RootFolder = rootFolder;
            this.LastUpdated = DateTime.Now;
        }
        
        public void AddFile(string filePath, DateTime modifiedDate, string reason = "Import failed")
        {
            // Remove any existing entries for this file path
            RemoveFile(filePath);
            
            // Because the earlier `RemoveFile` call drops the first matching entry, entries added
            // only through here stay at one per path.
            Items.Add(new BlackListItem(filePath, modifiedDate, reason));
            LastUpdated = DateTime.Now;
        }
        
        public bool RemoveFile(string filePath)
        {
            // An ordinal, case-insensitive comparison makes `C:\Data\A.txt` and `c:\data\a.TXT`
            // the same entry.
            var item = Items.Find(x => string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                Items.Remove(item);
                LastUpdated = DateTime.Now;
                return true;
            }
            return false;
        }
        
        public bool IsFileBlacklisted(string filePath, DateTime modifiedDate)
        {
            var item = Items.Find(x => string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            // An exact tick match is required, so once the file is saved again and its write time
            // moves, the same path no longer counts as blacklisted.
            return item != null && item.ModifiedDate == modifiedDate;
        }
        
        public void CleanupObsoleteEntries()
        {
            // Removals are collected first, because removing from `Items` inside its own `foreach`
            // would throw `InvalidOperationException`.
            var itemsToRemove = new List<BlackListItem>();
            
            foreach (var item in Items)
            {
                // If checking the file throws, the entry is kept and the loop moves on.
                try
                {
                    // If file doesn't exist anymore, remove from blacklist
                    if (!File.Exists(item.FilePath))
                    {
                        itemsToRemove.Add(item);
                        continue;
                    }
                    
                    // If file has been modified since being blacklisted, remove from blacklist
                    var currentModified = File.GetLastWriteTime(item.FilePath);
                    // `File.GetLastWriteTime` returns local time, so an entry matches only if
                    // `ModifiedDate` was recorded the same way.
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
            
            if (itemsToRemove.Count > 0)
            {
                LastUpdated = DateTime.Now;
            }
        }
    }
    
    /// <summary>
    /// Individual blacklisted file entry
    /// </summary>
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
            get => new DateTime(ModifiedDateTicks); 
            set => ModifiedDateTicks = value.Ticks; 
        }
        
        [XmlIgnore]
        public DateTime BlacklistedDate 
        { 
            get => new DateTime(BlacklistedDateTicks); 
            set => BlacklistedDateTicks = value.Ticks; 
        }
        
        public BlackListItem()
        {
        }
        
        /// <summary>
        /// The default reason here is empty, while `AddFile` supplies "Import failed" when no
        /// reason is given.
        /// </summary>
        public BlackListItem(string filePath, DateTime modifiedDate, string reason = "")
        {
            this.FilePath = filePath;
            this.ModifiedDate = modifiedDate;
            this.Reason = reason;
            this.BlacklistedDate = DateTime.Now;
        }
    }
}
