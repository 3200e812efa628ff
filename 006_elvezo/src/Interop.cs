using System.Runtime.InteropServices;
using Microsoft.Win32;

//
// WAVHEADER構造体のマーシャリング
//
public unsafe struct WAVHDR {
    /// <summary>
    /// Field sizes add up to the 44-byte RIFF/WAVE header: 4+4+8+4+2+2+4+4+2+2+4+4.
    /// </summary>
    public fixed byte  riff[4];
    public uint        len;
    public fixed byte  cWavFmt[8];
    public uint        dwHdrLen;
    public ushort      wFormat;
    public ushort      wNumChannels;
    public uint        dwSampleRate;
    public uint        dwBytesPerSec;
    public ushort      wBlockAlign;
    public ushort      wBitsPerSample;
    public fixed byte  cData[4];
    public uint        dwDataLen;
    /// <summary>
    /// Size of the fmt extension (WAVEFORMATEX cbSize) and its bytes; not part of the 44 bytes.
    /// </summary>
    public ushort      cbSize;
    public byte[]      extraBytes;
}
/// <summary>
/// Must mirror the Win32 layout delivered with volume arrival and removal messages.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct DEV_BROADCAST_VOLUME {
	public int dbcv_size;
	public int dbcv_devicetype;
	public int dbcv_reserved;
	public int dbcv_unitmask;
	public short dbcv_flags;
}
/// <summary>
/// Common header; dbcd_devicetype decides which larger structure to read.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct DEV_BROADCAST_HEADER {
	/// DWORD->unsigned int
	public int dbcd_size;
	/// DWORD->unsigned int
	public int dbcd_devicetype;
	/// DWORD->unsigned int
	public int dbcd_reserved;
}
