/*
 * Drives playback and the waveform view of the main window. When a track ends it moves to the next
 * record, a timer refreshes the time labels and play head, and skip methods seek within the mixer
 * channel. Waveform bitmaps come either from rendering the audio file or from loading a cached .wf
 * file: WaveformDraw picks WaveformCreate or WaveformLoad by comparing file times. A render
 * reports its end through WFcallback, which builds the image through BitmapSourceFromImage, and
 * that method may also write the cache. WF2, WFGain, the zoom and range fields and sCachePath are
 * state these methods share, so CreateCachePath must set sCachePath before any cache file is read,
 * written or deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing.Imaging;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using ElveZo.Configuration;
using ElveZo.Configuration.Windows;
using ElveZo.Properties;
using Microsoft.Windows.Controls;
using Microsoft.Windows.Controls.Primitives;
using Microsoft.Win32;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Fx;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.Bass.Misc;

namespace ElveZo
{
	public partial class WindowMain : Window
	{
		/// <summary>
		/// Queues work on the main dispatcher that first sleeps for _SoundPlayer._Buffer seconds
		/// (0.5 gives 500 ms). It then moves the results grid to the next row, hands over to the
		/// random-play handler when shuffle is on, or rewinds and stops the player. The sleep runs
		/// inside the dispatched delegate, so it holds the UI thread for that time.
		/// </summary>
		public void PlayNextRecord()
		{
			_mainDispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)
				   (() =>
				   {
					   Thread.Sleep((int)(_SoundPlayer._Buffer * 1000)); // delay until previous song plays out some buffer
					   // delay to set mark below for play head, to appear exactly in sync with next files play head
					   if ((chkContinue.IsChecked == true) || (chkShuffle.IsChecked == true))
					   {
						   if (tabResults.IsChecked == true)
						   {
							   // While zoomed, or in tab state 4, the method returns without
							   // advancing, rewinding or stopping, so the current track is left as
							   // it is.
							   if ((_zoomed) || (TabState == 4))
								   return;
							   mrkPlayHead.Visibility = Visibility.Hidden;
							   int rowIndex = dataGridResults.SelectedIndex;
							   // The next index is computed before the shuffle check but is only
							   // used in sequential mode.
							   rowIndex++;
							   if (chkShuffle.IsChecked == true)
							   {
								   btnPlayRandom_Clk(this, null);
								   return;
							   }
							   dataGridResults.SelectedIndex = rowIndex;
							   // Runs the row-change handling for the SelectedIndex just set, with
							   // a null argument.
							   dgdGlobalRowChanged(null);
							   return;
						   }
					   }
					   // Reached when neither continue nor shuffle is checked or the results tab
					   // is not selected. The channel is returned to position 0 before stopping,
					   // and the second stream too in split stereo, so the next play starts from
					   // the beginning.
					   mrkPlayHead.Visibility = Visibility.Hidden;
					   BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, 0);
					   if (_SoundPlayer._IsSplitStereo)
						   BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream2, 0);
					   _SoundPlayer.Stop();

				   }));
		}

		/// <summary>
		/// On each tick it sets bRendered once WF2 reports a finished render. While the main stream
		/// is playing, it reads the mixer position and the stream length in bytes, converts both to
		/// seconds and sends the play head and time labels to the UI. Otherwise it zeroes both
		/// level meters and shows Stopped.
		/// </summary>
		public void timerUpdate_Tick(object sender, EventArgs e)
		{
			// This tick only ever sets bRendered to true; RedrawWaveform sets it back to false.
			if (WF2!=null)
				if (WF2.IsRendered)
					bRendered = true;
			if (Bass.BASS_ChannelIsActive(_SoundPlayer.Stream) == BASSActive.BASS_ACTIVE_PLAYING)
			{
				_tickCounter += 1;

				// pos and len are fields, so the last sampled byte values stay available to other
				// methods between ticks.
				pos = BassMix.BASS_Mixer_ChannelGetPosition(_SoundPlayer.Stream);
				len = Bass.BASS_ChannelGetLength(_SoundPlayer.Stream);
				if (_tickCounter % 1 == 0) // allow the process to update, else system come to a hault.
				{
					_tickCounter = 0;

					double length = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Stream, len);
					double elapsedtime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Stream, pos);
					// Example: a 200 s track with 50 s elapsed leaves 150 s remaining.
					double remainingtime = length - elapsedtime;

					// Invoke waits for DrawPlayHead to finish before the label update is queued.
					Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
					{
						DrawPlayHead();
					}));
					lblTime.Dispatcher.BeginInvoke(new Action(() =>
				   {
					   // Skipped while any of the three sliders has focus. grdWaveform_MouseWheel
					   // focuses sliderPan before writing its gain text to lblTimeDisplay, so that
					   // text is not overwritten here.
					   if (
						   (!sliderPitch.IsFocused) &&
						   (!sliderVolume.IsFocused) &&
						   (!sliderPan.IsFocused))
					   {
						   lblTimeDisplay.Content = string.Format("{0:#0.00}", Un4seen.Bass.Utils.FixTimespan(elapsedtime, "MMSSFF"));
						   lblTime.Content = string.Format("{0:#0.00}", Un4seen.Bass.Utils.FixTimespan(remainingtime, "MMSSF"));
					   }


				   }));

				}
			}
			else
			{
				meterLeft.Dispatcher.BeginInvoke(new Action(() =>
			   {
				   meterLeft.Value = 0;
				   meterRight.Value = 0;
				   lblTime.Content = "Stopped";
			   }));
			}
		}

	

		/// <summary>
		/// Moves the mixer position ahead by 200,000 bytes, or by 2,000,000 with Ctrl held. The
		/// step is counted in bytes, so its length in seconds depends on the stream format. When
		/// nothing is playing it does not seek; it toggles play on the selected file instead.
		/// </summary>
		private void SkipForward()
		{
			long pos = BassMix.BASS_Mixer_ChannelGetPosition(_SoundPlayer.Stream);

			if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
				pos += 2000000;
			else
				pos += 200000;
		
			if (_SoundPlayer.IsPlaying == false)
			{
				SelectedRow ritem = GetFileInfo();
				_SoundPlayer.TogglePausePlay(ritem.sFullPath);
			}
			else
			{
				// Both channels get the same byte position so the split stereo pair stays aligned.
				BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, pos);
				if (_SoundPlayer._IsSplitStereo)
					BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream2, pos);
			}
		}

		/// <summary>
		/// Mirrors SkipForward but clamps the position at 0; for example, 150,000 minus 200,000
		/// becomes 0 rather than a negative position.
		/// </summary>
		private void SkipReverse()
		{
			long pos = BassMix.BASS_Mixer_ChannelGetPosition(_SoundPlayer.Stream);

			if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
				pos -= 2000000;
			else
				pos -= 200000;

			if (pos < 0)
				pos = 0;
			if (_SoundPlayer.IsPlaying == false)
			{
				SelectedRow ritem = GetFileInfo();
				// Unlike SkipForward, this clears the paused flag before toggling.
				_SoundPlayer._IsPaused = false; // force a play state
				_SoundPlayer.TogglePausePlay(ritem.sFullPath);
			}
			else
			{
				BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, pos);
				if (_SoundPlayer._IsSplitStereo)
					BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream2, pos);
			}
		}

		private void cmbLocalCache_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Stores the chosen drive text; CreateCachePath puts it in front of the local cache
			// folder when mnuLocalCache is checked.
			settings.sCacheDrive = cmbLocalCache.SelectedItem.ToString();
		}

		/// <summary>
		/// Creates the cache folder if needed and writes WF2's data to the file name plus .wf under
		/// sCachePath. Any exception, including one from a null WF2, is only logged.
		/// </summary>
		private void WaveformSave(SelectedRow ritem)
		{
			try
			{
				Directory.CreateDirectory(sCachePath);
				WF2.WaveFormSaveToFile(sCachePath + ritem.sFilenameOnly + ".wf", true);
			}
			catch
			{
				Utils.LogWrite( LogEventType.Error, "Can't create Cache file on Disk!");
			}
		}

		/// <summary>
		/// Forces a fresh render. It deletes the cached .wf and clears the image, WF2, the zoom
		/// history and the rendered flag, then renders from the audio file. File.Delete does not
		/// throw for a missing file, so the message box appears only when the delete itself fails.
		/// </summary>
		private void RedrawWaveform()
		{
			SelectedRow ritem = GetFileInfo();
			_SoundPlayer.InitBASS();
			try
			{
				File.Delete(sCachePath + ritem.sFilenameOnly + ".wf");
			}
			catch
			{
				ShowMessageBox((true), "         Problem Re-Creating Waveform Cache!!\r\n           or not needed due to short file length.", false);
				Utils.LogWrite( LogEventType.Error, "Problem Deleting file on disk");

			}
			imgWaveform.Source = null;
			if (WF2 != null)
				WF2.Reset();

			bRendered = false;
			zoomList.Clear();
			zoomLevel = 0;
			WaveformCreate(ritem);
		}
		/// <summary>
		/// Builds WF2 from the cached .wf file instead of rendering. It resets the zoom and range
		/// fields to -1 and the zoomed flag to false, applies colours and gain, and draws the
		/// bitmap at once because no render callback follows.
		/// </summary>
		private void WaveformLoad(SelectedRow ritem)
		{

			if (WF2 != null)
				lblWaveForm.Visibility = Visibility.Hidden;

			_zoomStart = -1;
			_zoomEnd = -1;
			_zoomStartBytes = -1;
			_zoomEndBytes = -1;
			_rangeStart = -1;
			_rangeEnd = -1;
			_zoomed = false;

			WF2 = new WaveForm(sCachePath + ritem.sFilenameOnly + ".wf", new WAVEFORMPROC(WFcallback), null);

			WF2.WaveFormLoadFromFile(sCachePath + ritem.sFilenameOnly + ".wf", true);
			WF2.FrameResolution = (0.1f);

			WF2.CallbackFrequency = 0;
			WF2.DrawEnvelope = false;
			WF2.ColorBackground = System.Drawing.Color.Transparent;
			if (_SoundPlayer._IsSplitStereo) // signifies a stereo file, let's change the wave form colour to a single
			{
				WF2.ColorLeft = System.Drawing.Color.FromArgb(247, 245, 101);
				WF2.ColorLeft2 = System.Drawing.Color.FromArgb(220, 200, 82);
				WF2.ColorLeftEnvelope = System.Drawing.Color.FromArgb(247, 235, 101);
			}
			else
			{
				WF2.ColorLeft = System.Drawing.Color.FromArgb(122, 178, 230);
				WF2.ColorLeft2 = System.Drawing.Color.FromArgb(63, 119, 180);
				WF2.ColorLeftEnvelope = System.Drawing.Color.FromArgb(122, 178, 230);

				WF2.ColorRight = System.Drawing.Color.FromArgb(140, 237, 123);
				WF2.ColorRight2 = System.Drawing.Color.FromArgb(69, 202, 78);
				WF2.ColorRightEnvelope = System.Drawing.Color.FromArgb(140, 255, 123);
			}

			WF2.DrawWaveForm = WaveForm.WAVEFORMDRAWTYPE.Line;
			WF2.DrawGradient = true;			
			WF2.GainFactor = WFGain;
			
			// The size comes from the grid's current layout. Going through BitmapSourceFromImage
			// can also rewrite the cache file just loaded when caching is on.
			imgWaveform.Source = BitmapSourceFromImage((WF2.CreateBitmap((int)grdWaveform.ActualWidth, (int)grdWaveform.ActualHeight, _zoomStart, _zoomEnd, true)));
			
		}

		/// <summary>
		/// Discards any previous WF2 and starts a render of the audio file; the bitmap is drawn
		/// later by WFcallback. Files over 1,000,000 bytes get a frame resolution of 0.005 and
		/// smaller ones 0.0001, so smaller files get finer frames. If the file info cannot be read,
		/// the error is logged and the resolution is left unset.
		/// </summary>
		private void WaveformCreate(SelectedRow ritem)
		{
			if (WF2 != null)
				lblWaveForm.Visibility = Visibility.Hidden;

			_zoomStart = -1;
			_zoomEnd = -1;
			_zoomStartBytes = -1;
			_zoomEndBytes = -1;
			_rangeStart = -1;
			_rangeEnd = -1;
			_zoomed = false;

			if (WF2 != null)
			{
				WF2.Reset();
				WF2 = null;
			}

			WF2 = new WaveForm(ritem.sFullPath, new WAVEFORMPROC(WFcallback), null);

			try
			{
				FileInfo f = new FileInfo(ritem.sFullPath);
				if (f.Length > 1000000)
				{
					WF2.FrameResolution = (0.005f);
				}
				else
				{
					WF2.FrameResolution = (0.0001f);
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "WaveformCreate: " + ex.Message);
			}

			WF2.CallbackFrequency = (0);
			WF2.ColorBackground = System.Drawing.Color.Transparent;
			WF2.DrawEnvelope = false;
			if (_SoundPlayer._IsSplitStereo) // signifies a stereo file, let's change the wave form colour to a single
			{
				WF2.ColorLeft = System.Drawing.Color.FromArgb(247, 245, 101);
				WF2.ColorLeft2 = System.Drawing.Color.FromArgb(220, 200, 82);
				WF2.ColorLeftEnvelope = System.Drawing.Color.FromArgb(247, 235, 101);
			}
			else
			{
				WF2.ColorLeft = System.Drawing.Color.FromArgb(140, 255, 123);
				WF2.ColorLeft2 = System.Drawing.Color.FromArgb(69, 202, 78);
				WF2.ColorLeftEnvelope = System.Drawing.Color.FromArgb(140, 255, 123);

				WF2.ColorRight = System.Drawing.Color.FromArgb(122, 178, 230);
				WF2.ColorRight2 = System.Drawing.Color.FromArgb(63, 119, 180);
				WF2.ColorRightEnvelope = System.Drawing.Color.FromArgb(140, 178, 230);
			}
			WF2.DrawWaveForm = WaveForm.WAVEFORMDRAWTYPE.Line;
			WF2.DrawGradient = true;
			WF2.GainFactor = WFGain;
	
			// The render is started here, after all colours and the gain are set; WFcallback
			// receives the progress and the finish.
			WF2.RenderStart(true, BASSFlag.BASS_DEFAULT);

		}

		/// <summary>
		/// Derives sCachePath. With local caching, C:\Music\Rock becomes C-Drive\Music\Rock, giving
		/// settings.sCacheDrive + _localBHCache\C-Drive\Music\Rock\. Every doubled backslash is
		/// removed, so a \\server\share folder becomes server\share. Without local caching, the
		/// cache is a _bh3Cache folder beside the audio file. Both paths pass through substPath.
		/// </summary>
		private void CreateCachePath(SelectedRow ritem)
		{
			string s =  ritem.sFolder;
		
			s = s.Replace(":\\", "-Drive\\");
			s = s.Replace(@"\\", "");
			
			if (mnuLocalCache.IsChecked)
				sCachePath = substPath(settings.sCacheDrive + "_localBHCache\\" + s  + "\\");
			else
				sCachePath = substPath(ritem.sFolder + "\\_bh3Cache\\");
		}


		/// <summary>
		/// With caching on, it loads the .wf cache when the cache exists and is at least as new as
		/// the audio file. It renders again when the cache is older, missing, or the check throws;
		/// for example, audio written after its cache leads to WaveformCreate. With caching off it
		/// always renders.
		/// </summary>
		private void WaveformDraw(SelectedRow ritem)
		{
			FileInfo fiOrigFile;

			if (mnuWaveformCaching.IsChecked)
			{
				fiOrigFile = new FileInfo(ritem.sFullPath);
				try
				{
					FileInfo fiCacheFile = new FileInfo(sCachePath + ritem.sFilenameOnly + ".wf");
					if (fiCacheFile.Exists)
					{
						if (fiCacheFile.LastWriteTime < fiOrigFile.LastWriteTime)
						{
							WaveformCreate(ritem);
							return;
						}
						else
						{
							WaveformLoad(ritem);
							return;
						}
					}
					else
						if (!fiCacheFile.Exists)
					{
						WaveformCreate(ritem);
						return;
					}
				}
				catch (Exception ex)
				{
					Utils.LogWrite(LogEventType.Error, "WaveformDraw: " + ex.Message);
					WaveformCreate(ritem);
				}
				return;
			}
			WaveformCreate(ritem);
		}

		/// <summary>
		/// On finish it sets bDrawWaveFormFinish and uses Invoke on the UI dispatcher to draw the
		/// rendered waveform at the current zoom. Any progress call that is not the finish sets the
		/// flag back to false.
		/// </summary>
		private void WFcallback(int framesDone, int framesTotal, TimeSpan elapsedTime, bool finished)
		{
			if (finished)
			{
				try
				{
					bDrawWaveFormFinish = true;
					Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
					{
						imgWaveform.Source = BitmapSourceFromImage(WF2.CreateBitmap((int)grdWaveform.ActualWidth, (int)grdWaveform.ActualHeight, _zoomStart, _zoomEnd, true));
					}));

					// This empty Invoke blocks until the dispatcher reaches it, so the callback
					// returns only after earlier queued Normal-priority work has run.
					this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { }));
				}
				catch (Exception ex)
				{
					Utils.LogWrite(LogEventType.Error, "WFcallback: " + ex.Message);
				}
			}
			else
				bDrawWaveFormFinish = false;
		}

		/// <summary>
		/// Converts a System.Drawing image to a WPF BitmapSource by encoding it as PNG into memory
		/// and decoding the first frame, and disposes the input image. When caching is on, it also
		/// saves the waveform cache for the currently selected file, so each redraw (finish, zoom,
		/// gain) can write the .wf file. A null image returns null.
		/// </summary>
		private BitmapSource BitmapSourceFromImage(System.Drawing.Image img)
		{
			if (img != null)
			{
				if (mnuWaveformCaching.IsChecked)
				{
					// The cache is written only for these extensions or for files over 10,000,000
					// bytes. The extension is lower-cased first, so ".MP3" also matches.
					string[] audioExtensionList = new string[] {".mp3", ".ogg", ".wma", ".wmv", ".m4a", ".mp4", ".aac", ".flac" };
					SelectedRow ritem = GetFileInfo();
					FileInfo fiOrigFile = new FileInfo(ritem.sFullPath);
					bool allowCache = false;

					string x = fiOrigFile.Extension.ToLowerInvariant();

					foreach (string m in audioExtensionList)
					{
						if (m.CompareTo(x) == 0)
						{
							allowCache = true;
							break;
						}
					}


					try
					{
						// Example: a 5,000,000-byte .wav is not cached, but a 12,000,000-byte .wav
						// is.
						if ((fiOrigFile.Length > 10000000) || (allowCache))
							WaveformSave(ritem);
					}
					catch (Exception ex)
					{
						string s = "BitmapSource Cache Theshold error: " + ex.Message;
						Utils.LogWrite(LogEventType.Error, s);
					}
				}

				MemoryStream ms = new MemoryStream();
				img.Save(ms, ImageFormat.Png);
				img.Dispose();
				PngBitmapDecoder bmd = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
				return bmd.Frames[0];
			}
			return null;
		}

		/// <summary>
		/// Unless Ctrl alone is held, each wheel event changes the waveform gain by 0.2 within 0.2
		/// to 5. Wheeling up lowers it and wheeling down raises it; for example, 1.0 wheeled up
		/// becomes 0.8, shown as WF:80%. The bitmap is then redrawn at the current zoom.
		/// </summary>
		private void grdWaveform_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Control)
			{
				Keyboard.Focus(sliderPan);
				if (e.Delta > 0)
					WFGain -= 0.2f;
				else
					WFGain += 0.2f;

				if (WFGain < 0.2f)
					WFGain = 0.2f;

				if (WFGain > 5)
					WFGain = 5;

				// The clamp keeps WFGain at 0.2 or more, so only a null WF2 skips the redraw.
				if (WFGain > 0 && WF2 != null)
				{
					string s = Convert.ToInt32((WFGain * 100)).ToString();
					lblTimeDisplay.Content = "WF:" + s + "%";
					WF2.GainFactor = WFGain;
					imgWaveform.Source = BitmapSourceFromImage(WF2.CreateBitmap((int)grdWaveform.ActualWidth, (int)grdWaveform.ActualHeight, _zoomStart, _zoomEnd, true));
				}
			}

			SnapFocus();

		}

		/// <summary>
		/// Starts a selection. It hides the old selection shapes and in/out markers, then, when no
		/// drag start point is recorded and WF2 exists, captures the mouse and places zero-size
		/// rectangles at the click. With Shift the range rectangle is shown; without it, the
		/// selection box is. The zoom rectangle is shown in both cases, with a fill that depends on
		/// Shift.
		/// </summary>
		private void grdWaveform_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.selectionBox.Visibility = Visibility.Collapsed;
			this.selectionZoom.Visibility = Visibility.Collapsed;
			this.selectionRange.Visibility = Visibility.Collapsed;
			mrkInYellow.Visibility = Visibility.Hidden;
			mrkOutYellow.Visibility = Visibility.Hidden;

			selectionRange.Opacity = 1;

			// A drag start point set on both axes leaves the mouse handling to the drag branch of
			// grdWaveform_MouseMove.
			if ((startWaveDragPoint.X != 0) && (startWaveDragPoint.Y != 0))
				return;

			if (WF2 != null)
			{
				clkDown = Convert.ToInt32(e.GetPosition(grdWaveform).X);
				mouseDown = true;
				mouseDownPos = e.GetPosition(grdWaveform);
				grdWaveform.CaptureMouse();

				Canvas.SetLeft(this.selectionBox, mouseDownPos.X);
				Canvas.SetTop(this.selectionBox, 5);
				Canvas.SetLeft(this.selectionZoom, mouseDownPos.X);
				Canvas.SetTop(this.selectionZoom, 5);
				Canvas.SetLeft(this.selectionRange, mouseDownPos.X);
				Canvas.SetTop(this.selectionRange, 5);
				this.selectionBox.Width = 0;
				this.selectionBox.Height = 0;
				this.selectionZoom.Width = 0;
				this.selectionZoom.Height = 0;
				this.selectionRange.Width = 0;
				this.selectionRange.Height = 0;

				if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
				{
					selectionZoom.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(246, 246, 46));
					selectionZoom.Opacity = 0.05;
					selectionRange.Visibility = Visibility.Visible;
				}
				else
				{
					selectionZoom.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 16, 61));
					selectionZoom.Opacity = 0.1;
					this.selectionBox.Visibility = Visibility.Visible;
				}

				this.selectionZoom.Visibility = Visibility.Visible;

			}
		}

		/// <summary>
		/// With no drag start point and the button held, it stretches all three rectangles between
		/// the press point and the cursor, clamped to the grid. Dragging either way gives a
		/// positive width: pressed at 300 with the cursor at 120 gives left 120 and width 180.
		/// Otherwise a right-button drag, or a left drag with Ctrl, copies the current file to the
		/// transfer path and starts a file drag.
		/// </summary>
		private void grdWaveform_MouseMove(object sender, MouseEventArgs e)
		{
			if ((startWaveDragPoint.X == 0) && (startWaveDragPoint.Y == 0))
			{
				if (mouseDown == true)
				{
					Point mousePos = e.GetPosition(grdWaveform);
					if (mousePos.X < 0)
						mousePos.X = 0;

					if (mousePos.X > grdWaveform.ActualWidth)
						mousePos.X = grdWaveform.ActualWidth;

					if (mousePos.Y < 0)
						mousePos.Y = 0;

					if (mousePos.Y > grdWaveform.ActualHeight)
						mousePos.Y = grdWaveform.ActualHeight;

					if (mouseDownPos.X < mousePos.X)
					{
						Canvas.SetLeft(this.selectionBox, mouseDownPos.X);
						this.selectionBox.Width = mousePos.X - mouseDownPos.X;

						Canvas.SetLeft(this.selectionZoom, mouseDownPos.X);
						this.selectionZoom.Width = mousePos.X - mouseDownPos.X;

						Canvas.SetLeft(this.selectionRange, mouseDownPos.X);
						this.selectionRange.Width = mousePos.X - mouseDownPos.X;

					}
					else
					{
						Canvas.SetLeft(this.selectionBox, mousePos.X);
						this.selectionBox.Width = mouseDownPos.X - mousePos.X;

						Canvas.SetLeft(this.selectionZoom, mousePos.X);
						this.selectionZoom.Width = mouseDownPos.X - mousePos.X;

						Canvas.SetLeft(this.selectionRange, mousePos.X);
						this.selectionRange.Width = mouseDownPos.X - mousePos.X;
					}
					// Both branches give all three rectangles the grid height minus 10.
					if (mouseDownPos.Y < 500)
					{
						Canvas.SetTop(grdWaveform, 0);
						this.selectionBox.Height = grdWaveform.ActualHeight - 10;

						Canvas.SetTop(grdWaveform, 0);
						this.selectionZoom.Height = grdWaveform.ActualHeight - 10;

						Canvas.SetTop(grdWaveform, 0);
						this.selectionRange.Height = grdWaveform.ActualHeight - 10;
					}
					else
					{
						Canvas.SetTop(this.selectionBox, 0);
						this.selectionBox.Height = grdWaveform.ActualHeight - 10;

						Canvas.SetTop(this.selectionBox, 0);
						this.selectionZoom.Height = grdWaveform.ActualHeight - 10;

						Canvas.SetTop(this.selectionBox, 0);
						this.selectionRange.Height = grdWaveform.ActualHeight - 10;
					}

					e.Handled = true;

				}
			}
			else
			{
				// DRAG
				Point mposition = e.GetPosition(null);
				Vector diff = this.startWaveDragPoint - mposition;

				if ((e.RightButton == MouseButtonState.Pressed) || ((e.LeftButton == MouseButtonState.Pressed) && ((Keyboard.IsKeyDown(Key.LeftCtrl) || (Keyboard.IsKeyDown(Key.RightCtrl))))))
				{
					// Both axes must pass the system threshold, so a purely horizontal move never
					// starts a drag.
					if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance &&
				Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
					{
						// Clearing mouseDown stops the selection branch from treating the button
						// as still held.
						mouseDown = false;
						SelectedRow ritem = GetFileInfo();
						string stemp = CopyFileToTransferPath(ritem);
						List<string> selectedFilenames = new List<string>();
						// The drag goes ahead only if the copied file exists at the returned path.
						if (File.Exists(stemp))
							selectedFilenames.Add(stemp);

						if (selectedFilenames.Count == 0)
							return;

						// Get the filenames of the selected items and process.
						string[] filenames = selectedFilenames.ToArray();
						string format = DataFormats.FileDrop;
						DataObject obj = new DataObject(format, filenames);

						// DoDragDrop blocks until the drop ends and offers only a copy effect.
						DragDrop.DoDragDrop(grdWaveform, obj, DragDropEffects.Copy);

						e.Handled = true;
					}
				}
			}
		}

	}
}
