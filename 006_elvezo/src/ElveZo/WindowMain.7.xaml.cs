/*
 * Reads technical details and tag metadata from audio files through BASS and ChunkParser, stores
 * audio-device choices in settings, moves keyboard focus by tab, rewrites drive-rooted paths, and
 * handles drag and drop for the taglist. FillDetailsWorker_FillDetails runs as a BackgroundWorker
 * DoWork handler and passes a key-to-text dictionary back through e.Result. Dragging out of the
 * taglist takes two handlers in order: PreviewMouseLeftButtonDown records startDragPoint, and
 * MouseMove reads it to decide whether to start a file drag from the checked rows of taglistFiles.
 * Dropping onto the add-to-taglist button probes each file with BASS, picks a description from its
 * tags, copies it and adds it to the taglist.
 */
using System;
using System.IO;
using System.Data;
using System.Windows;
using System.ComponentModel;
using System.Windows.Input;
using Un4seen.Bass;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Windows.Shapes;
using System.Windows.Resources;
using System.Xml.XPath;
using System.Windows.Interop;
using Microsoft.Windows.Controls;

using DrWPF.Windows.Data;

using ElveZo.Chunks;
using ElveZo.Configuration;
using ElveZo.Configuration.Windows;

using System.Collections.Concurrent;

namespace ElveZo
{
	/// <summary>
	/// Interaction logic for WindowMain.xaml
	/// </summary>
	
