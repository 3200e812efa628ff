/*
 * Wraps a native Pro Tools library through P/Invoke with static methods that initialize it, read
 * the open session's name and path, and spot an audio file as a transfer. Each wrapper catches
 * exceptions, logs the message through Utils.DeepLogWrite, and returns a fallback value instead of
 * throwing.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;
using Newtonsoft.Json;
using elvezo.Helper;

namespace elvezo
{
	public class ProToolsSDK
	{
		[DllImport("libProToolsSDK.dylib", EntryPoint = "InitPTSDK", CallingConvention = CallingConvention.Cdecl)]
		unsafe private static extern int InitPTSDK();
		[DllImport("libProToolsSDK.dylib", EntryPoint = "GetPTSessionPath", CallingConvention = CallingConvention.Cdecl)]
		unsafe private static extern int GetPTSessionPath(StringBuilder resp);
		[DllImport("libProToolsSDK.dylib", EntryPoint = "GetPTSessionName", CallingConvention = CallingConvention.Cdecl)]
		unsafe private static extern int GetPTSessionName(StringBuilder resp);
		[DllImport("libProToolsSDK.dylib", EntryPoint = "SpotPTAudio", CallingConvention = CallingConvention.Cdecl)]
		unsafe private static extern int SpotPTAudio(StringBuilder filepath, StringBuilder filedesc, bool isXfer, Int64 regstart, Int64 regstop, Int64 trackoffset, Int64 syncoffset, Int64 stream);
		public static void InitSDK()
		{
			try
			{
				InitPTSDK();
			}
			catch (Exception ex)
			{
				Utils.DeepLogWrite(ex.Message);
			}
		}
		public static string GetSessionName()
		{
			string session_name = "";
			try
			{
				byte[] buffer = new byte[128];
				// Only the byte array's length is used, to set the capacity of the StringBuilder
				// the native call writes into.
				StringBuilder sbr = new StringBuilder(buffer.Length);
				int result = GetPTSessionName(sbr);
				// A nonzero return counts as success. Zero leaves the empty string, and an
				// exception yields "Error".
				if (result != 0)
				{
					session_name = sbr.ToString();
				}
			}
			catch (Exception ex)
			{
				Utils.DeepLogWrite(ex.Message);
				session_name = "Error";
			}
			return session_name;
		}

		public static string GetSessionPath()
		{
			string session_path = "";
			try
			{
				// Paths get a 2048-character buffer, against 128 for the name.
				byte[] buffer = new byte[2048];
				StringBuilder sbr = new StringBuilder(buffer.Length);
				int result = GetPTSessionPath(sbr);
				if (result != 0) {
					session_path = sbr.ToString();
				}
			}
			catch (Exception ex)
			{
				Utils.DeepLogWrite(ex.Message);
				session_path = "Error";
			}

			return session_path;
		}
		public static int Xfer(string filepath, string filedesc)
		{
			int result = 0;
			
			try {
				// Passes isXfer as true with every region, offset and stream argument zero.
				result = SpotPTAudio(new StringBuilder(filepath), new StringBuilder(filedesc), true, 0, 0, 0, 0, 0);
			}
			catch (Exception ex)
			{
				Utils.DeepLogWrite(ex.Message);
				// -2 marks a managed exception, such as the library failing to load. Otherwise the
				// native return code is passed through unchanged.
				result = -2;
			}
			return result;
		} 
	}
}
