/*
 * Wraps a native macOS library in static methods that check permissions, start commands in other
 * programs, bring programs forward, read key state and move a file path through the clipboard.
 * Each public method packs its arguments into a fixed-size CallParam struct, or passes them
 * directly, and calls the matching native export. Native results come back as an int, a bool or a
 * ClipboardData struct. Native code can also call back through static delegates, which pass the
 * FilePath string on to the public Action fields. Init is guarded by _isInit, so repeated calls
 * reach the native init at most once until UnInit runs.
 */
using System;
using System.Runtime.InteropServices;
using elvezo.Helper;

namespace elvezo.Permission
{
    public partial class Permission
    {
        /// <summary>
        /// Native entry points are bound by name in libPermissionX.dylib with the Cdecl convention;
        /// a missing export fails on the first call to that method, not at load time.
        /// </summary>
        [DllImport("libPermissionX.dylib", EntryPoint = "init", CallingConvention = CallingConvention.Cdecl)]
        static extern void init();
        
        [DllImport("libPermissionX.dylib", EntryPoint = "unInit", CallingConvention = CallingConvention.Cdecl)]
        static extern void unInit();
        
        /// <summary>
        /// Registers a managed function pointer with native code, so the delegate passed in must
        /// stay reachable for as long as native code may call it.
        /// </summary>
        [DllImport("libPermissionX.dylib", EntryPoint = "setURLEventCallback", CallingConvention = CallingConvention.Cdecl)]
        static extern void setURLEventCallback(URLEventCallback callback);

        /// <summary>
        /// Native code calls this back with a ClipboardData passed by value; only its FilePath
        /// buffer carries the payload.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private delegate void URLEventCallback(ClipboardData result);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern bool checkAccessibility(bool prompt);
        
        /// <summary>
        /// LPStr marshals targetIp as a null-terminated single-byte string for the length of the
        /// call.
        /// </summary>
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern bool checkLocalNetworkPermission([MarshalAs(UnmanagedType.LPStr)] string targetIp, int targetPort, bool forcePrompt);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern void checkAutomation(int bundleId, int appId, bool isPPro);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern void bringProgramToFront(int iApplication);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern void bringProgramToForeground(CallParam parm);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int isProgramRunning(int iApplication, bool silent);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int callReaper(CallParam param);
        
        /// <summary>
        /// Unlike callReaper, the native side also gets a function pointer it can use to report
        /// results later through the callback.
        /// </summary>
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int callReaperWithCallback(CallParam param, SpotCallback callback);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int callSKI(CallParam param);

        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int callSKIWithCallback(CallParam param, SpotCallback callback);

        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int callLogic(CallParam param);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int callProTools(CallParam param);
        
        /// <summary>
        /// Takes a SpotPProCallback, whose int result differs from the ClipboardData result of
        /// SpotCallback used by callPProWithCallback.
        /// </summary>
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int callPPro(CallParam param, SpotPProCallback callback);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int callPProWithCallback(CallParam param, SpotCallback callback);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetFile(ClipboardData param);
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int PushFile();
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ClearClipboard();
        
        /// <summary>
        /// The struct comes back by value, so the returned string is copied out of its fixed
        /// buffer.
        /// </summary>
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern ClipboardData getCommentsFromFile(CallParam param);

        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern ClipboardData getAppFilePicker();
        
