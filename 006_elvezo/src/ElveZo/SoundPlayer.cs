/*
 * Plays audio files through the BASS library, sending them either to a WASAPI output device or,
 * when _IsRewireEnabled is set, to a ReWire host through the native BHRW engine. Playback can run
 * in reverse, can pair two split-stereo files, and offers four VST slots, a peak meter and FFT
 * data for a spectrum view. InitBASS builds a decoding mixer in the device's mix format. Play
 * loads the file into a reversible decode stream, adds it to that mixer, attaches the plugins and
 * starts output, and WASAPIPROC then pulls mixed data on demand. Stop and StopSoft save the
 * position in _PausePos and free the streams, so the next Play resumes there. Most calls read or
 * write the main window through WindowMain.self, so they must run on its UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Fx;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.AddOn.Vst;
using Un4seen.Bass.Misc;
using Un4seen.BassWasapi;

namespace ElveZo
{
	/// <summary>
	/// Serves as the spectrum analyzer's data source. IsPlaying, ChannelLength and ChannelPosition
	/// raise PropertyChanged only when their value actually changes.
	/// </summary>
	public class SoundPlayer : ISpectrumPlayer, INotifyPropertyChanged
	{
		#region Declarations
			private String _LogSource = System.Windows.Forms.Application.ProductName;
			// Delegates and Declarations
			[DllImport("BHRWEngine.dll")]
			public static extern int BHRW_GetLastErrorCode();
			/// <summary>
			/// Entry points of the native engine used in ReWire mode. Each reports success as a
			/// bool, and BHRW_GetLastErrorCode returns the code of the last failure.
			/// </summary>
			[DllImport("BHRWEngine.dll")]
			private static extern bool BHRW_Init();
			[DllImport("BHRWEngine.dll")]
			public static extern bool BHRW_Free();
			[DllImport("BHRWEngine.dll")]
			private static extern bool BHRW_SetChannel(int handle);
			[DllImport("BHRWEngine.dll")]
			public static extern bool BHRW_RemoveChannel();
			[DllImport("BHRWEngine.dll")]
			private static extern bool BHRW_ResamplerEnable();
			[DllImport("BHRWEngine.dll")]
			private static extern bool BHRW_ResamplerDisable();
			[DllImport("BHRWEngine.dll")]
			public static extern bool BHRW_Play();
			[DllImport("BHRWEngine.dll")]
			public static extern bool BHRW_Stop();

			[DllImport("bass_vst.dll")]
			public static extern int BASS_VST_ChannelSetDSPEx(int chan, string dllFile, BASSVSTDsp flags, int priority, IntPtr pluginList, int pluginSize, int pluginID);
			// Export Variables
			public int Stream;
			/// <summary>
			/// Four slots, created in the constructor with Scope 1 to 4. VSTSetupPlugin indexes
			/// them 0 to 3 and matches each index to one of the four VST combo boxes.
			/// </summary>
			public List<VSTPlugin> VSTPlugins;
			public bool isVSTEditorOpen = false;
			/// <summary>
			/// Right-channel stream, used only for split stereo files. StreamREV1 and StreamREV2
			/// are the decoding sources that Stream and Stream2 wrap, and they are freed together
			/// with them.
			/// </summary>
			public int Stream2;
			public int StreamREV1;
			public int StreamREV2;
			/// <summary>
			/// Decoding mixer that the playback streams and VST plugins attach to. A value of 0
			/// means there is no mixer yet, which is the only case in which InitBASS builds one.
			/// </summary>
			public int Mixer;
			/// <summary>
			/// Set after Play has attached the plugins, so later plays skip VSTSetup. InitBASS
			/// clears it again.
			/// </summary>
			public bool VSTInit = false;
			// Private Variables
			private int plgWMA, plgAAC, plgFLAC;
			private string _Path;
			public string pathRight = ""; // If file is a split stereo file, this is the right channel file
			public DSP_PeakLevelMeter peakLevelMeter;
			private SYNCPROC _mySync;
			public float _Volume = 0.8F;
			public float _Pan;
			/// <summary>
			/// Length of the WASAPI buffer in seconds as passed to BASS_WASAPI_Init, so 0.04 is 40
			/// ms.
			/// </summary>
			public float _Buffer = 0.04f;
			/// <summary>
			/// Position saved by Stop and StopSoft and restored by Play while _IsPaused is set.
			/// EndSync resets it to 0 so the next track starts from the beginning.
			/// </summary>
			public long _PausePos = 0;
			public bool _IsPlaying = false;
			public bool _IsPaused = false;
			public bool _IsSplitStereo = false;
			public bool _ReleaseDriver = false;
			public bool _IsRewireEnabled = false;

			private long channelLength;
			private long currentChannelPosition;
			// Delegates
			private WASAPIPROC _wasapiproc;
			public int left;
			public int right;
			// Timer
			private DispatcherTimer positionTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle);
			#region PropertyChanged Stuff
			public event PropertyChangedEventHandler PropertyChanged;
			public string Path { get { return _Path; } set { _Path = value; } }
			/// <summary>
			/// The stored value is re-applied by Play after each new stream is created, because a
			/// freshly created stream starts with its own default volume.
			/// </summary>
			public float Volume
			{
				get { return _Volume; }
				set { 
					_Volume = value;
					Bass.BASS_ChannelSetAttribute(Stream, BASSAttribute.BASS_ATTRIB_VOL, value);
					if (_IsSplitStereo)
					{
						Bass.BASS_ChannelSetAttribute(Stream2, BASSAttribute.BASS_ATTRIB_VOL, value);
					}
				}
			}
			public float Pan { get { return _Pan; } set { _Pan = value; Bass.BASS_ChannelSetAttribute(Stream, BASSAttribute.BASS_ATTRIB_PAN, value); } }
			/// <summary>
			/// Write-only property that sets the playback sample rate in Hz on both streams.
			/// Setting 44100 plays a 44.1 kHz file at normal speed and pitch, and a higher value
			/// makes it faster and higher.
			/// </summary>
			public float Pitch
			{ 
				set
				{
					Bass.BASS_ChannelSetAttribute(Stream, BASSAttribute.BASS_ATTRIB_FREQ, value);
					if (_IsSplitStereo)
					{
						Bass.BASS_ChannelSetAttribute(Stream2, BASSAttribute.BASS_ATTRIB_FREQ, value);
					}
				} 
			}
			/// <summary>
			/// An FFT4096 request returns 2048 float values, so a buffer passed to GetFFTData needs
			/// room for at least that many.
			/// </summary>
			private int maxFFT = (int)(BASSData.BASS_DATA_AVAILABLE | BASSData.BASS_DATA_FFT4096);
			/// <summary>
			/// sampleRate and channels are replaced by the output device's mix format in InitBASS,
			/// so the 44100 and 2 here are only starting values.
			/// </summary>
			private int sampleFrequency = 44100;
			private int sampleRate = 44100;
			private int channels = 2;
			#endregion
		#endregion

		#region Constructors/Destructors
			/// <summary>
			/// Loads the three decoder plugins and creates the four empty VST slots. It also stores
			/// this instance in the static self field and applies the starting volume and pitch.
			/// </summary>
			public SoundPlayer()
			{
				Un4seen.Bass.BassNet.Registration("registration@example.com", "REGISTRATION_KEY");
				plgWMA = Bass.BASS_PluginLoad("basswma.dll");
				plgAAC = Bass.BASS_PluginLoad("bass_aac.dll");
				plgFLAC = Bass.BASS_PluginLoad("bassflac.dll");
				VSTPlugins = new List<VSTPlugin>();
				for (int i = 0; i < 4; i++)
				{
					VSTPlugin plugin = new VSTPlugin();
					plugin.Scope = i + 1;
					VSTPlugins.Add(plugin);
				}
				self = this;
				// Lets set the levels to avoid clipping
				Volume = 0.8F;
				Pitch = sampleRate;
			}
			/// <summary>
			/// Releases the meter, the streams, the native engine, the plugins, BASS, WASAPI and
			/// the mixer add-on. The order goes from the narrowest handles to the library-wide
			/// ones.
			/// </summary>
			~SoundPlayer()
			{
				if (peakLevelMeter != null)
				{
					peakLevelMeter.Dispose();
					peakLevelMeter = null;
				}
				Stop();
				BHRW_Free();
				Bass.BASS_PluginFree(0);
				Bass.BASS_PluginFree(plgWMA);
				Bass.BASS_PluginFree(plgAAC);
				Bass.BASS_PluginFree(plgFLAC);
				Bass.BASS_Stop();
				Bass.BASS_Free();
				if (BassWasapi.BASS_WASAPI_IsStarted())
				{
					BassWasapi.BASS_WASAPI_Free();
				}
				BassWasapi.FreeMe();
				BassMix.FreeMe();
			}
		#endregion
		#region BASS Initialization
			/// <summary>
			/// Returns at once while the import grid is visible. Otherwise it initialises BASS and
			/// builds the mixer if there is none, then marks the VST plugins for re-attachment on
			/// the next Play.
			/// </summary>
			public unsafe void InitBASS()
			{
				if (ImportingStarted()) { return; }
				// Bass Initialization Logic
				Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_UPDATEPERIOD, 0);
				// Makes DSP and plugin callbacks receive 32-bit float samples, which matches the
				// float mixer created below.
				Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_FLOATDSP, 1);
				// BASS only decodes and mixes here; the sound reaches the device through WASAPI or
				// the ReWire engine, both of which pull from Mixer.
				if (Bass.BASS_Init(0, sampleRate, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
				{
					if (_IsRewireEnabled) {InitReWire();}
				}
				else
				{
					BASSError code = Bass.BASS_ErrorGetCode();
					if (code != BASSError.BASS_OK)
					{
						Utils.LogWrite(LogEventType.Error, "SoundPlayer.InitBass: BASS_Init failed with error code " + code.ToString());
					}
				}

				// Only a missing mixer is rebuilt, so a call made while Mixer is set just
				// re-initialises BASS and clears VSTInit.
				if (Mixer == 0)
				{
					// Reads the current driver load for rebuilding purposes
					if (((AudioDevice)WindowMain.self.cmbAudio1.SelectedItem) == null)
					{
						// Falls back to the first listed device so parentAD below is never null
						// when the list has entries.
						WindowMain.self.cmbAudio1.SelectedIndex = 0;
					}
					AudioDevice parentAD = (AudioDevice)WindowMain.self.cmbAudio1.SelectedItem;
					// WASAPI is opened only long enough to read the device's mix rate and channel
					// count. It is freed a few lines below, and Play opens it again for real
					// output.
					BassWasapi.BASS_WASAPI_Init(parentAD.DeviceID, sampleRate, 2, BASSWASAPIInit.BASS_WASAPI_BUFFER, _Buffer, 0F, new WASAPIPROC(WASAPIPROC), IntPtr.Zero);
					BASS_WASAPI_DEVICEINFO appInfo = new BASS_WASAPI_DEVICEINFO();
					appInfo = BassWasapi.BASS_WASAPI_GetDeviceInfo(parentAD.DeviceID);
					sampleRate = appInfo.mixfreq;
					channels = appInfo.mixchans;

					// create the mixer
					if (_IsRewireEnabled)
					{
						// ReWire mode always gets a 6-channel mixer, while WASAPI mode gets the
						// device's own channel count, for example 2 for stereo or 8 for a 7.1
						// device.
						Mixer = BassMix.BASS_Mixer_StreamCreate(sampleRate, 6, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_MIXER_NONSTOP);
					} else {
						Mixer = BassMix.BASS_Mixer_StreamCreate(sampleRate, channels, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_MIXER_NONSTOP);
					}
					BassWasapi.BASS_WASAPI_Free();
				}
				VSTInit = false;
			}
			public void InitReWire()
			{
				if (BHRW_Init())
				{
					WindowMain.self.btnReWire.Opacity = 1;
					WindowMain.self.btnReWire.ToolTip = "Disable ReWire";
					_IsRewireEnabled = true;
					WindowMain.self.lblInfo.Content = "ReWire Initialized!!";
					WindowMain.self.InfoAnimation_BeginStoryboard.Storyboard.Begin();
					WindowMain.self.cmbAudio1.Opacity = .4;
				} else {
					int code = BHRW_GetLastErrorCode();
					WindowMain.self.btnReWire.Opacity = .4;
					WindowMain.self.cmbAudio1.Opacity = 1;
					_IsRewireEnabled = false;
					// Error 11 is shown as no host found; any other code is shown as a generic
					// initialisation error with its number.
					if (code == 11) { WindowMain.self.ShowMessageBox(true, "                No ReWire Host Found!!  " + "\r\n" + "   Reverting Back to Windows Audio Engine!", false); } else { WindowMain.self.ShowMessageBox(true,  "              ReWire Initialization Error #" + BHRW_GetLastErrorCode().ToString() + "\r\n" + "     Reverting Back to Windows Audio Engine!", false); }
				}
			}
			/// <summary>
			/// Creates new streams only when Stream is not currently playing; a handle of 0 also
			/// counts as not playing. The source is prescanned so that its length and byte
			/// positions are exact, and it is wrapped in a reverse-capable stream that decodes in
			/// 2-second blocks. BASS_FX_FREESOURCE ties the source's lifetime to the wrapper, so
			/// freeing Stream also frees StreamREV1.
			/// </summary>
			public void LoadStreams(string path)
			{
				ImportingStarted();
					if (Bass.BASS_ChannelIsActive(Stream) != BASSActive.BASS_ACTIVE_PLAYING)
					{
						// Create one decoding stream and one reversible playback stream
						StreamREV1 = Bass.BASS_StreamCreateFile(path, 0, 0, BASSFlag.BASS_STREAM_PRESCAN | BASSFlag.BASS_STREAM_DECODE);
						if (_IsSplitStereo)
						{
							StreamREV2 = Bass.BASS_StreamCreateFile(pathRight, 0, 0, BASSFlag.BASS_STREAM_PRESCAN | BASSFlag.BASS_STREAM_DECODE);
						}
						Stream = BassFx.BASS_FX_ReverseCreate(StreamREV1, 2f, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);
						if (_IsSplitStereo)
						{
							Stream2 = BassFx.BASS_FX_ReverseCreate(StreamREV2, 2f, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);
						}
					}
			}
		#endregion
		#region BassWasapi
			public static void BassWasapiHandlerEventHandlerMethod(object sender, BassWasapiHandlerEventArgs e)
			{
			}
			/// <summary>
			/// Called by WASAPI whenever it needs data. It fills the buffer from the mixer and
			/// returns the number of bytes written; a return of 0 on a mixer error means no data.
			/// </summary>
			public unsafe int WASAPIPROC(IntPtr buffer, int length, IntPtr user)
			{
				int ret = Bass.BASS_ChannelGetData(Mixer, buffer, length);
				if (ret == -1)
				{
					return 0;
				}
				if (ret < length)
				{
					// Clear the unfilled part of the buffer to avoid noise.
					byte* data = (byte*)(buffer.ToPointer());
					// For example, with a length of 4096 and only 3000 bytes mixed, bytes 3000 to
					// 4095 are zeroed and 3000 is returned.
					for (var a = ret; a < length; a++)
						data[a] = 0;
				}
					return (ret);
			}
		#endregion
		#region Methods
			/// <summary>
			/// Flow: release the previous WASAPI output, load the streams, set the direction,
			/// attach the plugins once, add the streams to the mixer and open the output. If the
			/// device format differs from the mixer's, the mixer is rebuilt and Play starts over.
			/// Otherwise it seeks, applies the levels, starts output, and then sets up the peak
			/// meter and the end-of-track sync.
			/// </summary>
			public void Play(string path)
			{
				// Must free the Wasapi stream to get a new stream when we move from one play to another
				if (BassWasapi.BASS_WASAPI_IsStarted())
				{
					BassWasapi.BASS_WASAPI_Free();
				}

				LoadStreams(path);
				// Get the reverse boolean from the ui and apply the setting
				if (Stream != 0)
				{
						// If the reverse is true, pass -1 to get the stream to reverse...it's that easy!
					if (WindowMain.self.chkDirection.IsChecked == true)
					{
						// The direction attribute must be set before the seek below, which places
						// a reversed stream at its end.
						Bass.BASS_ChannelSetAttribute(Stream, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1);
						if (_IsSplitStereo)
						{
							Bass.BASS_ChannelSetAttribute(Stream2, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1);
						}
					} else {
						Bass.BASS_ChannelSetAttribute(Stream, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, +1);
						if (_IsSplitStereo)
						{
							Bass.BASS_ChannelSetAttribute(Stream2, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1);
						}
					}
					if (!this.VSTInit) { VSTSetup(); this.VSTInit = true; }
					IntPtr ptrL;
					if (!_IsSplitStereo)
					{
						if (!_IsRewireEnabled) {
							// DOWNMIX lets the mixer convert the stream's channel count to the
							// mixer's, for example mono to 8 channels.
							BassMix.BASS_Mixer_StreamAddChannel(Mixer, Stream, BASSFlag.BASS_MIXER_DOWNMIX);
						} else {							BassMix.BASS_Mixer_StreamAddChannel(Mixer, Stream, BASSFlag.BASS_SPEAKER_FRONT | BASSFlag.BASS_MIXER_BUFFER);	}
						
					}
					else  // Split Stereo: left file to the front left speaker, right file to the front right speaker
					{
						// The left file goes to the front-left speaker and the right file to the
						// front-right; BASS_MIXER_BUFFER keeps the left stream's recent data
						// available for the meter and FFT reads.
						BassMix.BASS_Mixer_StreamAddChannel(Mixer, Stream, BASSFlag.BASS_SPEAKER_FRONT | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER);
						BassMix.BASS_Mixer_StreamAddChannel(Mixer, Stream2, BASSFlag.BASS_SPEAKER_FRONT | BASSFlag.BASS_SPEAKER_RIGHT);
						WindowMain.self.lblMarker.Content = "Split Stereo File Playback";
						WindowMain.self.lblMarker.Visibility = System.Windows.Visibility.Visible;
					}
					if (!_IsRewireEnabled)
					{
						// Wasapi Initialize
						// Get the parent audio device index to start
						ptrL = new IntPtr(Mixer);
						AudioDevice parentAD = (AudioDevice)WindowMain.self.cmbAudio1.SelectedItem;  // The audio device must be known @ this point
						// Keeping the delegate in a field stops the garbage collector from
						// reclaiming it while native WASAPI still calls it.
						_wasapiproc = new WASAPIPROC(WASAPIPROC);
						if (WindowMain.self.mnuWasapiExclusiveMode.IsChecked)
						{
							BassWasapi.BASS_WASAPI_Init(parentAD.DeviceID, sampleRate, channels, BASSWASAPIInit.BASS_WASAPI_BUFFER | BASSWASAPIInit.BASS_WASAPI_AUTOFORMAT | BASSWASAPIInit.BASS_WASAPI_EXCLUSIVE, _Buffer, 0F, _wasapiproc, ptrL);
						} else {
							BassWasapi.BASS_WASAPI_Init(parentAD.DeviceID, sampleRate, channels, BASSWASAPIInit.BASS_WASAPI_BUFFER | BASSWASAPIInit.BASS_WASAPI_AUTOFORMAT, _Buffer, 0F, _wasapiproc, ptrL);
						}
						BASS_WASAPI_DEVICEINFO appInfo = new BASS_WASAPI_DEVICEINFO();
						appInfo = BassWasapi.BASS_WASAPI_GetDeviceInfo(parentAD.DeviceID);


						// For example, if the mixer was built at 44100 Hz but the device now
						// reports 48000, the mixer is rebuilt. InitBASS stores the device's rate
						// and channel count, so the repeated Play normally finds them equal and
						// does not rebuild again.
						if ((sampleRate != appInfo.mixfreq) || (channels != appInfo.mixchans))
						{
							// InitBASS only builds a mixer while Mixer is 0. The old mixer is freed,
							// which takes the stream out of it.
							Bass.BASS_StreamFree(Mixer);
							Mixer = 0; // Rebuild on the fly
							InitBASS();
							VSTSetup();
							// InitBASS freed the output opened above: a rebuilt mixer gets the stream
							// and the output, in its format, by playing again.
							if (Mixer != 0)
							{
								Play(path);
								return;
							}
						}
					} else {
						// Rewire Startup
						if(!BHRW_SetChannel(Mixer)) {	WindowMain.self.ShowMessageBox(true, "\r\n        Rewire Channel Setting Error Code #" + BHRW_GetLastErrorCode().ToString(), false); }
					}
				}

				if (Stream != 0)
				{
					// After a stop method, the Stream is resurrected to pausepos to start where one left off.
					if (_IsPaused)
					{
						// Resumes at the position saved by Stop, then restores the pitch from the
						// slider, because the new stream starts at its own default rate.
						BassMix.BASS_Mixer_ChannelSetPosition(Stream, _PausePos);
						if (_IsSplitStereo)
						{
							BassMix.BASS_Mixer_ChannelSetPosition(Stream2, _PausePos);
						}
						Bass.BASS_ChannelSetAttribute(Stream, BASSAttribute.BASS_ATTRIB_FREQ, (float)WindowMain.self.sliderPitch.Value);
						if (_IsSplitStereo)
						{
							Bass.BASS_ChannelSetAttribute(Stream2, BASSAttribute.BASS_ATTRIB_FREQ, (float)WindowMain.self.sliderPitch.Value);
						}
					}
					else  // Reset the position of the master and slave varibles
					{
						// A reversed track starts at its last byte and a forward one at 0; for
						// example, a 1,000,000-byte stream played in reverse is placed at
						// 1,000,000.
						BassMix.BASS_Mixer_ChannelSetPosition(Stream, WindowMain.self.chkDirection.IsChecked == true ? Bass.BASS_ChannelGetLength(Stream) : 0, BASSMode.BASS_POS_BYTES);
						if (_IsSplitStereo)
						{
							BassMix.BASS_Mixer_ChannelSetPosition(Stream2, WindowMain.self.chkDirection.IsChecked == true ? Bass.BASS_ChannelGetLength(Stream2) : 0, BASSMode.BASS_POS_BYTES);
						}
					}

					// Apply Levels
					Volume = _Volume;
					Pan = _Pan;
					if (!_IsRewireEnabled)
					{
						BassWasapi.BASS_WASAPI_Start();

					} else {
						// Rewire Startup
						BHRW_Play();
					}
					_IsPaused = false;

					// The UI will receive notifications when the Playing state is changed
					IsPlaying = true;

					// A new meter is created on Stream for each play. Updates every 0.05 seconds
					// call UpdatePeakMeterDisplay with the left and right levels.
					peakLevelMeter = new DSP_PeakLevelMeter(Stream, 1000);
					peakLevelMeter.CalcRMS = true;
					peakLevelMeter.UpdateTime = 0.05f;
					peakLevelMeter.Notification += new EventHandler(this.UpdatePeakMeterDisplay);
					WindowMain.self.mrkPlayHead.Visibility = Visibility.Visible;
					// Enable the Sync
					if (WindowMain.self.chkContinue.IsChecked == true || WindowMain.self.chkShuffle.IsChecked == true)
					{
						// The sync delegate is kept in _mySync so it stays alive while BASS holds
						// the callback. The sync is set only when continuous play or shuffle is
						// checked.
						_mySync = new SYNCPROC(EndSync);
						Bass.BASS_ChannelSetSync(Stream, BASSSync.BASS_SYNC_END, 0, _mySync, IntPtr.Zero);
					}
				}
			}

			/// <summary>
			/// Runs when Stream reaches its end and hands control to the main window to start the
			/// next record.
			/// </summary>
			private void EndSync(int handle, int channel, int data, IntPtr user)
			{
				_PausePos = 0;
				WindowMain.self.PlayNextRecord();
			}

			/// <summary>
			/// Does nothing unless Stream is set. After freeing, both stream handles are set to 0
			/// so a later Play loads fresh streams.
			/// </summary>
			public void KillBASS()
			{
				if (Stream != 0) // BASS was inited
				{

					Bass.BASS_ChannelStop(Stream);
					Bass.BASS_StreamFree(Stream);
					if (Stream2 != 0)
					{
						Bass.BASS_ChannelStop(Stream2);
						Bass.BASS_StreamFree(Stream2);
					}
					Bass.BASS_PluginFree(0);
					BassMix.FreeMe();
					Stream = Stream2 = 0;

				}
			}
			/// <summary>
			/// Runs only if the engine frees successfully. Mixer is cleared so that InitBASS, after
			/// BASS is freed, builds a mixer in the device's own channel count. VSTSetup then
			/// re-attaches the plugins to that new mixer. Any exception is logged rather than
			/// passed on.
			/// </summary>
			public void KillReWire()
			{
				try
				{
					if (BHRW_Free())
					{
						BHRW_RemoveChannel();
						WindowMain.self.btnReWire.Opacity =.4;
						WindowMain.self.btnReWire.ToolTip = "Enable ReWire";
						_IsRewireEnabled = false;
						Mixer = 0;
						Bass.BASS_Free();
						InitBASS();
						VSTSetup();
						WindowMain.self.lblInfo.Content = "ReWire Disabled!!";
						WindowMain.self.InfoAnimation_BeginStoryboard.Storyboard.Begin();
					} else { WindowMain.self.ShowMessageBox(true, "\r\n        Killing ReWire Error Code # " + BHRW_GetLastErrorCode().ToString(), false); }
				}
				catch
				{
					Utils.LogWrite(LogEventType.Error, "Error Killing ReWire");
				}
			}
			/// <summary>
			/// updated to save off the position to _PausePos..
			/// </summary>
			public void StopSoft() 
			{
				// The position is read before Stream is freed, since it cannot be read afterwards.
				_PausePos = BassMix.BASS_Mixer_ChannelGetPosition(Stream);
				IsPlaying = false;
				_IsPaused = true;
				for (int i = 0; i < VSTPlugins.Count; i++)
				{
					VSTPlugins[i].Store();
				}
				if (Stream != 0)
				{
					Bass.BASS_StreamFree(Stream);
					Bass.BASS_ChannelStop(Stream);
					_IsPlaying = false;
				}
				if (Stream2 != 0)
				{
					BassMix.BASS_Mixer_ChannelRemove(Stream2);
					Bass.BASS_StreamFree(Stream2);
				}
					if (BassWasapi.BASS_WASAPI_IsStarted())
					{
						BassWasapi.BASS_WASAPI_Free();
					}
			}
			/// <summary>
			/// Same sequence as StopSoft, except that in ReWire mode the engine is stopped in place
			/// of the WASAPI output. Setting _IsPaused means the next Play resumes at _PausePos
			/// rather than at the start.
			/// </summary>
			public void Stop()
			{
				// The position is read from the mixer before the stream is freed, since a freed
				// handle cannot be read.
				_PausePos = BassMix.BASS_Mixer_ChannelGetPosition(Stream);
				_IsPaused = true;
				IsPlaying = false;
				for (int i = 0; i < VSTPlugins.Count; i++)
				{
					// Stores each plugin's settings before the stream they process goes away.
					VSTPlugins[i].Store();
				}
				if (Stream != 0)
				{
					Bass.BASS_ChannelStop(Stream);
					Bass.BASS_StreamFree(Stream);
				}
				if (Stream2 != 0)
				{
					BassMix.BASS_Mixer_ChannelRemove(Stream2);
					Bass.BASS_StreamFree(Stream2);
				}
				if (!_IsRewireEnabled)
				{
					if (BassWasapi.BASS_WASAPI_IsStarted())
					{
						BassWasapi.BASS_WASAPI_Free();
					}
				} else {
					if (Stream != 0) { BHRW_Stop(); }
				}
				ImportingStarted();
			}
			/// <summary>
			/// A playing stream stops and a stopped one plays again, resuming at _PausePos if it
			/// was paused; a stalled stream is only logged. Any other state, such as paused, does
			/// nothing.
			/// </summary>
			public void TogglePausePlay(string path)
			{
				switch (Bass.BASS_ChannelIsActive(Stream))
				{
					case BASSActive.BASS_ACTIVE_PLAYING:
						Stop();
						break;
					case BASSActive.BASS_ACTIVE_STALLED:
						Utils.LogWrite(LogEventType.Error, "Bass Stalled!!");
						break;
					case BASSActive.BASS_ACTIVE_STOPPED:
						Play(path);
						break;
				}
			}
			/// <summary>
			/// True while the main window's import grid is visible, which InitBASS uses to skip
			/// setting up audio.
			/// </summary>
			public bool ImportingStarted()
			{
				if (WindowMain.self == null || !WindowMain.self.CheckAccess())
				{
					// Returns false before the main window exists, and off its thread (as when the
					// finalizer runs Stop), where its grid cannot be read.
					return false;
				}
				return WindowMain.self.grdImport.Visibility == Visibility.Visible;
			}
		#endregion
		

		#region Audio State
		/// <summary>
		/// The setter raises a notification only when the value changes, so setting the same length
		/// twice notifies once.
		/// </summary>
		public long ChannelLength
		{
			get
			{
				return this.channelLength;
			}
			protected set
			{
				var oldValue = this.channelLength;
				this.channelLength = value;
				if (oldValue != this.channelLength)
				{
					this.NotifyPropertyChanged("ChannelLength"); 
				}
			}
		}

		public long ChannelPosition
		{
			get
			{
				return this.currentChannelPosition;
			}
			set
			{
				var oldValue = this.currentChannelPosition;
				this.currentChannelPosition = value;
				if (oldValue != this.currentChannelPosition)
				{
					this.NotifyPropertyChanged("ChannelPosition"); 
				}
			}
		}
			private void NotifyPropertyChanged(string info)
			{
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs(info));
				}
			}
			/// <summary>
			/// The protected setter notifies only on a change, but it sets the position timer on
			/// every call: true runs the timer and false stops it.
			/// </summary>
			public bool IsPlaying
			{
				get
				{
					return this._IsPlaying;
				}
				protected set
				{
					var oldValue = this._IsPlaying;
					this._IsPlaying = value;
					if (oldValue != this._IsPlaying)
					{
						this.NotifyPropertyChanged("IsPlaying"); }
						this.positionTimer.IsEnabled = value;
				}
			}
		#endregion
		#region Spectrum Analyzer
			/// <summary>
			/// In WASAPI mode the FFT is taken from the device output, and a -1 error becomes 0. In
			/// ReWire mode it is read from Stream's data in the mixer.
			/// </summary>
			public int GetFFTData(float[] fftDataBuffer)
			{
				if (!_IsRewireEnabled)
				{
					int bytesFFT = BassWasapi.BASS_WASAPI_GetData(fftDataBuffer, maxFFT);
					if (bytesFFT == -1) return 0;
					return (int)bytesFFT;
				} 
				return BassMix.BASS_Mixer_ChannelGetData(Stream, fftDataBuffer, maxFFT);
			}
			/// <summary>
			/// Maps a frequency to its bin in a 4096-point FFT at the current rate. For example,
			/// 1000 Hz at 44100 Hz gives about 92.9, since each bin spans about 10.77 Hz.
			/// </summary>
			public int GetFFTFrequencyIndex(int frequency)
			{
				return Un4seen.Bass.Utils.FFTFrequency2Index(frequency, 4096, sampleRate);
			}
		#endregion
		#region Helpers
			/// <summary>
			/// BeginInvoke queues each meter update on that control's dispatcher, so the levels
			/// reach the UI whichever thread raises the notification.
			/// </summary>
			private void UpdatePeakMeterDisplay(object sender, EventArgs e)
			{
				if (peakLevelMeter != null & Stream != 0)
				{
					WindowMain.self.meterLeft.Dispatcher.BeginInvoke((Action)(() => WindowMain.self.meterLeft.Value = (double)(peakLevelMeter.LevelL)));
					WindowMain.self.meterRight.Dispatcher.BeginInvoke((Action)(() => WindowMain.self.meterRight.Value = (double)(peakLevelMeter.LevelR)));
				}
			}

			/// <summary>
			/// ToString returns DeviceName, so a combo box listing these objects shows the device
			/// names.
			/// </summary>
			public class AudioDevice
			{
				public int DeviceID { get; set; }
				public string DeviceName { get; set; }

				public override string ToString()
				{
					return DeviceName;
				}
			}
			public delegate void UpdatePeakMeterCallback();
			
			public delegate uint StreamProc(IntPtr bffer, uint length);
			private delegate uint WASAPISTREAMPROC(IntPtr buffer, uint length, IntPtr user);
			StreamProc originalStreamProc;
		#endregion
		#region VST

		#region Setup

		/// <summary>
		/// The slot is always closed first, so a disabled VST setting, a first entry or "(none)"
		/// leaves it empty. The plugin is reopened only when a settings entry matches the name and
		/// a mixer exists. The editor is reopened if it was open before the close.
		/// </summary>
		public void VSTSetupPlugin(int index)
		{
			if (index >= VSTPlugins.Count) return;

			bool isOpen = isVSTEditorOpen;
			VSTPlugins[index].Close();

			if (!WindowMain.settings.isVSTEnabled) return;

			string pluginName = (String)"";
			bool bypass = false;
			switch (index)
			{
				case 0:
					if (WindowMain.self.cmbVST1.SelectedItem != null)
						pluginName = WindowMain.self.cmbVST1.SelectedIndex == 0 ? "" : WindowMain.self.cmbVST1.SelectedItem.ToString();
					bypass = (WindowMain.self.chkBypassVST1.IsChecked == true);
					break;
				case 1:
					if (WindowMain.self.cmbVST2.SelectedItem != null)
						pluginName = WindowMain.self.cmbVST2.SelectedIndex == 0 ? "" : WindowMain.self.cmbVST2.SelectedItem.ToString();
					bypass = (WindowMain.self.chkBypassVST2.IsChecked == true);
					break;
				case 2:
					if (WindowMain.self.cmbVST3.SelectedItem != null)
						pluginName = WindowMain.self.cmbVST3.SelectedIndex == 0 ? "" : WindowMain.self.cmbVST3.SelectedItem.ToString();
					bypass = (WindowMain.self.chkBypassVST3.IsChecked == true);
					break;
				case 3:
					if (WindowMain.self.cmbVST4.SelectedItem != null)
						pluginName = WindowMain.self.cmbVST4.SelectedIndex == 0 ? "" : WindowMain.self.cmbVST4.SelectedItem.ToString();
					bypass = (WindowMain.self.chkBypassVST4.IsChecked == true);
					break;
			}

			// Index 0 in each combo box yields "", which means no plugin for that slot.
			if (pluginName == "" || pluginName == "(none)") return;

			if (VSTPlugins[index].PluginUI != null)
			{
				VSTPlugins[index].PluginUI.Hide();
			}

			// Find the plugin in the settings
			int pluginIndex = -1;
			for (int i = 0; i < WindowMain.settings.VSTPlugins.Count; i++)
			{
				// The first settings entry whose name field is the chosen name wins, so a name that
				// prefixes another one still matches its own entry.
				if (WindowMain.settings.VSTPlugins[i].StartsWith(pluginName + "\t"))
				{
					pluginIndex = i;
					break;
				}
			}
			if (pluginIndex != -1)
			{
				// The settings entry is a tab-separated line that starts with the plugin name; the
				// whole line is stored as the slot's ConnectionString.
				VSTPlugins[index].ConnectionString = WindowMain.settings.VSTPlugins[pluginIndex];
				// Need a mixer to attach the VST plugin to..
				if (Mixer != 0) 
				{
					VSTPlugins[index].Open(Mixer);
					VSTPlugins[index].SetByPass(bypass);
					// isOpen was captured before Close, so an editor the user had open comes back
					// after the plugin is reloaded.
					isVSTEditorOpen = isOpen;
					if (isVSTEditorOpen)
					{
						VSTPlugins[index].ShowEditor();
					}
				}
				
			}
		}

		/// <summary>
		/// Sets the flag first so that a later VSTSetupPlugin reopens this editor after reloading.
		/// </summary>
		public void VSTShow(int index)
		{
			// Show Editors
			isVSTEditorOpen = true;
			VSTPlugins[index].ShowEditor();
		}

		/// <summary>
		/// Re-applies all four slots from the UI; Play, InitBASS's callers and KillReWire call it
		/// after the mixer may have changed.
		/// </summary>
		public void VSTSetup()
		{
			for (int i = 0; i < VSTPlugins.Count; i++)
			{
				VSTSetupPlugin(i);
			}
		}

		/// <summary>
		/// Each slot's settings are stored before it is closed, and the editor flag is cleared so
		/// the next setup reopens no editors.
		/// </summary>
		public void VSTCleanup()
		{
			for (int i = 0; i < VSTPlugins.Count; i++)
			{
				// Saving off the VST Settings
				VSTPlugins[i].Store();
				// Freeing the stream..required for ReWire
				VSTPlugins[i].Close();

			}
			isVSTEditorOpen = false;
		}

		private static SoundPlayer self;
		#endregion
		#endregion
	}
}
