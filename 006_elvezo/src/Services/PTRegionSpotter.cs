/*
 * Places an audio file region on a track in another application, either by posting an XML
 * spotRegion request to a top-level window with WM_COPYDATA or by delegating to
 * ProToolsSDK.SpotAudioRegion. The constructor fixes the file, region sample range, channel count
 * and file length for the object's lifetime. Spot picks the path from the useLegacy flag, which
 * defaults to true. On the window-message path, a missing window, a zero reply or any exception
 * all come back as false rather than being thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace elvezo.Services
{
    public class PTRegionSpotter : IProToolsSpotter
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, Int32 Msg, IntPtr wParam, IntPtr lParam);

        public const int WM_COPYDATA = 0x4A;
        private const int dwData = 1481460818;

        private string filename;
        private long regionStart;
        private long regionStop;
        private int channels;
        private bool useLegacyMode;
        private double fileLength;

        public PTRegionSpotter(string fileName, long regionStartSample, long regionStopSample, int channelCount, double fileLength, bool useLegacy = true)
        {
            filename = fileName;
            regionStart = regionStartSample;
            regionStop = regionStopSample;
            channels = channelCount;
            useLegacyMode = useLegacy;
            this.fileLength = fileLength;
        }

        /// <summary>
        /// Reads the pinned object's address through a GCHandle, using ToInt32 or ToInt64 by
        /// pointer size; for any other pointer size it returns -1, which Spot_Legacy treats as a
        /// reason not to send.
        /// </summary>
        public long VarPtr(object e)
        {
            var h = GCHandle.Alloc(e, GCHandleType.Pinned);
            long ptrVarValue = -1;
            if (IntPtr.Size == 4)
            {
                ptrVarValue = h.AddrOfPinnedObject().ToInt32();
            }
            else if (IntPtr.Size == 8)
            {
                ptrVarValue = h.AddrOfPinnedObject().ToInt64();
            }
            h.Free();
            return ptrVarValue;
        }

        /// <summary>
        /// Dispatches on the mode chosen at construction; the legacy path takes no channel
        /// argument.
        /// </summary>
        public bool Spot(short trackOffset, long syncOffset, short stream, string desc, int channel)
        {
            if (useLegacyMode)
            {
                return this.Spot_Legacy(trackOffset, syncOffset, stream, desc);
            }
            else
            {
                return this.Spot_New(trackOffset, syncOffset, stream, desc, channel);
            }
        }

        public bool Spot_Legacy(short trackOffset, long sampleLoc, short stream, string desc)
        {
            try
            {
                // The request always carries trackNum -99 and frameFormat 0; only the offsets,
                // stream and description vary per call.
                short trackNum = -99;
                short frameFormat = 0;

                string sBuffer;

                // Truncate really long strings.
                int MAX_DESC_LENGTH = 225;
                // Null or short descriptions pass unchanged; a 300-character description, for
                // example, is cut to its first 225 characters before escaping, so the escaped text
                // can still end up longer than that.
                if (!String.IsNullOrEmpty(desc) && desc.Length > MAX_DESC_LENGTH)
                {
                    desc = desc.Substring(0, MAX_DESC_LENGTH);
                }

                // File name and description pass through SecurityElement.Escape so characters such
                // as < and & cannot break the XML; the numbers are inserted in their default
                // string form.
                sBuffer =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                "<request>\r\n" +
                "    <action>spotRegion</action>\r\n" +
                "    <file>" + SecurityElement.Escape(filename) + "</file>\r\n" +
                "    <trackNum>" + trackNum + "</trackNum>\r\n" +
                "    <frameFormat>" + frameFormat + "</frameFormat>\r\n" +
                "    <trackOffset>" + trackOffset + "</trackOffset>\r\n" +
                "    <sampleLoc>" + sampleLoc + "</sampleLoc>\r\n" +
                "    <stream>" + stream + "</stream>\r\n" +
                "    <region>\n" + "\n" +
                "        <start>" + regionStart + "</start>\r\n" +
                "        <stop>" + regionStop + "</stop>\r\n" +
                "        <name>" + SecurityElement.Escape(desc) + "</name>\r\n" +
                "    </region>\r\n" +
                "</request>\r\n";

                // FindWindow is declared here to return int, so only a positive handle counts as
                // found; with no such window the method returns false without sending.
                int hwnd = FindWindow("ptOpenWindowClass", "ptOpenWindow");
                if (hwnd > 0)
                {
                    // The string is encoded with the system default code page and then converted
                    // to UTF-8, matching the encoding named in the XML declaration.
                    byte[] sarr = System.Text.Encoding.Default.GetBytes(sBuffer);

                    byte[] sarrUTF8 = Encoding.Convert(Encoding.Default, Encoding.UTF8, sarr);

                    byte[] arr = sarrUTF8;
                    int len = arr.Length;
                    var ptrToVar = VarPtr(arr);

                    /// BEWARE OF 32 vs 64 bit CALLS
                    long result = 0;
                    if (ptrToVar >= 0)
                    {
                        // The COPYDATASTRUCT layout differs by process bitness, so the 32-bit and
                        // 64-bit structures are filled separately, each carrying the fixed dwData
                        // tag, the buffer address and its byte length.
                        if (IntPtr.Size == 4)
                        {
                            var cds = new COPYDATASTRUCT { dwData = dwData, lpData = (int)ptrToVar, cbData = len };
                            result = SendMessage(new IntPtr(hwnd), WM_COPYDATA, new IntPtr(0), (IntPtr)VarPtr(cds)).ToInt32();
                        }
                        else if (IntPtr.Size == 8)
                        {
                            var cds = new COPYDATASTRUCT64 { dwData = dwData, lpData = ptrToVar, cbData = len };
                            result = SendMessage(new IntPtr(hwnd), WM_COPYDATA, new IntPtr(0), (IntPtr)VarPtr(cds)).ToInt64();
                        }
                    }

                    // A nonzero reply from SendMessage is taken as success.
                    return result != 0;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Passes the constructor's file, region, channel count and file length, together with the
        /// per-call offsets and description, to the SDK call and returns its result.
        /// </summary>
        public bool Spot_New(long trackOffset, long syncPoint, short stream, string desc, int channel)
        {
            return ProToolsSDK.SpotAudioRegion(filename, regionStart, regionStop, channels, trackOffset, syncPoint, stream, fileLength, desc);
        }
    }
}