        [DllImport("libPermissionX.dylib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int getKeyState(int keyCode);
        
        /// <summary>
        /// Returns whatever path the native picker writes into the ClipboardData buffer.
        /// </summary>
        public static string GetAppFilePath()
        {
            return getAppFilePicker().FilePath;
        }
        
        /// <summary>
        /// Wraps the path in a ClipboardData; paths of 1024 characters or more are cut to fit the
        /// fixed buffer. The native int result is discarded.
        /// </summary>
        public static void SetClipboardFile(string filePath)
        {
            SetFile(new ClipboardData {FilePath = filePath });
        }
        
        public static void PushClipboardFile()
        {
            PushFile();
        }
        
        /// <summary>
        /// The native status code is discarded here, as it is in SetClipboardFile and
        /// PushClipboardFile.
        /// </summary>
        public static void ClearCliboardFile()
        {
            ClearClipboard();
        }
        
        /// <summary>
        /// Any positive native value counts as pressed, and zero or negative as not. For example, 1
        /// gives true and 0 or -1 gives false.
        /// </summary>
        public static bool GetKeyStateForMac(int keyCode)
        {
            var result = getKeyState(keyCode);
            return result > 0;
        }
        
        /// <summary>
        /// A static field keeps this delegate alive for the lifetime of the class. A delegate made
        /// inline at the call could be garbage-collected while native code still holds its pointer.
        /// </summary>
        static URLEventCallback _urlEventCallback = new URLEventCallback(_URLEventCallback);
        
        /// <summary>
        /// Does nothing when no handler is set, so native URL events raised before URLEventAction
        /// is assigned are dropped.
        /// </summary>
        static void _URLEventCallback(ClipboardData result)
        {
            if (URLEventAction != null)
                URLEventAction(result.FilePath.ToString());
        }
        
        public static Action<string> URLEventAction = null;
        
        /// <summary>
        /// Tracks whether the native init has run. Init and UnInit read and set it, so the native
        /// pair is not called twice in a row.
        /// </summary>
        static bool _isInit = false;
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private delegate void SpotCallback(int cmdNo, ClipboardData result);

        /// <summary>
        /// Bound once and passed to callReaperWithCallback. cmdNum is not forwarded, so the handler
        /// gets only the string.
        /// </summary>
        static SpotCallback _spotReaperCallback = new SpotCallback(_SpotReaperCallback);
        static void _SpotReaperCallback(int cmdNum, ClipboardData result)
        {
            if (ReaperAnswerAction != null)
                ReaperAnswerAction(result.FilePath.ToString());
        }
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private delegate void SpotPProCallback(int cmdNo, int result);
        /// <summary>
        /// Passed to callPPro. Its body is empty, so values sent through this pointer reach no
        /// managed handler.
        /// </summary>
        static SpotPProCallback _spotPProCallback2 = new SpotPProCallback(_SpotPProCallback2);
        static void _SpotPProCallback2(int cmdNum, int result)
        {
        }
        /// <summary>
        /// Passed to callPProWithCallback, and forwards the string result to PProAnswerAction.
        /// </summary>
        static SpotCallback _spotPProCallback = new SpotCallback(_SpotPProCallback);
        static void _SpotPProCallback(int cmdNum, ClipboardData result)
        {
            if (PProAnswerAction != null)
                PProAnswerAction(result.FilePath.ToString());
        }
        
        /// <summary>
        /// Passed to callSKIWithCallback, and forwards the string result to SKIAnswerAction.
        /// </summary>
        static SpotCallback _spotSKICallback = new SpotCallback(_SpotSKICallback);
        static void _SpotSKICallback(int cmdNum, ClipboardData result)
        {
            if (SKIAnswerAction != null)
                SKIAnswerAction(result.FilePath.ToString());
        }

        
        /// <summary>
        /// Sets _isInit even when init was skipped, so calling Init twice in a row calls the native
        /// init once.
        /// </summary>
        public static void Init()
        {
            if (!_isInit)
                init();
            _isInit = true;
        }
        /// <summary>
        /// Only calls the native unInit after a matching Init, and resets the flag so a later Init
        /// runs the native init again.
        /// </summary>
        public static void UnInit()
        {
            if (_isInit)
                unInit();
            _isInit = false;
        }
        /// <summary>
        /// Must run before native URL events can reach URLEventAction. It does not call Init
        /// itself.
        /// </summary>
        public static void SetURLEventCallback()
        {
            setURLEventCallback(_urlEventCallback);
        }
        /// <summary>
        /// The path travels in Command1 with all other fields left at their defaults, and the
        /// native result is read back from the FilePath buffer.
        /// </summary>
        public static string GetCommentsFromFile(string filePath)
        {
            CallParam param = new CallParam();
            param.Command1 = filePath;
            return getCommentsFromFile(param).FilePath;
        }
        
        /// <summary>
        /// Unlike the PPro, SKI and Reaper wrappers, this does not call Init first. str, stp and
        /// the offsets are copied unchanged, and playNum goes into the playListNum field.
        /// </summary>
        public static int CallLogic(int msgId, string filePath, string channelDesc, int str, int stp, int trackOffset, int syncOffset, int playNum)
        {
            Utils.DeepLogWrite("Call Logic:" + channelDesc + ":" + trackOffset + ":" + syncOffset);

            Utils.DeepLogWrite("01"); 

            CallParam param = new CallParam 
            {
                MsgId = msgId,
                Command1 = filePath, 
                Command2 = channelDesc, 
                str = str, 
                stp = stp,
                trackOffset = trackOffset,
                syncOffset = syncOffset,
                playListNum = playNum
            };
            Utils.DeepLogWrite("02:" + param.Command1);
            Utils.DeepLogWrite("Call Logic Params ALL:" + param.ToString());

            // The native int is returned as is, and the log entry after it marks that the native
            // call returned.
            int returnValue = callLogic(param);
            Utils.DeepLogWrite("03");
            return returnValue;
        }

        /// <summary>
        /// Builds the same CallParam as CallLogic, without logging and without calling Init.
        /// </summary>
        public static int CallProTools(int msgId, string filePath, string channelDesc, int str, int stp, int trackOffset, int syncOffset, int playNum)
        {
            return callProTools(new CallParam {
                MsgId = msgId, 
                Command1 = filePath, 
                Command2 = channelDesc, 
                str = str, 
                stp = stp,
                trackOffset = trackOffset,
                syncOffset = syncOffset,
                playListNum = playNum
            });
        }

        /// <summary>
        /// Calls Init first, so the first PPro call also sets up the native library. header1 to
        /// header3 fill Command1 to Command3, and cmdNum goes into playListNum. For example, cmdNum
        /// 5 is sent as playListNum 5.
        /// </summary>
        public static int CallPPro(int msgId, string header1, string header2, string header3, int cmdNum)
        {
            Init();
            return callPPro(new CallParam {MsgId = msgId, Command1 = header1, Command2 = header2, Command3 = header3, playListNum = cmdNum}, _spotPProCallback2);
        }
        /// <summary>
        /// Results arrive later through _spotPProCallback and PProAnswerAction; the return value is
        /// only the native status.
        /// </summary>
        public static int CallPProWithCallback(int msgId, string fullCommand, int cmdNum)
        {
            Init();
            return callPProWithCallback(new CallParam {MsgId = msgId, Command1 = fullCommand, playListNum = cmdNum}, _spotPProCallback);
        }
        /// <summary>
        /// Sends only MsgId and Command1, so the strings go as empty buffers and the ints as zero.
        /// </summary>
        public static int CallSKI(int msgId, string fullCommand)
        {
            Init();
            return callSKI(new CallParam {MsgId = msgId, Command1 = fullCommand});
        }
        public static int CallSKIWithCallback(int msgId, string fullCommand)
        {
            Init();
            return callSKIWithCallback(new CallParam {MsgId = msgId, Command1 = fullCommand}, _spotSKICallback);
        }
        public static int CallReaper(int msgId, string fullCommand)
        {
            Init();
            return callReaper(new CallParam {MsgId = msgId, Command1 = fullCommand});
        }

        /// <summary>
        /// Set ReaperAnswerAction before calling if the callback result is needed; otherwise the
        /// callback drops it.
        /// </summary>
        public static int CallReaperWithCallback(int msgId, string fullCommand)
        {
            Init();
            return callReaperWithCallback(new CallParam {MsgId = msgId, Command1 = fullCommand}, _spotReaperCallback);
        }
        /// <summary>
        /// Returns the native int unchanged; its meaning is defined by the native library.
        /// </summary>
        public static int IsProgramRunning(int iApplication, bool silent)
        {
            return isProgramRunning(iApplication, silent);
        }
        public static bool CheckAccessibility(bool prompt)
        {
            return checkAccessibility(prompt);
        }
        /// <summary>
        /// forcePrompt defaults to true, so callers that omit it ask the native side to prompt.
        /// </summary>
        public static bool CheckLocalNetworkPermission(string targetIp, int targetPort, bool forcePrompt = true)
        {
            return checkLocalNetworkPermission(targetIp, targetPort, forcePrompt);
        }
        /// <summary>
        /// This overload names the program by a numeric id and uses bringProgramToFront.
        /// </summary>
        public static void BringToFront(int iAppId)
        {
            bringProgramToFront(iAppId);
        }
        /// <summary>
        /// This overload names the program by path and uses bringProgramToForeground, passing the
        /// path in Command1 with every other CallParam field at its default.
        /// </summary>
        public static void BringToFront(string appPath)
        {
            bringProgramToForeground(new CallParam { Command1 = appPath });
        }
        
        public static void CheckAutomation(int bundleId, int appId, bool isPPro)
        {
            checkAutomation(bundleId, appId, isPPro);
        }
        
        /// <summary>
        /// Public handlers, null until assigned. Each is checked for null before every callback
        /// invocation, so unset handlers drop results.
        /// </summary>
        public static Action<string> ReaperAnswerAction = null;
        public static Action<string> PProAnswerAction = null;
        public static Action<string> SKIAnswerAction = null;
    }

    /// <summary>
    /// Values are set explicitly, so each name keeps its integer code even if the members are
    /// reordered.
    /// </summary>
    public enum ReaperResponse: int
    {
        RPI_PLG_STARTED = 0,
        RPI_PRJ_ADDED = 1,
        RPI_PRJ_REMOVED = 2,
        RPI_PRJ_ACTIVATED = 3,
        RPI_PRJ_DEACTIVATED = 4,
        RPI_PLG_STOPPED = 5,
        RPI_PRG_EXIT = 6
    }

    /// <summary>
    /// With no StructLayout attribute, fields are marshalled in declaration order with the default
    /// ANSI char set. The native side therefore sees syncOffset before trackOffset, whatever order
    /// the object initializers use.
    /// </summary>
    internal struct CallParam
    {
        [MarshalAs(UnmanagedType.I4)]
        public int MsgId;
        /// <summary>
        /// Each command is an inline buffer of SizeConst characters, so the struct size does not
        /// depend on string length. Longer strings are cut to fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string Command1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string Command2;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string Command3;

        [MarshalAs(UnmanagedType.I4)]
        public int str;
        [MarshalAs(UnmanagedType.I4)]
        public int stp;
        [MarshalAs(UnmanagedType.I4)]
        public int syncOffset;
        [MarshalAs(UnmanagedType.I4)]
        public int trackOffset;
        [MarshalAs(UnmanagedType.I4)]
        public int playListNum;
    }
    /// <summary>
    /// A single fixed-size string buffer, used both for clipboard paths and as the carrier of every
    /// string result from native calls and callbacks.
    /// </summary>
    internal struct ClipboardData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string FilePath;
    }
}
