/*
 * Plain data items for saved search terms, playlist entries and transferred files, each
 * implementing ITreeItem and exposing a Key built from its own fields; the MRU item holds only a
 * search string.
 */
using System;
using ElveZo.TreeViewWPF;
namespace ElveZo
{
	public class storedSearchTermItem : ITreeItem
	{
		#region ITreeItem Members
		public string Header { get; set; }
		#endregion
		public string Date { get; set; }
		public string Time { get; set; }
		public string Fields { get; set; }
		public string Values { get; set; }
		public string Key
		{
			get
			{
				// Fields and Values are joined by a newline, so "a" and "b" give "a\nb".
				return Fields + "\n" + Values;
			}
		}
	}
	public class bradavanSearchMRUItem
	{
		public string SearchTerms { get; set; }
	}
	public class storedPlayListItem : ITreeItem
	{
		public string sFilename { get; set; }
		public string sFolder { get; set; }
		public string Key
		{
			get
			{
				var sKey = sFolder;
				// Adds a separator only when missing, so "C:\Music" and "x.mp3" give
				// "C:\Music\x.mp3".
				if (!sKey.EndsWith("\\"))
				{
					sKey += "\\";
				}
				return sKey + sFilename;
			}
		}
	}
	public class storedTransferedFile : ITreeItem
	{
		#region ITreeItem Members
		public string sSrcFile { get; set; }
		public string sDstFile { get; set; }
		public string sRgn { get; set; }
		public string sName { get; set; }
		public string Key
		{
			get
			{
				// Source and destination paths are joined by a newline.
				return sSrcFile + "\n" + sDstFile;
			}
		}
		#endregion
	}
}
