/*
 * Builds an XML spotRegion request that describes a file, a region and a spot location, and passes
 * it to another desktop window through the Windows WM_COPYDATA message. The constructor fixes the
 * file and the region bounds, and each Spot call adds the placement values for that call. Spot
 * then finds the target window by class and title, turns the request into bytes, and passes their
 * address inside a COPYDATA structure whose layout matches the process pointer size. VarPtr
 * supplies the addresses of both the byte buffer and the structure.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace elvezo.Services;

public class PTRegionSpotter
{
    public const int WM_COPYDATA = 0x4A;
    private string filename;
    private long regionStart;
    private long regionStop;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    public static extern int FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

    public PTRegionSpotter(string fileName, long regionStartSample, long regionStopSample)
    {
        filename = fileName;
        regionStart = regionStartSample;
        regionStop = regionStopSample;
    }

    /// <summary>
    /// Returns the address reported for the pinned object, widened to long, or -1 when the pointer
    /// size is neither 4 nor 8 bytes. Spot treats a negative value as failure and sends nothing.
    /// </summary>
    public long VarPtr(object e)
    {
        GCHandle handle = GCHandle.Alloc(e, GCHandleType.Pinned);
        long address = -1L;
        if (IntPtr.Size == 4)
        {
            address = handle.AddrOfPinnedObject().ToInt32();
        }
        else if (IntPtr.Size == 8)
        {
            address = handle.AddrOfPinnedObject().ToInt64();
        }
        handle.Free();
        return address;
    }

    public bool Spot(short trackOffset, long sampleLoc, short stream, string desc)
    {
        try
        {
            short trackNum = -99;
            short frameFormat = 0;
            // The description is capped at 225 characters (255 minus 30), so a 300-character
            // description keeps only its first 225. A null or empty description passes through
            // unchanged.
            int maxDescLength = 255 - 30;
            if (!string.IsNullOrEmpty(desc) && desc.Length > maxDescLength)
            {
                desc = desc.Substring(0, maxDescLength);
            }
            // The filename and description go through SecurityElement.Escape, so characters such
            // as < and & cannot break the XML. The numeric fields are written with ToString and
            // need no escaping. trackNum and frameFormat are always -99 and 0.
            string XmlCommand = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<request>\r\n    <action>spotRegion</action>\r\n    <file>" + SecurityElement.Escape(filename) + "</file>\r\n    <trackNum>" + trackNum.ToString() + "</trackNum>\r\n    <frameFormat>" + frameFormat.ToString() + "</frameFormat>\r\n    <trackOffset>" + trackOffset.ToString() + "</trackOffset>\r\n    <sampleLoc>" + sampleLoc.ToString() + "</sampleLoc>\r\n    <stream>" + stream.ToString() + "</stream>\r\n    <region>\n\n        <start>" + regionStart.ToString() + "</start>\r\n        <stop>" + regionStop.ToString() + "</stop>\r\n        <name>" + SecurityElement.Escape(desc) + "</name>\r\n    </region>\r\n</request>\r\n";
            int hWnd = FindWindow("ptOpenWindowClass", "ptOpenWindow");
            bool result;
            // FindWindow returns zero when no matching window exists, and Spot then returns false
            // without sending anything.
            if (hWnd > 0)
            {
                byte[] bytes = Encoding.Convert(Encoding.Default, Encoding.UTF8, Encoding.Default.GetBytes(XmlCommand));
                // cbData carries the byte count of the encoded request, not the string length.
                int dataLength = bytes.Length;
                long dataPtr = VarPtr(bytes);
                long sendResult = 0L;
                if (dataPtr >= 0)
                {
                    if (IntPtr.Size == 4)
                    {
                        COPYDATASTRUCT copyData = default(COPYDATASTRUCT);
                        copyData.dwData = 1481460818;
                        copyData.lpData = (int)dataPtr;
                        copyData.cbData = dataLength;
                        // 74 is WM_COPYDATA (0x4A). A 32-bit process uses the 32-bit structure,
                        // with the data address narrowed to int.
                        sendResult = SendMessage(new IntPtr(hWnd), 74, new IntPtr(0), new IntPtr((int)VarPtr(copyData))).ToInt32();
                    }
                    else if (IntPtr.Size == 8)
                    {
                        COPYDATASTRUCT64 copyData64 = default(COPYDATASTRUCT64);
                        copyData64.dwData = 1481460818L;
                        copyData64.lpData = dataPtr;
                        copyData64.cbData = dataLength;
                        sendResult = SendMessage(new IntPtr(hWnd), 74, new IntPtr(0), new IntPtr(VarPtr(copyData64))).ToInt64();
                    }
                }
                // Only a nonzero reply from the receiving window counts as success. Zero, an
                // unsupported pointer size, or any exception caught below gives false.
                result = (sendResult != 0);
            }
            else
            {
                result = false;
            }
            return result;
        }
        catch
        {
            return false;
        }
    }
}
