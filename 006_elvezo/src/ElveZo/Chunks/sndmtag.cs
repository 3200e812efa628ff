using System.Runtime.InteropServices;

namespace ElveZo.Chunks
{
	//on Marker
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
	public unsafe struct SndmTag
	{
		/// <summary>
		/// Pack = 1 keeps 4+4+4+65535 bytes contiguous with no padding.
		/// </summary>
		public fixed byte length[4];	// byte size
		public fixed byte key[4];		// key
		public fixed byte size[4];		// string len
		public fixed byte value[65535];	// value
	};

}
