/*
 * Declares shared types: a log severity enum, result codes, and interfaces for tree items,
 * FFT-supplying spectrum players and autocomplete and auto-append providers. It also declares a
 * struct laid out like the Win32 COPYDATASTRUCT.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;


public enum LogEventType
{
    Information = 1,
    Warning,
    Error
}

namespace ElveZo
{
    public enum ElveZoResults
    {
        /// <summary>
        /// OK is zero and every other result code is negative.
        /// </summary>
        UNDEFINED = -1,
        OK = 0,
        ERROR = -2,
        CANCEL = -3,
        NOTREQUIRES = -4,
    }
	/// <summary>
	/// interface ITreeItem for Disk
	/// </summary>
	public interface ITreeItem
	{
		string Key { get; }
	}
    public interface ISpectrumPlayer : INotifyPropertyChanged
    {
        bool IsPlaying { get; }
        int GetFFTData(float[] fftDataBuffer);

        int GetFFTFrequencyIndex(int frequency);
    }
	/// <summary>
	/// IAutoCompleteDataProvider
	/// </summary>
	public interface IAutoCompleteDataProvider
	{
		IEnumerable<string> GetItems(string textPattern, out List<string> theSaurus);
	}
	public interface IAutoAppendDataProvider
	{
		string GetAppendText(string textPattern, string firstMatch);
	}

	internal struct COPYDATASTRUCT     
	{
		public System.IntPtr dwData;
		public int cbData;    
		public System.IntPtr lpData;
	}
}
