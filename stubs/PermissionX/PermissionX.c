/*
 * Stand-in for libPermissionX.dylib, the macOS native library that 007_elvezoPermission
 * (elvezo.Permission.Permission) calls: accessibility, local-network and automation permission,
 * sending files to DAWs (Reaper, Pro Tools, Logic, Premiere, SKI), bringing programs to the front,
 * the file clipboard, key state and URL events.
 * It has the entry points the wrapper imports and answers plainly: every permission is in place,
 * no DAW or other program is running, nothing is sent, no key is pressed and no URL event comes.
 * The file clipboard keeps the path it is given until it is cleared.
 * Built by 007's project with gcc into libPermissionX.dylib (dlopen does not mind the extension).
 */
#include <string.h>

#define TEXT_SIZE 1024

/* Same layout as the wrapper's CallParam (sequential, ANSI strings in fixed buffers). */
typedef struct
{
    int MsgId;
    char Command1[TEXT_SIZE];
    char Command2[TEXT_SIZE];
    char Command3[TEXT_SIZE];
    int str;
    int stp;
    int syncOffset;
    int trackOffset;
    int playListNum;
} CallParam;

/* Same layout as the wrapper's ClipboardData. */
typedef struct
{
    char FilePath[TEXT_SIZE];
} ClipboardData;

typedef void (*URLEventCallback)(ClipboardData result);
typedef void (*SpotCallback)(int cmdNo, ClipboardData result);
typedef void (*SpotPProCallback)(int cmdNo, int result);

static URLEventCallback url_event_callback = 0;
static ClipboardData clipboard_file;

void init(void)
{
}

void unInit(void)
{
    url_event_callback = 0;
}

void setURLEventCallback(URLEventCallback callback)
{
    url_event_callback = callback;
}

/* The wrapper marshals bool as a 4-byte int. */
int checkAccessibility(int prompt)
{
    (void)prompt;
    return 1;
}

int checkLocalNetworkPermission(const char *targetIp, int targetPort, int forcePrompt)
{
    (void)targetIp;
    (void)targetPort;
    (void)forcePrompt;
    return 1;
}

void checkAutomation(int bundleId, int appId, int isPPro)
{
    (void)bundleId;
    (void)appId;
    (void)isPPro;
}

void bringProgramToFront(int iApplication)
{
    (void)iApplication;
}

void bringProgramToForeground(CallParam parm)
{
    (void)parm;
}

int isProgramRunning(int iApplication, int silent)
{
    (void)iApplication;
    (void)silent;
    return 0;
}

int callReaper(CallParam param)
{
    (void)param;
    return 0;
}

int callReaperWithCallback(CallParam param, SpotCallback callback)
{
    (void)param;
    (void)callback;
    return 0;
}

int callSKI(CallParam param)
{
    (void)param;
    return 0;
}

int callSKIWithCallback(CallParam param, SpotCallback callback)
{
    (void)param;
    (void)callback;
    return 0;
}

int callLogic(CallParam param)
{
    (void)param;
    return 0;
}

int callProTools(CallParam param)
{
    (void)param;
    return 0;
}

int callPPro(CallParam param, SpotPProCallback callback)
{
    (void)param;
    (void)callback;
    return 0;
}

int callPProWithCallback(CallParam param, SpotCallback callback)
{
    (void)param;
    (void)callback;
    return 0;
}

int SetFile(ClipboardData param)
{
    memcpy(clipboard_file.FilePath, param.FilePath, TEXT_SIZE);
    clipboard_file.FilePath[TEXT_SIZE - 1] = '\0';
    return 0;
}

int PushFile(void)
{
    return clipboard_file.FilePath[0] != '\0' ? 0 : -1;
}

int ClearClipboard(void)
{
    memset(clipboard_file.FilePath, 0, TEXT_SIZE);
    return 0;
}

ClipboardData getCommentsFromFile(CallParam param)
{
    ClipboardData result;
    (void)param;
    memset(result.FilePath, 0, TEXT_SIZE);
    return result;
}

ClipboardData getAppFilePicker(void)
{
    ClipboardData result;
    memset(result.FilePath, 0, TEXT_SIZE);
    return result;
}

int getKeyState(int keyCode)
{
    (void)keyCode;
    return 0;
}
