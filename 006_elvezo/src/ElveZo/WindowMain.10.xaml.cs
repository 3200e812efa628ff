/*
 * Handles a mixed group of main-window events: the details-grid context menu and hidden-row
 * styling, folder browsing through the database, BASS-based export of a decoded file to a WAV with
 * a bext chunk, spotting lists of files to two external targets, peek-tree visibility, expansion
 * and capacity settings, playback direction, and the VST rack. Most handlers read or write the
 * shared settings object and pass tree work to ptH and audio work to _SoundPlayer. Each spotting
 * method opens a decoding BASS stream per item only to measure it, frees it in a finally block,
 * and then passes frame positions to the target. FillResults is the common refill path;
 * bShowAllHiddenRecords and strShowFolderContent are set just before it runs and reset just after.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Forms;

using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Data.ProviderBase;
using System.Data.Sql;

using System.Windows.Automation;
using Automation = System.Windows.Automation;

using UltraID3Lib;
using Microsoft.Windows.Controls;
using WPFToolkit;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;

using Un4seen.Bass;
using VST = Un4seen.Bass.AddOn.Vst;

using ElveZo;
using ElveZo.Configuration;
using ElveZo.Chunks;
using System.Security.Policy;

namespace ElveZo
{
	/// <summary>
	/// Teaching comment: A partial class:
	/// Also see "Describe" panel for more information in Visual Studio
	///  A class declared using the partial keyword is just a part of a class.
	///  The C# compiler will assume that there are one or more additional partial class declarations.
	///  Each portion of a partial class must be contained entirely within a single file
	///  (unlike the less restricted structure of namespaces),
	///  all of which must be compiled together.
	///  Some important issues to keep in mind about C# partial classes are:
	///    You cannot mix many different objects in a partial class. For example: The partial object
	///      must be a class, an interface, or a struct.
	///    All the partial objects must be in the same assembly.
	///    All the partial objects must be in the same namespace.
	/// </summary>

    public partial class WindowMain : System.Windows.Window
    {
		/// <summary>
		/// Rewrites the context menu headers so they quote the selected Field/Value pair before the
		/// menu is shown. Setting e.Handled to true cancels the menu, which happens when nothing is
		/// selected, when the row is one of the protected fields, or when anything throws.
		/// </summary>
		private void dgdDetails_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
		{
            try
            {
                // With no selected row there is no field or value to quote, so the menu is
                // suppressed rather than shown with stale headers.
                if (dgdDetails.SelectedItem == null)
                {
                    e.Handled = true;
                    return;
                }

                //Columns = "Field" "Value"
                DataRowView drv = (DataRowView)dgdDetails.SelectedItem;
                DataRow dr = drv.Row;
                string FieldName = dr["Field"].ToString();
                // The "start" and "length" rows get no menu at all, so none of the bulk remove,
                // hide, show or search actions can be offered for those fields.
                if (FieldName.CompareTo("start") == 0 || FieldName.CompareTo("length") == 0)
                {
                    e.Handled = true;
                    return;
                }
                string FieldValue = dr["Value"].ToString();
                string msg;

                System.Windows.Controls.ContextMenu cm = dgdDetails.ContextMenu;

                // Menu items are matched by position, not by name. Reordering the ContextMenu
                // items changes which header each one receives.
                for (int i = 0; i < cm.Items.Count; i++)
                {
                    var cmItem = cm.Items[i] as System.Windows.Controls.MenuItem;

                    // Only indexes 0, 2, 3 and 4 are rewritten. Index 1 and anything past 4 keep
                    // their headers. If one of the rewritten slots is not a MenuItem, cmItem is
                    // null, the header assignment throws, and the catch below cancels the menu.
                    switch (i)
                    {
                        case 0:
                            // For a row with Field "artist" and Value "Foo", the header reads:
                            // Remove Entries with [Artist]  "Foo" from Database. CapitalizeWords
                            // only affects the field name; the value is quoted as stored.
                            msg = string.Format("Remove Entries with [{0}]  \"{1}\" from Database", Utils.CapitalizeWords(FieldName), FieldValue);
                            cmItem.Header = msg;
                            break;

                        case 2:
                            msg = string.Format("Set Entries with [{0}] \"{1}\" to Hidden", Utils.CapitalizeWords(FieldName), FieldValue);
                            cmItem.Header = msg;
                            break;

                        case 3:
                            msg = string.Format("Set Entries with [{0}] \"{1}\" to Visible", Utils.CapitalizeWords(FieldName), FieldValue);
                            cmItem.Header = msg;
                            break;

                        case 4:
                            msg = string.Format("Search for - [{0}] \"{1}\"", Utils.CapitalizeWords(FieldName), FieldValue);
                            cmItem.Header = msg;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged instead of shown, and the menu is cancelled so it never opens
                // half-updated.
                Utils.LogWrite(LogEventType.Error, "dgdDetails_ContextMenuOpening: " + ex.Message);
                e.Handled = true;
            }
		}

        /// <summary>
        /// Runs as each result row is created and gives the hidden-row style to records whose
        /// hide_me column holds a non-zero integer.
        /// </summary>
        private void dataGridResults_LoadingRow(object sender, Microsoft.Windows.Controls.DataGridRowEventArgs e)
        {
            DataRowView drv = e.Row.DataContext as DataRowView;
            // Rows without a DataRowView context, such as placeholder rows, are left with their
            // default style.
            if (drv == null)
            {
                return;
            }

            DataRow dr = drv.Row;
            string dB = dr["hide_me"].ToString();

            int rb;
            bool iRetBool = int.TryParse(dB, out rb);
            // A non-numeric or empty hide_me value counts as 0 (visible). For example "1" parses
            // to 1 and takes the hidden style, while "" or "yes" stays visible. The value is
            // parsed a second time with Convert only after TryParse has succeeded.
            int iResultBool = iRetBool ? System.Convert.ToInt32(dB) : 0;

            if (iResultBool != 0)
            {
                 // The style is only ever set here, never cleared, so visible rows keep whatever
                 // RowStyle the grid already has.
                 e.Row.Style = FindResource("DataGridRowHidden") as Style;
            }
        }

        /// <summary>
        /// The flag is raised only for the duration of this one FillResults call, so later refills
        /// return to the normal filtering of hidden records.
        /// </summary>
        private void mnuShowAllHiddenRecords_Click(object sender, RoutedEventArgs e)
        {
            bShowAllHiddenRecords = true;
            FillResults(true, 0);	//resets dgResults to..
            bShowAllHiddenRecords = false;
        }
		/// <summary>
		/// Looks up the folder of the file in the selected row and, if the database returns one,
		/// refills the results with that folder's contents through strShowFolderContent.
		/// </summary>
		private void ShowFolderContents()
		{
			SelectedRow sr = GetFileInfo();

			DatabaseController_New dataBase = new DatabaseController_New();

			try
			{
				// A failed open returns early, but the finally block still calls Close, as it does
				// on every path out of the try.
				if(dataBase.Open() == false)
				{
					ShowError("ShowFolderContents", "Couldn't open current database");
					return;
				}

				// The selected row's id is passed as a string; the result is stored in the shared
				// field that FillResults reads.
				strShowFolderContent = dataBase.GetFolderById(sr.id.ToString());
			}
			catch (Exception ex1)
			{
				ShowError("ShowFolderContents", ex1.Message);
				return;
			}
			finally
			{
				dataBase.Close();
			}

			// An empty folder result leaves the current results untouched. Clearing the field
			// after the refill stops later refills from being limited to this folder again.
			if(strShowFolderContent.Length > 0)
			{
				FillResults(true, 0);	//resets dgResults to..
				strShowFolderContent = "";
			}
		}

		private void chkSpotWithHandles_Checked(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Decodes sourceFile through BASS and writes destFile as a WAV with a bext chunk whose
		/// description is the given text or, if that is empty, the destination file name without
		/// extension. Returns true on success. On any exception the partly written file is closed
		/// and deleted.
		/// </summary>
		private bool WriteFileBass(string sourceFile, string destFile, string description)
		{
			BinaryWriter bw = null;
			DateTime dStart = System.DateTime.Now;
			int iStreamInNewSampleRate = 0;
			BASS_CHANNELINFO bInfo = new BASS_CHANNELINFO();
			long iFileLength = 0;
			int devNum = 0;
			// The error code is checked only when BASS_Init returns true. A false return lets the
			// method go on and try to create the stream.
			if (Bass.BASS_Init(devNum, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
			{
				BASSError Error = Bass.BASS_ErrorGetCode();
				if (Error != BASSError.BASS_OK)
				{
					ShowError("WriteFileBass", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
					return false;
				}
			}

			try
			{
				// BASS_STREAM_DECODE makes a stream that is only read with BASS_ChannelGetData and
				// never played, so the output device setting does not affect the bytes written.
				iStreamInNewSampleRate = Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);

				if (iStreamInNewSampleRate == 0)
				{
					ShowError("WriteFileBass", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
					return false;
				}
				if (Bass.BASS_ChannelGetInfo(iStreamInNewSampleRate, bInfo) == false)
				{
					ShowError("WriteFileBass", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
					return false;
				}

				// Length in bytes of the decoded data. It is used to fill the initial wave header
				// before the real byte count is known.
				iFileLength = Bass.BASS_ChannelGetLength(iStreamInNewSampleRate, BASSMode.BASS_POS_BYTE);
				// FileMode.Create overwrites any existing file at destFile.
				bw = new BinaryWriter(File.Open(destFile, FileMode.Create));

				//This is written for all exports - we can always wipe or move this block again ...
				BextChunk bextChunk = new BextChunk();
				bextChunk.Description = (description.Length > 0 ? description : Path.GetFileNameWithoutExtension(destFile));

				WAVHDR lwav = Utils.WaveHeaderFill(bInfo, iFileLength);

				// An odd block alignment is rounded up to the next even number, so 3 becomes 4
				// while 4 stays 4. The bext chunk is aligned to this value.
				int alignment = ((lwav.wBlockAlign % 2) != 0) ? (int)(lwav.wBlockAlign + 1) : (int)lwav.wBlockAlign;
				bextChunk.aligment = alignment;

				// Order matters here: the wave header is written first, then the bext chunk, and
				// only then is the data header written. The data header's offset depends on
				// everything written before it.
				bextChunk.Align(0);
				Utils.WaveHeaderdWrite(bw, lwav);
				bextChunk.Save(bw);
				// bextChunk.len does not include the chunk's own 8-byte id and size header, so 8
				// is added. A 602-byte body gives bextLen 610.
				int bextLen = bextChunk.len + 8;//includes RIFF hdr

				// The header's len field is grown by the whole bext chunk, header included, before
				// the data header is written.
				lwav.len += (uint)(bextChunk.len + 8);
				// The returned offset is kept so the size fields can be patched after the data has
				// been streamed.
				int bwOffset = Utils.DataHeaderdWrite(bw, lwav);

				int c = 0;
				byte[] buffer = new byte[20000];	// local data buffer
				UInt32 fileLength = 0;
				// Copies decoded data in blocks of up to 20,000 bytes until BASS_ChannelGetData
				// returns -1. fileLength counts the bytes actually written, which may differ from
				// the earlier BASS_ChannelGetLength value.
				while ((c = Bass.BASS_ChannelGetData(iStreamInNewSampleRate, buffer, 20000)) != -1)
				{
					bw.Write(buffer, 0, c);
					fileLength += Convert.ToUInt32(c);
				}

				//Write header data with knowledge of the new file length
				//Wave data length = overrall file length - RIFF hdr len 44, - 8
				Utils.WaveDataHeaderLengthdWrite(bw, (UInt32)(bextLen + 44 + fileLength - 8), fileLength, bwOffset);

				// Just before this, the size fields are rewritten from the counted data. With
				// bextLen 610 and 1,000,000 data bytes the RIFF size is 610 + 44 + 1,000,000 - 8 =
				// 1,000,646. Setting bw to null after closing is what stops the finally block from
				// deleting a finished file.
				bw.Close();
				bw = null;

				return true;
			}
			catch (Exception ex)
			{
				// bw is closed here but not set to null, so the finally block still sees it and
				// deletes the incomplete destination file.
				ShowError("WriteFileBass: Couldn't create region file", Path.GetFileName(destFile), ex.Message);

				if (bw != null)
				{
					bw.Close();
				}

				return false;
			}
			finally
			{
				// A non-null writer at this point means the export did not complete. A delete that
				// fails is only logged, so the method still returns false rather than throwing.
				if (bw != null)
				{
					bw.Close();

					try
					{
						File.Delete(destFile);
					}
					catch (Exception ex)
					{
						Utils.LogWrite(LogEventType.Error, String.Format("WriteFileBass: Couldn't delete file after error {0}\r\n\t{1}", Path.GetFileName(destFile), ex.Message));
					}
				}

				// The decoding stream is freed on every path, including the early returns inside
				// the try.
				if (iStreamInNewSampleRate != 0) Bass.BASS_StreamFree(iStreamInNewSampleRate);
			}
		}
		

		/// <summary>
		/// Sends a list of files to the external editor along one of two paths chosen by
		/// cmbItemProTools10. The first path runs the split/transfer dialog over the whole list.
		/// The second spots each file itself with PTRegionSpotter. Returns false only for a missing
		/// transfer folder or an error reported by the dialog. Per-file failures in the second path
		/// are shown but still end in true.
		/// </summary>
		public bool SpotPT(List<SpotPTItem> items)
		{
            short language = 0; //English

            // language holds 0 by default and -999 when XfertoPTBinOnly is set. It is used only as
            // the first argument to ptr.Spot in the per-file path.
            if (XfertoPTBinOnly)
            {
                language = -999;
            }

            // Dialog path: the transfer folder must exist before any work starts, otherwise the
            // user is told which shortcut sets it and nothing is sent.
            if (!cmbItemProTools10.IsSelected)
            {
                DirectoryInfo tgtDir = new DirectoryInfo(settings.strTransferPath);
                if (!tgtDir.Exists)
                {
                    string tmsg = "                 Target file Transfer Path Does Not Exist!!\r\n              Please select one now using (Ctrl+Shift+T)";
                    ShowMessageBox(true, tmsg, false);
                    return false;
                }

                PTSplitParams p = new PTSplitParams();
                p.items = items;

                // p is passed by reference so the dialog can fill p.errors. ShowDialog blocks
                // until the dialog closes, so the error check below sees the final list.
                WindowPTSplitProgress ptWindow = new WindowPTSplitProgress(ref p);
                ptWindow.Owner = self;
                ptWindow.ShowDialog();

                // When errors occur, only the first one is shown to the user.
                if (p.errors.Count > 0)
                {
                    //tell user stuff                    
                    ShowMessageBox(true, p.errors[0], false);
                    return false;
                }
                else
                {
                    this.Focus();	// for some reason the dialog needed a move and focus
                }
            }
            else //Special for 10 with imports...
            {
                // Per-file path: each item is measured with its own decoding stream, converted to
                // frames, and spotted on its own. An item that fails is skipped with continue, and
                // the loop moves on to the next one.
                const string strMethodName = "SpotPT";

                for (int i = 0; i < items.Count; i++)
                {
                    string strSoundFile = items[i].Name;
                    string description = items[i].Description;
                    string cleanFileName = Path.GetExtension(strSoundFile);

                    bool zoomed = items[i].Zoomed;

                    int iBitDepth = 16;

                    long nNewSampleRate = 0;
                    long nNewSampleLength = 0;

                    int iStreamInNewSampleRate = 0;
                    int nChannels = 0;
                    BASS_CHANNELINFO bInfo = new BASS_CHANNELINFO();

                    //selection
                    int devNum = 0;

                    // The error code is read only when BASS_Init reports success. A false return,
                    // for example from an earlier initialisation, falls through to stream
                    // creation.
                    if (Bass.BASS_Init(devNum, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
                    {
                        BASSError Error = Bass.BASS_ErrorGetCode();
                        if (Error != BASSError.BASS_OK)
                        {
                            ShowError(strMethodName, string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                            continue;
                        }
                    }

                    try
                    {
                        // Each continue inside this try still runs the finally block below, so a
                        // stream that was created is freed even when the item is skipped.
                        iStreamInNewSampleRate = Bass.BASS_StreamCreateFile(strSoundFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);

                        if (iStreamInNewSampleRate == 0)
                        {
                            ShowError(strMethodName, string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(strSoundFile), Bass.BASS_ErrorGetCode()));
                            continue;
                        }
                        if (Bass.BASS_ChannelGetInfo(iStreamInNewSampleRate, bInfo) == false)
                        {
                            ShowError(strMethodName, string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                            continue;
                        }
                        nChannels = bInfo.chans;
                        nNewSampleLength = Bass.BASS_ChannelGetLength(iStreamInNewSampleRate);

                        // Byte positions become frame positions by dividing by channels × 2 bytes
                        // (16-bit is assumed whatever the file's depth). A stereo region starting
                        // at 1,764,000 bytes gives 1,764,000 / 4 = 441,000. The start goes into
                        // nNewSampleRate and the end into nNewSampleLength.
                        if (zoomed)
                        {
                            nNewSampleRate = items[i].RegionStart / (nChannels * (iBitDepth / 8));
                            nNewSampleLength = items[i].RegionEnd / (nChannels * (iBitDepth / 8));
                        }
                        else
                        {
                            //want running total in secs
                            nNewSampleLength = (nNewSampleLength / (nChannels * (iBitDepth / 8)));
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowError(strMethodName + ": Couldn't Read Region Size", Path.GetFileName(strSoundFile), ex.Message);
                        continue;
                    }
                    finally
                    {
                        if (iStreamInNewSampleRate != 0)
                        {
                            Bass.BASS_StreamFree(iStreamInNewSampleRate);
                        }
                    }


                    // The spotter gets the source path plus the start and end frames worked out
                    // above; the same values go to every spot of this item.
                    PTRegionSpotter ptr = new PTRegionSpotter(strSoundFile, nNewSampleRate, nNewSampleLength);
                    string bwavDescription = description;

                    // A failed spot shows a message for this file only. A success updates the info
                    // label, starts its animation, adds the file to the transferred-files tree and
                    // logs the result.
                    if (!ptr.Spot(language, 0, 1, bwavDescription))
                    {
                        this.Focus();	// for some reason the dialog needed a move and focus
                        string msg = "";
                        msg = "\r\n    Error Spotting to Pro Tools: Couldn't spot file" +
                              "\r\n    " + strSoundFile;
                        ShowMessageBox(true, msg, false);
                    }
                    else
                    {
                        lblInfo.Content = "FILE SPOTTED!!";
                        InfoAnimation_BeginStoryboard.Storyboard.Begin();
                        PeekTreeTransferedFileAdd();
                        Utils.LogWrite(LogEventType.Information, "Succesfully Spotted to Pro Tools " + strSoundFile);
                    }
                }
            }

			// Reached after either path finishes. In the per-file path this happens even when
			// every item failed to spot.
			return true;
		}

		/// <summary>
		/// Spots each file to the second external target through Utils.SendClip. For each item it
		/// measures the file with a decoding BASS stream, converts byte positions to frames, and
		/// sends the path, the description, and the start and end frames. Failures are shown per
		/// file and the method still returns true.
		/// </summary>
		public bool SpotPyramix(List<SpotPTItem> items)
		{
			const string strMethodName = "SpotPyramix";

			for (int i = 0; i < items.Count; i++)
			{
				string strSoundFile = items[i].Name;
				string description = items[i].Description;
				string cleanFileName = Path.GetExtension(strSoundFile);

				bool zoomed = items[i].Zoomed;

				long nNewSampleRate = 0;
				long nNewSampleLength = 0;
				int iStreamInNewSampleRate = 0;
				int nChannels = 0;
				BASS_CHANNELINFO bInfo = new BASS_CHANNELINFO();

				//selection
				int devNum = 0;

				// As in SpotPT, only a successful BASS_Init has its error code checked; the stream
				// is tried either way.
				if (Bass.BASS_Init(devNum, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
				{
					BASSError Error = Bass.BASS_ErrorGetCode();
					if (Error != BASSError.BASS_OK)
					{
						ShowError(strMethodName, string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
						continue;
					}
				}

				try
				{
					iStreamInNewSampleRate = Bass.BASS_StreamCreateFile(strSoundFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);

					if (iStreamInNewSampleRate == 0)
					{
						ShowError(strMethodName, string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(strSoundFile), Bass.BASS_ErrorGetCode()));
						continue;
					}
					if (Bass.BASS_ChannelGetInfo(iStreamInNewSampleRate, bInfo) == false)
					{
						ShowError(strMethodName, string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
						continue;
					}
					nChannels = bInfo.chans;
					nNewSampleLength = Bass.BASS_ChannelGetLength(iStreamInNewSampleRate);


					// The divisor is channels × 2, the same 16-bit frame size SpotPT uses. A mono
					// file with RegionEnd 88,200 bytes gives an end frame of 44,100.
					if (zoomed)
					{
						nNewSampleRate = items[i].RegionStart / (nChannels * 2);
						nNewSampleLength = items[i].RegionEnd / (nChannels * 2);
					}
					else
					{
						//want running total in secs
						nNewSampleLength = nNewSampleLength / (nChannels * 2);
					}
				}
				catch (Exception ex)
				{
					ShowError(strMethodName + ": Couldn't Read Region Size", Path.GetFileName(strSoundFile), ex.Message);
					continue;
				}
				finally
				{
					// Runs on every exit from the try, including each continue, so no decoding
					// stream outlives its item.
					if (iStreamInNewSampleRate != 0)
					{
						Bass.BASS_StreamFree(iStreamInNewSampleRate);
					}
				}


				// Both strings go through Utils.szString before being passed. The two trailing
				// zeros are fixed arguments of SendClip.
				if (!Utils.SendClip(Utils.szString(strSoundFile), Utils.szString(description), nNewSampleRate, nNewSampleLength, 0, 0))
				{
					this.Focus();	// for some reason the dialog needed a move and focus
					string msg = "";
					msg = "\r\n    Error Spotting to Pyramix: Couldn't spot file" +
						  "\r\n    " + strSoundFile;
					ShowMessageBox(true, msg, false);
				}
				else
				{
					lblInfo.Content = "FILE SPOTTED!!";
					InfoAnimation_BeginStoryboard.Storyboard.Begin();
					PeekTreeTransferedFileAdd();
					Utils.LogWrite(LogEventType.Information, "Succesfully Spotted to Pyramix  " + strSoundFile);
				}

			}
			// Always true: the result of each item is reported only through messages, the log and
			// the info label.
			return true;
		}

		/// <summary>
		/// Switches the results grid between the fixed-height row style and the auto-height row
		/// style. FindResource throws if either style key is missing.
		/// </summary>
		private void mnuFixedRowHeights_Checked(object sender, RoutedEventArgs e)
		{
			dataGridResults.RowStyle = (Style)FindResource("DataGridRowStyle20pixels");
		}
		private void mnuFixedRowHeights_UnChecked(object sender, RoutedEventArgs e)
		{
			dataGridResults.RowStyle = (Style)FindResource("DataGridRowStyleAuto");
		}

		private void btnBack_Click(object sender, RoutedEventArgs e)
		{
			// Holding Ctrl while clicking Back calls moveRecentSearch with false; a plain click
			// passes true. Focus then returns to the first search box either way.
			if ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control)
			{
				moveRecentSearch(false);
			}
			else
			{
				moveRecentSearch(true);
			}
			Keyboard.Focus(txtBoxSearch1);
		}

		/// <summary>
		/// The local-cache controls are dimmed to 0.2 opacity whenever caching is off. The cache
		/// combo is shown at full opacity only when both caching and local cache are checked.
		/// </summary>
		private void mnuWaveformCaching_Checked(object sender, RoutedEventArgs e)
		{
			mnuLocalCache.Opacity = 1;
			if (mnuLocalCache.IsChecked)
			{
				cmbLocalCache.Opacity = 1;
			}
		}
		private void mnuWaveformCaching_UnChecked(object sender, RoutedEventArgs e)
		{
			mnuLocalCache.Opacity = 0.2;
			cmbLocalCache.Opacity = 0.2;
		}
		/// <summary>
		/// Checking local cache lights the combo only if waveform caching is also on, which keeps
		/// the same two-flag rule from the other side.
		/// </summary>
		private void mnuLocalCache_Checked(object sender, RoutedEventArgs e)
		{
			if (mnuWaveformCaching.IsChecked)
			{
				cmbLocalCache.Opacity = 1;
			}
		}
		private void mnuLocalCache_Unchecked(object sender, RoutedEventArgs e)
		{
			cmbLocalCache.Opacity = 0.2;
		}

		private void treePeektreeItem_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
		}

		/// <summary>
		/// Opens the drop-down on a mouse press anywhere on the sample-rate combo, not only on its
		/// arrow.
		/// </summary>
		private void cmbSampleRate_MouseDown(object sender, MouseButtonEventArgs e)
		{
			cmbSampleRate.IsDropDownOpen = true;
		}

		/// <summary>
		/// Each Peek menu item below shows its tree when checked and collapses it when unchecked.
		/// Collapsed, rather than hidden, also frees the tree's layout space.
		/// </summary>
		private void mnuPeekFavorites_Checked(object sender, RoutedEventArgs e)
		{
			treeFavoriteSearches.Visibility = System.Windows.Visibility.Visible;
		}

		private void mnuPeekFavorites_UnChecked(object sender, RoutedEventArgs e)
		{
			treeFavoriteSearches.Visibility = System.Windows.Visibility.Collapsed;
		}

		private void mnuPeekGroup_Checked(object sender, RoutedEventArgs e)
		{
			treeGroup.Visibility = System.Windows.Visibility.Visible;
		}

		private void mnuPeekGroup_UnChecked(object sender, RoutedEventArgs e)
		{
			treeGroup.Visibility = System.Windows.Visibility.Collapsed;
		}

		private void mnuPeekImports_Checked(object sender, RoutedEventArgs e)
		{
			treeImports.Visibility = System.Windows.Visibility.Visible;
		}

		private void mnuPeekImports_UnChecked(object sender, RoutedEventArgs e)
		{
			treeImports.Visibility = System.Windows.Visibility.Collapsed;
		}

		private void mnuPeekRecent_Checked(object sender, RoutedEventArgs e)
		{
			treeRecentSearches.Visibility = System.Windows.Visibility.Visible;
		}

		private void mnuPeekRecent_UnChecked(object sender, RoutedEventArgs e)
		{
			treeRecentSearches.Visibility = System.Windows.Visibility.Collapsed;
		}

		private void mnuPeekPaths_Checked(object sender, RoutedEventArgs e)
		{
			treePaths.Visibility = System.Windows.Visibility.Visible;
		}

		private void mnuPeekPaths_UnChecked(object sender, RoutedEventArgs e)
		{
			treePaths.Visibility = System.Windows.Visibility.Collapsed;
		}

		private void mnuPeekPlaylist_Checked(object sender, RoutedEventArgs e)
		{
			treePlaylist.Visibility = System.Windows.Visibility.Visible;
		}

		private void mnuPeekPlaylist_UnChecked(object sender, RoutedEventArgs e)
		{
			treePlaylist.Visibility = System.Windows.Visibility.Collapsed;
		}

		private void mnuPeekXfers_Checked(object sender, RoutedEventArgs e)
		{
			treeXfers.Visibility = System.Windows.Visibility.Visible;
		}

		private void mnuPeekXfers_UnChecked(object sender, RoutedEventArgs e)
		{
			treeXfers.Visibility = System.Windows.Visibility.Collapsed;
		}

        
		private void mnuPeekLibrary_Checked(object sender, RoutedEventArgs e)
		{
			treeLibrary.Visibility = System.Windows.Visibility.Visible;
		}

        private void mnuPeekLibrary_UnChecked(object sender, RoutedEventArgs e)
        {
            treeLibrary.Visibility = System.Windows.Visibility.Collapsed;
        }

		/// <summary>
		/// The value saved is IsExpanded of the TreeViewItem that raised the event
		/// (OriginalSource), which may be a nested item rather than the tree's top item. The
		/// handlers that follow apply the same rule to their own settings fields.
		/// </summary>
		private void treeGroup_Expanded(object sender, RoutedEventArgs e)
		{
			TreeViewItem tempTreeItem = e.OriginalSource as TreeViewItem;
			if (tempTreeItem != null)
			{
				settings.treeGroupExpanded = tempTreeItem.IsExpanded;
			}
		}

		private void GridSide_Width(object sender, RoutedEventArgs e)
		{
		}

		private void treeImports_Expanded(object sender, RoutedEventArgs e)
		{
			TreeViewItem tempTreeItem = e.OriginalSource as TreeViewItem;
			if (tempTreeItem != null)
			{
				settings.treeImportsExpanded = tempTreeItem.IsExpanded;
			}
		}
		private void treeFavoriteSearches_Expanded(object sender, RoutedEventArgs e)
		{
			TreeViewItem tempTreeItem = e.OriginalSource as TreeViewItem;
			if (tempTreeItem != null)
			{
				settings.treeFavoriteSearchesExpanded = tempTreeItem.IsExpanded;
			}
		}
		private void treeRecentSearches_Expanded(object sender, RoutedEventArgs e)
		{
			TreeViewItem tempTreeItem = e.OriginalSource as TreeViewItem;
			if (tempTreeItem != null)
			{
				settings.treeRecentSearchesExpanded = tempTreeItem.IsExpanded;
			}
		}
		private void treePaths_Expanded(object sender, RoutedEventArgs e)
		{
			TreeViewItem tempTreeItem = e.OriginalSource as TreeViewItem;
			if (tempTreeItem != null)
			{
				settings.treePathsExpanded = tempTreeItem.IsExpanded;
			}
		}
		private void treePlaylist_Expanded(object sender, RoutedEventArgs e)
		{
			TreeViewItem tempTreeItem = e.OriginalSource as TreeViewItem;
			if (tempTreeItem != null)
			{
				settings.treePlaylistExpanded = tempTreeItem.IsExpanded;
			}
		}
		private void treeXfers_Expanded(object sender, RoutedEventArgs e)
		{
			TreeViewItem tempTreeItem = e.OriginalSource as TreeViewItem;
			if (tempTreeItem != null)
			{
				settings.treeXfersExpanded = tempTreeItem.IsExpanded;
			}
		}

		private void btnPeekTreeGroupsDelete_Click(object sender, RoutedEventArgs e)
		{
		}
		private void btnPeekTreeImportsDelete_Click(object sender, RoutedEventArgs e)
		{
		}
		/// <summary>
		/// Each delete button clears its whole tree's backing list through ptH. The group and
		/// import buttons above do nothing.
		/// </summary>
		private void btnPeekTreePlaylistDelete_Click(object sender, RoutedEventArgs e)
		{
			ptH.WipeAllPlayLists();
		}
		private void btnPeekTreeFavoritesDelete_Click(object sender, RoutedEventArgs e)
		{
			ptH.WipeAllFaveSearches();
		}
		private void btnPeekTreeRecentDelete_Click(object sender, RoutedEventArgs e)
		{
			ptH.WipeAllRecentSearches();
		}
		private void btnPeekTreePathsDelete_Click(object sender, RoutedEventArgs e)
		{
			ptH.WipeAllPaths();
		}
		private void btnPeekTreeXfersDelete_Click(object sender, RoutedEventArgs e)
		{
			ptH.WipeAllXfers();
		}

		/// <summary>
		/// Opens the link with the shell's default handler. Any failure, such as no registered
		/// browser, is swallowed without a message.
		/// </summary>
		private void lblOnlineManual_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start("http://www.vendor.example/products/app/online-manual-3x-pc");
			}
			catch { }
		}

		private void lblWebsite_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start("http://www.vendor.example");
			}
			catch { }
		}

		private void lblKeyCommands_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start("http://www.vendor.example/products/app/online-manual-3x-pc?showall=&start=7");
			}
			catch { }
		}

		/// <summary>
		/// Sets BASS_ATTRIB_REVERSE_DIR to -1 on the main stream, and on the second stream when the
		/// player is in split-stereo mode, so both channels change direction together.
		/// </summary>
		private void chkDirection_Checked(object sender, RoutedEventArgs e)
		{
			Bass.BASS_ChannelSetAttribute(_SoundPlayer.Stream, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1.0f);
			if (_SoundPlayer._IsSplitStereo)
            {
				Bass.BASS_ChannelSetAttribute(_SoundPlayer.Stream2, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1.0f);
            }
			// The marker label is hidden and then shown again, so it ends up visible with the
			// reverse-mode text whenever it exists.
			if(lblMarker != null)
				lblMarker.Visibility = System.Windows.Visibility.Hidden;

			if (lblMarker != null)
			{
				lblMarker.Visibility = System.Windows.Visibility.Visible;
				lblMarker.Content = "Reverse Playback Mode";
			}

		}

		/// <summary>
		/// Sets the direction attribute back to 1 on the same one or two streams and hides the
		/// marker label.
		/// </summary>
		private void chkDirection_UnChecked(object sender, RoutedEventArgs e)
		{
			Bass.BASS_ChannelSetAttribute(_SoundPlayer.Stream, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1.0f);
			if (_SoundPlayer._IsSplitStereo)
			{
				Bass.BASS_ChannelSetAttribute(_SoundPlayer.Stream2, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1.0f);
			}
			if(lblMarker != null)
				lblMarker.Visibility = System.Windows.Visibility.Hidden;
		}

		/// <summary>
		/// Reads the chosen ComboBoxItem as an integer limit for recent transfer paths. Text that
		/// is not a number stores 0. Any exception, such as a null selection or an item that is not
		/// a ComboBoxItem, leaves the setting unchanged and returns.
		/// </summary>
		private void cmbPeekPaths_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			try
			{
				int iValue = -1;
				ComboBoxItem cItem = (ComboBoxItem)cmbPeekPaths.SelectedItem;
				string strItem = cItem.Content.ToString();
				bool success = int.TryParse(strItem, out iValue);
				if (success)
				{
					settings.iPeekTreeMaxRecentXferPaths = iValue;
				}
				else
				{
					settings.iPeekTreeMaxRecentXferPaths = 0;
				}
			}
			catch (Exception) { return; }

			// A limit of 0 is stored but not applied. Only a non-zero value resizes the list and
			// rebuilds the tree; "25", for example, caps the list at 25 entries. The three
			// handlers that follow use the same parse, store and apply steps for their own lists.
			if (settings.iPeekTreeMaxRecentXferPaths != 0)
			{
				settings.RecentXferPaths.SetMaximumCapacity(settings.iPeekTreeMaxRecentXferPaths);
				ptH.BuildPeekTreeRecentXferPaths();
			}
		}
		private void cmbPeekXfers_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			try
			{
				int iValue = -1;
				ComboBoxItem cItem = (ComboBoxItem)cmbPeekXfers.SelectedItem;
				string strItem = cItem.Content.ToString();
				bool success = int.TryParse(strItem, out iValue);
				if (success)
				{
					settings.iPeekTreeMaxRecentTransferedFiles = iValue;
				}
				else
				{
					settings.iPeekTreeMaxRecentTransferedFiles = 0;
				}
			}
			catch (Exception) { return; }

			if (settings.iPeekTreeMaxRecentTransferedFiles != 0)
			{
				settings.RecentTransferedFiles.SetMaximumCapacity(settings.iPeekTreeMaxRecentTransferedFiles);
				ptH.BuildPeekTreeRecentTransferedFiles();
			}
		}
		private void cmbPeekPlaylist_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			try
			{
				int iValue = -1;
				ComboBoxItem cItem = (ComboBoxItem)cmbPeekPlaylist.SelectedItem;
				string strItem = cItem.Content.ToString();
				bool success = int.TryParse(strItem, out iValue);
				if (success)
				{
					settings.iPeekTreeMaxRecentPlaylist = iValue;
				}
				else
				{
					settings.iPeekTreeMaxRecentPlaylist = 0;
				}
			}
			catch (Exception) { return; }

			if (settings.iPeekTreeMaxRecentPlaylist != 0)
			{
				settings.PlayListItems.SetMaximumCapacity(settings.iPeekTreeMaxRecentPlaylist);
				ptH.BuildPeekTreePlaylistItems();
			}
		}
		private void cmbPeekRecent_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			try
			{
				int iValue = -1;
				ComboBoxItem cItem = (ComboBoxItem)cmbPeekRecent.SelectedItem;
				string strItem = cItem.Content.ToString();
				bool success = int.TryParse(strItem, out iValue);
				if (success)
				{
					settings.iPeekTreeMaxRecentSearches = iValue;
				}
				else
				{
					settings.iPeekTreeMaxRecentSearches = 0;
				}
			}
			catch (Exception) { return; }

			if (settings.iPeekTreeMaxRecentSearches != 0)
			{
				settings.RecentSearches.SetMaximumCapacity(settings.iPeekTreeMaxRecentSearches);
				ptH.BuildPeekTreeRecentItems();
			}
		}

		private void btnPathsClose(object sender, RoutedEventArgs e)
		{

		}

		/// <summary>
		/// Opens the path selector without blocking and shares this window's ptH with it, so
		/// changes made there act on the same peek-tree data.
		/// </summary>
		private void btnSelectPaths_Click(object sender, RoutedEventArgs e)
		{
			WindowSelectPaths paths = new WindowSelectPaths();
			paths.ptH = this.ptH;
			paths.Show();
		}

		private void treeBrowser_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
		}
		/// <summary>
		/// Compares the current foreground window handle with this window's handle so that focus
		/// moving to this window's own dialogs does not count.
		/// </summary>
		private void Window_Deactivated(object sender, EventArgs e)
		{
			IntPtr mwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
			if (GetForegroundWindow() != mwnd.ToInt32())
			{
				// Playback stops only when another application has focus, release-driver is
				// checked, and the import grid is not showing.
				if (mnuReleaseDriver.IsChecked && grdImport.Visibility != System.Windows.Visibility.Visible)
				{
					_SoundPlayer.Stop();
				}
			}
		}

        /// <summary>
        /// Rebuilds the four VST slot combos from settings.VSTPlugins, each with "(none)" at index
        /// 0 followed by the plugin titles.
        /// </summary>
        public void PopulateVSTCombos()
        {
            //pull from config
            cmbVST1.Items.Clear();
            cmbVST2.Items.Clear();
            cmbVST3.Items.Clear();
            cmbVST4.Items.Clear();

            cmbVST1.Items.Add("(none)");
            cmbVST2.Items.Add("(none)");
            cmbVST3.Items.Add("(none)");
            cmbVST4.Items.Add("(none)");

            char[] delimiterChars = { '\t' };
            if(settings.VSTPlugins.Count > 0)
            {
                for(int i=0; i<settings.VSTPlugins.Count; i++)
                {
                    string line = settings.VSTPlugins[i];
                    // Each entry is split on tabs and must have at least three fields; only the
                    // first, the title, is used here. "Reverb\tpath\tx" adds "Reverb", while an
                    // entry with two fields is skipped, so combo indexes may not match list
                    // indexes.
                    string[] arr = line.Split(delimiterChars);

                    if(arr.Length > 2)
                    {
                        string title = arr[0];
                        cmbVST1.Items.Add(title);
                        cmbVST2.Items.Add(title);
                        cmbVST3.Items.Add(title);
                        cmbVST4.Items.Add(title);
                    }
                }
            }

            // Selecting index 0 raises SelectionChanged on each combo, which resets all four slots
            // to "(none)" every time the combos are repopulated.
            cmbVST1.SelectedIndex = 0;
            cmbVST2.SelectedIndex = 0;
            cmbVST3.SelectedIndex = 0;
            cmbVST4.SelectedIndex = 0;
        }
        /// <summary>
        /// Slot handlers pass fixed indexes 0 to 3. The null check skips the SelectionChanged
        /// raised when Items.Clear removes the selection.
        /// </summary>
        private void cmbVST1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cmbVST1.SelectedItem == null) return;
            _SoundPlayer.VSTSetupPlugin(0);
        }
        private void cmbVST2_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cmbVST2.SelectedItem == null) return;
            _SoundPlayer.VSTSetupPlugin(1);
        }
        private void cmbVST3_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cmbVST3.SelectedItem == null) return;
            _SoundPlayer.VSTSetupPlugin(2);
        }
        private void cmbVST4_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cmbVST4.SelectedItem == null) return;
            _SoundPlayer.VSTSetupPlugin(3);
        }

        /// <summary>
        /// Enabling brings the rack to full opacity, saves the flag and sets up the player's VST
        /// chain. Disabling dims the rack to 0.2 and cleans the chain up.
        /// </summary>
        private void chkVstEnable_Checked(object sender, RoutedEventArgs e)
        {
            grdVSTRack.Opacity = 1;
            settings.isVSTEnabled = true;
            _SoundPlayer.VSTSetup();
        }
        private void chkVSTEnable_UnChecked(object sender, RoutedEventArgs e)
        {
            grdVSTRack.Opacity = 0.2;
            settings.isVSTEnabled = false;
            _SoundPlayer.VSTCleanup();
        }
        /// <summary>
        /// Shows the editor for the plugin in the matching slot, 0 to 2 here, and does nothing when
        /// that slot's combo has no selection.
        /// </summary>
        private void btnShowVST1_Click(object sender, RoutedEventArgs e)
        {
            if (cmbVST1.SelectedItem == null) return;
            _SoundPlayer.VSTShow(0);
        }
        private void btnShowVST2_Click(object sender, RoutedEventArgs e)
        {
            if (cmbVST2.SelectedItem == null) return;
            _SoundPlayer.VSTShow(1);
        }
        private void btnShowVST3_Click(object sender, RoutedEventArgs e)
        {
            if (cmbVST3.SelectedItem == null) return;
            _SoundPlayer.VSTShow(2);
        }
    }
}