    public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window 
    {
		public void FillDetailsWorker_FillDetails(object sender, DoWorkEventArgs e)
		{
			// The worker argument must be a full file path; every detail below comes from this one
			// file.
			string strDetailFullpath		= (string)e.Argument;
			// Device 0 is handed to BASS_Init; the stream below is created with the decode flag,
			// so it is read but never sent to an output.
			int nPlugin						= 0;

			Dictionary<string, string> returnDict = new Dictionary<string, string>();
			// The result is attached before any work, so every early return still hands the
			// completed handler a dictionary, empty or partly filled.
			e.Result = returnDict;
			
			BASSError error;
			// Only a true return from BASS_Init leads to the error-code check; a false return is
			// not treated as failure and the method goes on to open the stream.
			if (Bass.BASS_Init(nPlugin, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
			{
				error = Bass.BASS_ErrorGetCode();
				if (error != BASSError.BASS_OK)
				{
					Utils.LogWrite(LogEventType.Error, "FillDetailsWorker_FillDetails: Couldn't initialise BASS " + error.ToString());
					return;
				}
			}
	
			int nHandle = 0;
			Un4seen.Bass.BASS_CHANNELINFO chaninfo = new Un4seen.Bass.BASS_CHANNELINFO();
			double fLength = 0;
			bool isOK = false;
			try
			{
				// Creates a decode-only stream used just to read channel info and length; the
				// handle is freed in the finally block.
				nHandle = Bass.BASS_StreamCreateFile(strDetailFullpath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
				if (nHandle == 0)
				{
					Utils.LogWrite(LogEventType.Error, string.Format("FillDetails: Couldn't create BASS stream (error = {0})", Bass.BASS_ErrorGetCode()));
					// This return and the one below still run the finally block; here nHandle is
					// 0, so nothing is freed.
					return;
				}
		
				if (!Bass.BASS_ChannelGetInfo(nHandle, chaninfo))
				{
					Utils.LogWrite(LogEventType.Error, string.Format("FillDetails: Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
					return;
				}
				
				// Converts the byte length to seconds, e.g. 8,097,264 bytes of 44.1 kHz 16-bit
				// stereo (176,400 bytes per second) gives about 45.9 seconds.
				fLength = Bass.BASS_ChannelBytes2Seconds(nHandle, Bass.BASS_ChannelGetLength(nHandle, BASSMode.BASS_POS_BYTES));
				
				int nChannels = chaninfo.chans;
				
				isOK = true;
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, string.Format("FillDetailsWorker_FillDetails: {0} {1}", strDetailFullpath, ex.Message));
			}
			finally
			{
				if (nHandle != 0) { Bass.BASS_StreamFree(nHandle); }
			}
			// Any failure above, logged or caught, leaves isOK false, so the dictionary stays
			// empty.
			if (!isOK) { return; }

			string folder = System.IO.Path.GetDirectoryName(strDetailFullpath);
			string[] parts = folder.Split(new Char [] {'\\'});
			
			// The folder, file name and path keys come from the path string alone; the sample
			// rate, length, bitrate and channel keys come from the BASS channel info.
			AddDetail(ref returnDict, "folder", folder);
			AddDetail(ref returnDict, "filename", System.IO.Path.GetFileName(strDetailFullpath));
			// The file name without extension is the starting description; tag blocks below may
			// replace it.
			AddDetail(ref returnDict, "description", System.IO.Path.GetFileNameWithoutExtension(strDetailFullpath));

			AddDetail(ref returnDict, "sample_rate", Convert.ToString(chaninfo.freq));
			AddDetail(ref returnDict, "path", strDetailFullpath);
			// The length is rounded to whole seconds before formatting, e.g. 183.6 becomes 184 and
			// 183.4 becomes 183.
			AddDetail(ref returnDict, "length", Utils.StringTime((long)Convert.ToInt32(Math.Round(fLength))));
			AddDetail(ref returnDict, "bitrate", Convert.ToString(chaninfo.origres));
			AddDetail(ref returnDict, "channels", Convert.ToString(chaninfo.chans));
			
			string extension = System.IO.Path.GetExtension(strDetailFullpath);
			
			// Extension tests lower-case the extension first, so ".WMA" and ".wma" match alike.
			bool isWindowsMedia = extension.ToLower ().CompareTo(".wma") == 0 || extension.ToLower ().CompareTo(".wmv") == 0;
			bool isAAC = extension.ToLower ().CompareTo(".m4a") == 0 || extension.ToLower ().CompareTo(".mp4") == 0 || extension.ToLower ().CompareTo(".aac") == 0;
			bool isFLAC = extension.ToLower ().CompareTo(".flac") == 0;
			
			// The type string from the BASS channel type is the default; the three extension
			// checks below replace it for WMA/WMV, AAC/M4A/MP4 and FLAC files.
			string type = DatabaseController.stringWithChannelType ((int)chaninfo.ctype);
			if (isWindowsMedia) { type = "Windows Media Audio"; }
			if (isAAC) { type = "AAC Audio"; }
			if (isFLAC) { type = "FLAC Loseless Audio"; }
			
			AddDetail(ref returnDict, "type", type);

			
			// Files with more than two channels return here with the technical details only, and
			// their tags are not read.
			if (chaninfo.chans > 2)
			{
				return;
			}

			int nTags = 0;
			insertParameters ins = new insertParameters();
			ChunkParser chunkParser = new ChunkParser();
			StringCollection rgroups = new StringCollection();
			// Chooses a parser by extension, and each parser fills ins with its flags and
			// chunkParser.tags with its entries; an extension not listed only adds a message to
			// rgroups, so nTags stays 0.
			if (extension.ToLower().CompareTo(".wav") == 0 || extension.ToLower().CompareTo(".bwf") == 0)
			{
				nTags = chunkParser.ParseWaveTagsLight(strDetailFullpath, ins, rgroups);
			} 
			else if (extension.ToLower().CompareTo(".mp3") == 0)
			{
				nTags = chunkParser.ParseMp3Tags(strDetailFullpath, ins, rgroups);
			} 
			else if (extension.ToLower().CompareTo(".ogg") == 0)
			{
				nTags = chunkParser.ParseOggTags(strDetailFullpath, ins, rgroups);
			} 
			else if (extension.ToLower().CompareTo(".aif") == 0)
			{
				nTags = chunkParser.ParseAifTags(strDetailFullpath, ins, rgroups);
			} 
			else if (extension.ToLower().CompareTo(".aiff") == 0)
			{
				nTags = chunkParser.ParseAifTags(strDetailFullpath, ins, rgroups);
			} 
			else if (extension.ToLower().CompareTo(".wma") == 0)
			{
				nTags = chunkParser.ParseWmaTags(strDetailFullpath, ins, rgroups);
			} 
			else if (extension.ToLower().CompareTo(".wmv") == 0)
			{
				nTags = chunkParser.ParseWmaTags(strDetailFullpath, ins, rgroups);
			}
			else if (extension.ToLower().CompareTo(".m4a") == 0)
			{
				nTags = chunkParser.ParseMP4Tags(strDetailFullpath, ins, rgroups);
			}
			else if (extension.ToLower().CompareTo(".mp4") == 0)
			{
				nTags = chunkParser.ParseMP4Tags(strDetailFullpath, ins, rgroups);
			}
			else if (extension.ToLower().CompareTo(".aac") == 0)
			{
				nTags = chunkParser.ParseMP4Tags(strDetailFullpath, ins, rgroups);
			}
			else if (extension.ToLower().CompareTo(".flac") == 0)
			{
				nTags = chunkParser.ParseFLACTags(strDetailFullpath, ins, rgroups);
			}
			else
			{
				rgroups.Add(strDetailFullpath + " unsupported file extension");
			}
			
			// When no tags were found, the dictionary keeps only the technical and path details
			// set above.
			if (nTags == 0)
			{
				return;
			}
			

			
			// Each flag block below runs only when the parser set that flag, and it reads only
			// tags whose Chunk matches its own name exactly, with case counted. The blocks run in
			// a fixed order, so a later block, or a later tag in the list, can supply a key that
			// an earlier one already gave.
			if (ins.isWAVId3)
			{
				// WAV ID3v2 names map to dictionary keys: Title to track_title, Album to cd_title,
				// Track to index, Year to original_date; Comment goes through AddDetail, as do the
				// other names.
				for (int i = 0; i < chunkParser.tags.Count; i++)
				{
					if (chunkParser.tags[i].Chunk.CompareTo("WAV.ID3v2") == 0)
					{
						if (chunkParser.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref returnDict, "track_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref returnDict, "artist", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref returnDict, "cd_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Comment") == 0)
						{
							AddDetail(ref returnDict, "description", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref returnDict, "index", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref returnDict, "genre", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref returnDict, "original_date", chunkParser.tags[i].Value);
						}
					}
				}
			}
			// BEXT runs after the WAV ID3v2 block, so its Description, OriginationDate and
			// OriginationTime reach the same keys later.
			if (ins.isBext)
			{
				for (int i = 0; i < chunkParser.tags.Count; i++)
				{
					if (chunkParser.tags[i].Chunk.CompareTo("WAV.BEXT") == 0)
					{
						if (chunkParser.tags[i].Name.CompareTo("Description") == 0)
						{
							AddDetail(ref returnDict, "description", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("OriginationDate") == 0)
						{
							AddDetail(ref returnDict, "original_date", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("OriginationTime") == 0)
						{
							AddDetail(ref returnDict, "timecode", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Originator") == 0)
						{
							// The originator fields and the coding history are added only when not
							// empty, so blank BEXT text fields produce no entry.
							if (chunkParser.tags[i].Value.Length > 0)
							{
								AddDetail(ref returnDict, "originator", chunkParser.tags[i].Value);
							}
						}
						else if (chunkParser.tags[i].Name.CompareTo("OriginatorReference") == 0)
						{
							if (chunkParser.tags[i].Value.Length > 0)
							{
								AddDetail(ref returnDict, "originator_ref", chunkParser.tags[i].Value);
							}
						}
						else if (chunkParser.tags[i].Name.CompareTo("CodingHistory") == 0)
						{
							if (chunkParser.tags[i].Value.Length > 0)
							{
								AddDetail(ref returnDict, "coding_history", chunkParser.tags[i].Value);
							}
						}
					}
				}
			}
			if (ins.isMP3IDv1)
			{
				for (int i = 0; i < chunkParser.tags.Count; i++)
				{
					if (chunkParser.tags[i].Chunk.CompareTo("MP3.ID3v1") == 0)
					{
						if (chunkParser.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref returnDict, "track_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref returnDict, "artist", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref returnDict, "cd_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Comment") == 0)
						{
							// From here on, Comment and DESCRIPTION values are written with the
							// dictionary indexer rather than AddDetail; the indexer replaces any
							// existing description value, the file-name default included.
							returnDict["description"] = chunkParser.tags[i].Value;
						}
						else if (chunkParser.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref returnDict, "index", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref returnDict, "genre", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref returnDict, "original_date", chunkParser.tags[i].Value);
						}
					}
				}
			}
			if (ins.isMP3IDv2)
			{
				for (int i = 0; i < chunkParser.tags.Count; i++)
				{
					if (chunkParser.tags[i].Chunk.CompareTo("MP3.ID3v2") == 0)
					{
						if (chunkParser.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref returnDict, "track_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref returnDict, "artist", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref returnDict, "cd_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Comment") == 0)
						{
							returnDict["description"] = chunkParser.tags[i].Value;
						}
						else if (chunkParser.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref returnDict, "index", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref returnDict, "genre", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref returnDict, "original_date", chunkParser.tags[i].Value);
						}
					}
				}
			}
			if (ins.isOgg)
			{
				for (int i = 0; i < chunkParser.tags.Count; i++)
				{
					// Vorbis comment names are matched in upper case, and this block also maps
					// VERSION to take and LOCATION to location, keys no other block sets.
					if (chunkParser.tags[i].Chunk.CompareTo("OGG.VORBIS") == 0)
					{
						if (chunkParser.tags[i].Name.CompareTo("TITLE") == 0)
						{
							AddDetail(ref returnDict, "track_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("ARTIST") == 0)
						{
							AddDetail(ref returnDict, "artist", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("ALBUM") == 0)
						{
							AddDetail(ref returnDict, "cd_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("VERSION") == 0)
						{
							AddDetail(ref returnDict, "take", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("TRACKNUMBER") == 0)
						{
							AddDetail(ref returnDict, "index", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("DESCRIPTION") == 0)
						{
							returnDict["description"] = chunkParser.tags[i].Value;
						}
						else if (chunkParser.tags[i].Name.CompareTo("GENRE") == 0)
						{
							AddDetail(ref returnDict, "genre", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("DATE") == 0)
						{
							AddDetail(ref returnDict, "original_date", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("LOCATION") == 0)
						{
							AddDetail(ref returnDict, "location", chunkParser.tags[i].Value);
						}
					}
				}
			}
			if (ins.isAif)
			{
				for (int i = 0; i < chunkParser.tags.Count; i++)
				{
					// AIF tags are read only from the AIF.ID3v2 chunk and use the same name map as
					// the MP3 ID3 blocks.
					if (chunkParser.tags[i].Chunk.CompareTo("AIF.ID3v2") == 0)
					{
						if (chunkParser.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref returnDict, "track_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref returnDict, "artist", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref returnDict, "cd_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Comment") == 0)
						{
							returnDict["description"] = chunkParser.tags[i].Value;
						}
						else if (chunkParser.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref returnDict, "index", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref returnDict, "genre", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref returnDict, "original_date", chunkParser.tags[i].Value);
						}
					}
				}
			}

			if (ins.isWMA)
			{
				for (int i = 0; i < chunkParser.tags.Count; i++)
				{
					// WMA, MP4 and FLAC tags are stored under the plain chunk names "WMA", "MP4"
					// and "FLAC", with no dotted suffix.
					if (chunkParser.tags[i].Chunk.CompareTo("WMA") == 0)
					{
						if (chunkParser.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref returnDict, "track_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref returnDict, "artist", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref returnDict, "cd_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Comment") == 0)
						{
							returnDict["description"] = chunkParser.tags[i].Value;
						}
						else if (chunkParser.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref returnDict, "index", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref returnDict, "genre", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref returnDict, "original_date", chunkParser.tags[i].Value);
						}
					}
				}
			}

			if (ins.isMP4)
			{

				for (int i = 0; i < chunkParser.tags.Count; i++)
				{
					if (chunkParser.tags[i].Chunk.CompareTo("MP4") == 0)
					{
						if (chunkParser.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref returnDict, "track_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref returnDict, "artist", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref returnDict, "cd_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Comment") == 0)
						{
							returnDict["description"] = chunkParser.tags[i].Value;
						}
						else if (chunkParser.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref returnDict, "index", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref returnDict, "genre", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref returnDict, "original_date", chunkParser.tags[i].Value);
						}
					}
				}
			}
			if (ins.isFLAC)
			{
				for (int i = 0; i < chunkParser.tags.Count; i++)
				{
					if (chunkParser.tags[i].Chunk.CompareTo("FLAC") == 0)
					{
						if (chunkParser.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref returnDict, "track_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref returnDict, "artist", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref returnDict, "cd_title", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Comment") == 0)
						{
							returnDict["description"] = chunkParser.tags[i].Value;
						}
						else if (chunkParser.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref returnDict, "index", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref returnDict, "genre", chunkParser.tags[i].Value);
						}
						else if (chunkParser.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref returnDict, "original_date", chunkParser.tags[i].Value);
						}
					}
				}
			}
		}

        private void cmbAudio1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared; in that case the stored setting
            // stays unchanged.
            if (this.cmbAudio1.SelectedItem == null) { return; }
            // The setting holds the item's ToString text, not the item object.
            settings.strAudio1 = this.cmbAudio1.SelectedItem.ToString();
        }
		
        private void cmbAudio2_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (this.cmbAudio2.SelectedItem == null) { return; }
            settings.strAudio2 = this.cmbAudio2.SelectedItem.ToString();
        }
		
        private void cmbAudio3_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (this.cmbAudio3.SelectedItem == null) { return; }
            settings.strAudio3 = this.cmbAudio3.SelectedItem.ToString();
        }
		
		private void LoopPlayback()
		{
			// Toggles the check box: true becomes false, while false or null (GetValueOrDefault
			// gives false) becomes true.
			this.chkLoopPlayback.IsChecked = (this.chkLoopPlayback.IsChecked.GetValueOrDefault() && this.chkLoopPlayback.IsChecked.HasValue ? false : true);
		}
		
		
        /// <summary>
        /// These overloads fit the routed, selection-changed and mouse event signatures so each
        /// kind of event can call the same focus logic.
        /// </summary>
        private void SnapFocus(object sender, System.Windows.RoutedEventArgs e)
		{
			SnapFocus();
		}

        private void SnapFocus(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			SnapFocus();
		}
		
		private void SnapFocus()
		{
			// TabState 0, 1, 3 and 4 each focus their tab's main control; any other value leaves
			// keyboard focus where it is.
			switch (TabState)
			{
				case 0:
					Keyboard.Focus(dataGridResults); break;
					
				case 1:
					Keyboard.Focus(bradavanTaglist);	break;
					
				case 4:
					Keyboard.Focus(treePeekTree); break;
					
				case 3:
					Keyboard.Focus(dgdBrowser); break;
			}
		}
		
		
		private void SnapFocus(object sender, System.Windows.Input.MouseEventArgs e)
		{
			SnapFocus();
		}
		
		/// <summary>
		/// Rewrites a path on a known volume into a serial-based form. E.g. "D:\Music\a.wav" on a
		/// volume whose Drive is "D:\" and Serial is S gives "&lt;-S&gt;::\Music\a.wav", since the
		/// Substring removes the Drive text.
		/// </summary>
		public static string EncodePath (string strFolderPath)
		{
			string ret = "";
			string root = System.IO.Path.GetPathRoot(strFolderPath);
			// The first volume whose Drive text equals the path root exactly wins; CompareTo
			// counts case, so "d:\" does not match "D:\".
			foreach (MountedVolume vol in volumes)
			{
				if (root.CompareTo(vol.Drive) == 0)
				{
					ret = "<-" + vol.Serial + ">::\\" + strFolderPath.Substring(vol.Drive.Length);
					break;
				}
			}
			
			if (ret.Length > 0) { return ret; }
			
			// A path with no matching volume, such as a relative path whose root is empty, is
			// returned unchanged.
			return strFolderPath;
		}

		#region Drag and Drop for Taglist window
		
		private void bradavanTaglist_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A press that does not land on a list item resets startDragPoint to (0,0), which
			// MouseMove treats as "no drag pending".
			ListViewItem item = UIHelpers.TryFindFromPoint<ListViewItem>((UIElement)sender, e.GetPosition(bradavanTaglist));
			if (item == null)
			{
				startDragPoint.X = startDragPoint.Y = 0;
				return;
			}
			
			bool hasCheckedItems = false;
	        // A drag can only start when at least one row has its "_" check column set; the
	        // selected rows alone are not enough.
	        foreach( DataRow row in taglistFiles.Rows)
	        {
				bool chk_selected 	= Convert.ToBoolean(row["_"]);
				if (chk_selected)
				{
					hasCheckedItems = true;
					break;
				}
	        }
	        
	        if (!hasCheckedItems)
	        {
				startDragPoint.X = startDragPoint.Y = 0;
				return;
			}
			
			// The start point is taken relative to the window (GetPosition(null)), the same frame
			// MouseMove uses, so the two can be subtracted directly.
			startDragPoint = e.GetPosition(null);
		}

		private void bradavanTaglist_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// (0,0) is the "no drag pending" marker, so a press recorded at exactly (0,0) also
			// starts no drag.
			if (startDragPoint.X == 0 && startDragPoint.Y == 0)
			{
				return;
			}
			
			Point mousePos = e.GetPosition(null);
			Vector diff = startDragPoint - mousePos;

			// A move past the system drag threshold on either axis starts a drag, so a purely
			// horizontal or purely vertical move also starts one.
			if (e.LeftButton == MouseButtonState.Pressed &&
					(Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
					Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
			{
				// Playback stops before the drag begins.
				_SoundPlayer.Stop();
				
				// Even though the dragged files come from the checked rows, the drag is abandoned
				// if the list has no selected item.
				if (bradavanTaglist.SelectedItems.Count == 0)
				{
					return;
				}
				
				List<string> rows = new List<string>();
		        foreach( DataRow row in taglistFiles.Rows)
		        {
			        // Paths are trimmed and upper-cased before the existence check, and only
			        // checked rows whose file exists are dragged.
			        string fullpath 		= row["Name"].ToString().Trim().ToUpper();
					bool   chk_selected 	= Convert.ToBoolean(row["_"]);
					if (chk_selected && File.Exists(fullpath))
					{
						// Each dragged row is unchecked as it is collected, before DoDragDrop
						// runs, so it stays unchecked whatever the drop target does.
						row["_"] = false;
						rows.Add(fullpath);
					}
		        }
	        	
	        	if (rows.Count == 0)
	        	{
	        		return;
	        	}
	        	
	        	string[] arrayOfFileNames = rows.ToArray();
	        	
				string dataFormat = DataFormats.FileDrop;
				// The FileDrop format with a string array lets targets that accept dropped files,
				// such as the Windows shell, take the copy.
				DataObject dataObject = new DataObject(dataFormat, arrayOfFileNames);
				// DoDragDrop blocks until the drop completes or is cancelled; only the Copy effect
				// is offered.
				DragDrop.DoDragDrop(bradavanTaglist, dataObject, DragDropEffects.Copy);
				e.Handled = true;
		    }
		}
		
		private void btnAddToTaglist_DragEnter(object sender, DragEventArgs e)
		{
			bool canDrop = false;
			// The drop is accepted only when KeyStates equals ControlKey alone; any other
			// combination of key or button flags leaves Effects and Handled untouched.
			if (e.KeyStates == DragDropKeyStates.ControlKey)
			{
				string[] formats = e.Data.GetFormats();
				foreach(string s in formats)
				{
					if (s == DataFormats.FileDrop)
					{
						canDrop = true;
						break;
					}
				}
			}
			
			if (canDrop)
			{
				e.Effects = DragDropEffects.Copy;
				e.Handled = true;
			}
		}
		
		private void btnAddToTaglist_Drop(object sender, DragEventArgs e)
		{
			// The previous cursor is saved so the finally block can restore it even if a step
			// throws.
			Cursor _cursor = this.Cursor;
			this.Cursor = Cursors.Wait;
			try
			{
				// The Drop handler repeats the Ctrl-only check, so a drop with any other key state
				// does nothing and leaves the event unhandled.
				if (e.KeyStates == DragDropKeyStates.ControlKey)
				{
					string[] arrayOfFileNames = e.Data.GetData(DataFormats.FileDrop) as string[];
					
					// Playback is stopped and BASS initialised before streams are opened, since
					// the probe below relies on BASS.
					_SoundPlayer.Stop();
					_SoundPlayer.InitBASS();
					
					foreach(string strTaggingFile in arrayOfFileNames)
					{
						// Paths that do not exist are skipped without logging.
						if (File.Exists(strTaggingFile))
						{
							int nHandle = 0;
							Un4seen.Bass.BASS_CHANNELINFO chaninfo = new Un4seen.Bass.BASS_CHANNELINFO();
							bool isOK = false;
							try
							{
								// A decode-only stream probes whether BASS can open the file; only
								// files that open and report channel info go on to tag parsing.
								nHandle = Bass.BASS_StreamCreateFile(strTaggingFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
								if (nHandle == 0)
								{
									Utils.LogWrite(LogEventType.Error, string.Format("btnAddToTaglist_Drop: Couldn't create BASS stream (error = {0})", Bass.BASS_ErrorGetCode()));
									// The continue statements inside try still run the finally
									// block, so an opened handle is freed before the next file.
									continue;
								}
						
								if (!Bass.BASS_ChannelGetInfo(nHandle, chaninfo))
								{
									Utils.LogWrite(LogEventType.Error, string.Format("btnAddToTaglist_Drop: Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
									continue;
								}

								// The length is computed but not kept; only isOK matters past this
								// block.
								Bass.BASS_ChannelBytes2Seconds(nHandle, Bass.BASS_ChannelGetLength(nHandle, BASSMode.BASS_POS_BYTES));
								
								int nChannels = chaninfo.chans;
								
								isOK = true;
							}
							catch (Exception ex)
							{
								Utils.LogWrite(LogEventType.Error, string.Format("btnAddToTaglist_Drop: {0}", ex.Message));
								continue;
							}
							finally
							{
								if (nHandle != 0) { Bass.BASS_StreamFree(nHandle); }
							}

							
							
							if (isOK)
							{
								try
								{
									SelectedRow tagging_file = new SelectedRow();
									tagging_file.sFolder = System.IO.Path.GetDirectoryName(strTaggingFile);
									tagging_file.sSourceFilename = System.IO.Path.GetFileName(strTaggingFile);
									insertParameters ins = new insertParameters();
									ChunkParser chunkParser = new ChunkParser();
									StringCollection rgroups = new StringCollection();
									// ParseWaveTags runs on every file first, into the same ins,
									// chunkParser and rgroups that the extension-specific parser
									// below then uses.
									chunkParser.ParseWaveTags(strTaggingFile, ins, rgroups);
									
									string extension = System.IO.Path.GetExtension(strTaggingFile);
									if (extension.ToLower().CompareTo(".wav") == 0 || extension.ToLower().CompareTo(".bwf") == 0)
									{
										chunkParser.ParseWaveTags(strTaggingFile, ins, rgroups);
									} 
									else if (extension.ToLower().CompareTo(".mp3") == 0)
									{
										chunkParser.ParseMp3Tags(strTaggingFile, ins, rgroups);
									} 
									else if (extension.ToLower().CompareTo(".ogg") == 0)
									{
										chunkParser.ParseOggTags(strTaggingFile, ins, rgroups);
									} 
									else if (extension.ToLower().CompareTo(".aif") == 0)
									{
										chunkParser.ParseAifTags(strTaggingFile, ins, rgroups);
									} 
									else if (extension.ToLower().CompareTo(".aiff") == 0)
									{
										chunkParser.ParseAifTags(strTaggingFile, ins, rgroups);
									} 
									else
									{
										// Extensions other than WAV, BWF, MP3, OGG, AIF and AIFF
										// (WMA, MP4 and FLAC among them) are skipped here and not
										// added to the taglist.
										continue;
									}
							
									// Set the description from the file's tags
									tagging_file.sDescription = "";
									// Each block below runs in turn and may overwrite the
									// description, so the last flagged source with a matching tag
									// wins. Each block stops at its first matching tag.
									if (ins.isWAVId3)
									{
										for (int i = 0; i < chunkParser.tags.Count; i++)
										{
											if (chunkParser.tags[i].Chunk.CompareTo("WAV.ID3v2") == 0 && chunkParser.tags[i].Name.CompareTo("Comment") == 0 && chunkParser.tags[i].Value.Length > 0)
											{
												tagging_file.sDescription = chunkParser.tags[i].Value;
												break;
											}
										}
									}
									// The BEXT, NMIX, iXML and SNDM blocks take the first matching
									// value even when it is empty, which can blank a description
									// set earlier; the final fallback then supplies the file name.
									if (ins.isBext)
									{
										for (int i = 0; i < chunkParser.tags.Count; i++)
										{
											if (chunkParser.tags[i].Chunk.CompareTo("WAV.BEXT") == 0 && chunkParser.tags[i].Name.CompareTo("Description") == 0)
											{
												tagging_file.sDescription = chunkParser.tags[i].Value;
												break;
											}
										}
									}
									if (ins.isNmix)
									{
										for (int i = 0; i < chunkParser.tags.Count; i++)
										{
											if (chunkParser.tags[i].Chunk.CompareTo("WAV.NMIX") == 0 && chunkParser.tags[i].Name.CompareTo("Description") == 0)
											{
												tagging_file.sDescription = chunkParser.tags[i].Value;
												break;
											}
										}
									}
									// The iXML lookup runs when the iXML flag is set and also
									// whenever no BEXT chunk was found.
									if (ins.isIxml || !ins.isBext)
									{
										for (int i = 0; i < chunkParser.tags.Count; i++)
										{
											if (chunkParser.tags[i].Chunk.CompareTo("WAV.IXML.BWF") == 0 && chunkParser.tags[i].Name.CompareTo("Description") == 0)
											{
												tagging_file.sDescription = chunkParser.tags[i].Value;
												break;
											}
										}
									}
									if (ins.isSNDM)
									{
										for (int i = 0; i < chunkParser.tags.Count; i++)
										{
											if (chunkParser.tags[i].Chunk.CompareTo("WAV.SNDM") == 0 && chunkParser.tags[i].Name.CompareTo("Description") == 0)
											{
												tagging_file.sDescription = chunkParser.tags[i].Value;
												break;
											}
										}
									}
									// The MP3 and Ogg blocks stop at their first matching tag, but
									// an empty value there keeps the earlier description.
									if (ins.isMP3IDv1)
									{

										for (int i = 0; i < chunkParser.tags.Count; i++)
										{
											if (chunkParser.tags[i].Chunk.CompareTo("MP3.ID3v1") == 0 && chunkParser.tags[i].Name.CompareTo("Comment") == 0)
											{
												if (chunkParser.tags[i].Value.Length > 0)
												{
													tagging_file.sDescription = chunkParser.tags[i].Value;
												}
												break;
											}
										}
									}
									if (ins.isMP3IDv2)
									{

										for (int i = 0; i < chunkParser.tags.Count; i++)
										{
											if (chunkParser.tags[i].Chunk.CompareTo("MP3.ID3v2") == 0 && chunkParser.tags[i].Name.CompareTo("Comment") == 0)
											{
												if (chunkParser.tags[i].Value.Length > 0)
												{
													tagging_file.sDescription = chunkParser.tags[i].Value;
												}
												break;
											}
										}
									}
									if (ins.isOgg)
									{

										for (int i = 0; i < chunkParser.tags.Count; i++)
										{
											if (chunkParser.tags[i].Chunk.CompareTo("OGG.VORBIS") == 0 && chunkParser.tags[i].Name.CompareTo("DESCRIPTION") == 0)
											{
												if (chunkParser.tags[i].Value.Length > 0)
												{
													tagging_file.sDescription = chunkParser.tags[i].Value;
												}
												break;
											}
										}
									}
									if (ins.isAif)
									{
										for (int i = 0; i < chunkParser.tags.Count; i++)
										{
											// Unlike the other blocks, this match checks only the
											// tag name, so a Comment tag from any chunk, the one
											// parsed first in the list included, is used.
											if (chunkParser.tags[i].Name.CompareTo("Comment") == 0)
											{
												if (chunkParser.tags[i].Value.Length > 0)
												{
													tagging_file.sDescription = chunkParser.tags[i].Value;
												}
												break;
											}
										}
									}

									// An empty description falls back to the file name without
									// extension, e.g. "C:\in\take1.wav" gives "take1".
									tagging_file.sDescription = (tagging_file.sDescription.Length == 0) ? System.IO.Path.GetFileNameWithoutExtension(strTaggingFile) : tagging_file.sDescription;
									
									// An empty return is treated as a failed copy, and the file is
									// then not added to the taglist.
									string destPath = CopyFileToTransferPath(tagging_file);
								
									if (destPath.Length > 0)
									{
										// The taglist entry points at the copied file, not at the
										// dropped original.
										AddTagListFile(destPath, tagging_file.sDescription, true);
									
										lblInfo.Content = "TAGGED!!";
										InfoAnimation_BeginStoryboard.Storyboard.Begin(); 
									}
								}
								catch (Exception ex)
								{
									string err = "btnAddToTaglist_Drop: " + ex.Message;
									Utils.LogWrite(LogEventType.Error, err);
								}
							}
						}
					}
					
					// The event is marked handled only on the Ctrl path, after every file has been
					// tried.
					e.Handled = true; 
				}
			}
			finally
			{
				// Restores the cursor saved at entry whether the drop finished, skipped every file
				// or threw.
				this.Cursor = _cursor;
			}
		}
		#endregion
     }
}
