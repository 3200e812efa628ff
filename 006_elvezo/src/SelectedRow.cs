/*
 * Holds one audio file's row: where it lives (a local folder or an http prefix), its names, and
 * audio properties such as sample rate and channels. The derived properties build the extension,
 * the bare name and the full path from sFolder and sSourceFilename, and the format checks pass
 * sSourceFilename to Utils. getSampleRate sets up BASS on the configured audio device and opens a
 * decoding stream on sFullPath. It then writes samplerate and channels back into the row, logging
 * and returning false on failure, so sFolder and sSourceFilename must be set first.
 */
using System;
using System.IO;

using Un4seen.Bass;

using elvezo.Tcp;
using elvezo.Models;
using elvezo.Helper;
using static elvezo.Helper.Utils;

namespace elvezo
{
public class SelectedRow
{
	public long id;
	public string sFolder { get; set; }
	public string sHttpFolder { get; set; }
	public string sDescription { get; set; }
	public string sSourceFilename { get; set; }
	public string sOutputFilename { get; set; }
	public string sTransferpath { get; set; }
	public string sOriginator { get; set; }
	public string sTrackTitle { get; set; }
	public string sComments { get; set; }
	public long samplerate;
	public int index;
	public int bits;
	public int channels;
	public long syncpoint;
	public string markers;
	public int is_split;
	public int is_cloudpack;
	public bool is_strata;
	public string[] splitFilePaths;

	/// <summary>
	/// sHttpFolder, sTrackTitle, splitFilePaths and the numeric fields not set here keep their
	/// defaults of null or zero. sTransferpath is read from the global options only once, when the
	/// row is created.
	/// </summary>
	public SelectedRow()
	{
		this.id = 0;
		this.sFolder = "";
		this.sDescription = "";
		this.sSourceFilename = "";
		this.sOutputFilename ="";
		this.sTransferpath = elvezoOptions.Instance.InfoStripOption.TransferPath;
		this.sOriginator = "";
		this.sComments = "";
		this.markers = "";
		this.samplerate = 0;
		this.index = 0;
		this.is_cloudpack = 0;
	}
	
	/// <summary>
	/// Returns the extension with its dot, so "take.wav" gives ".wav" and "take" gives an empty
	/// string.
	/// </summary>
	public string sExtension
	{
		get
		{
			String ext = Path.GetExtension(this.sSourceFilename);
			if(ext.Length>0)
				return ext;
			else
				return "";
		}
	}

	public string sFilenameOnly
	{
		get
		{
			String ext = Path.GetFileNameWithoutExtension(this.sSourceFilename);
			return ext;
		}
	}

	/// <summary>
	/// A folder starting with "http" is joined with a single '/', which is added only if it is
	/// missing, instead of the platform separator that Path.Combine uses. Any other folder goes
	/// through Path.Combine.
	/// </summary>
	public string sFullPath
	{
		get
		{
			if(this.sFolder.StartsWith("http"))
			{
				if(!this.sFolder.EndsWith("/"))
					return this.sFolder + "/" + this.sSourceFilename;
				else
					return this.sFolder + this.sSourceFilename;
			}
			else
				return Path.Combine(this.sFolder,this.sSourceFilename);
		}
	}

	public bool isUnCompressedFile()
	{
		return Utils.isUnCompressedFile(this.sSourceFilename);
	}
	
	public bool isWaveFile()
	{
		return Utils.isWaveFile(this.sSourceFilename);
	}

	public bool isMP3File()
	{
		return Utils.isMP3File(this.sSourceFilename);
	}
	public bool isFlacFile()
	{
		return Utils.isFlacFile(this.sSourceFilename);
	}
	public bool isAiffFile()
	{
		return Utils.isAiffFile(this.sSourceFilename);
	}
	
	/// <summary>
	/// Gets samplerate for file on local or http source.
	/// </summary>
	public bool getSampleRate()
	{
		int stream = 0;
		string strMethodPrefix = "SelectedRow.getSampleRate: ";
		Un4seen.Bass.BASS_CHANNELINFO buginfo = new BASS_CHANNELINFO();

		int iAudioDeviceId = elvezoOptions.Instance.AudioOption.GetAudioDeviceID();
		
 		if(Bass.BASS_Init(iAudioDeviceId, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
		{
			BASSError be = Bass.BASS_ErrorGetCode();
			if(be != BASSError.BASS_OK)
			{
				Utils.LogWrite(LogEventType.Error, strMethodPrefix + string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
				return false;
			}
		}		
		
		try
		{
			// BASS_STREAM_DECODE makes a decoding-only channel, so the file's format can be read
			// without playing it.
			stream = Bass.BASS_StreamCreateFile(this.sFullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
			if(stream==0)
			{
				Utils.LogWrite(LogEventType.Error, strMethodPrefix + string.Format("Couldn't open BASS stream {0} (error = {1})",Path.GetFileName(this.sFullPath),Bass.BASS_ErrorGetCode()));
				return false;
			}					
			
			if (!Bass.BASS_ChannelGetInfo(stream, buginfo))
			{
				Utils.LogWrite(LogEventType.Error, strMethodPrefix + string.Format("Couldn't get BASS channel info (error = {0})",Bass.BASS_ErrorGetCode()));
				return false;
			}
			
			// Only frequency and channel count are copied; bits is left as it was.
			this.samplerate = (long)buginfo.freq;
			this.channels = (int)buginfo.chans;
		}
		catch(Exception exp)
		{
			Utils.LogWrite(LogEventType.Error, strMethodPrefix + exp.Message);
			return false;
		}
		finally
		{
			// Runs on every exit from the try, including the early returns and exceptions, so a
			// created stream is freed; a zero handle means no stream was created.
			if(stream!=0)
				Bass.BASS_StreamFree(stream);
		}

		return true;
	}
}
}
