/*
 * Stand-in for libBass_VST3.dylib, the native VST3 host bridge that 006's VSTPlugin class (elvezo)
 * calls to load VST3 plug-ins as DSP on BASS mixer channels, show their editors, read and set
 * parameters and store or recall presets.
 * No VST3 host is here, so the bridge answers as one that can load no plug-in: setting a plug-in on
 * a channel gives handle 0 (the caller logs that the plug-in failed to load), and every call on a
 * handle fails: no parameters, no bypass state, no presets, no editor.
 * Built by stubs/BassVST/BassVST.csproj with gcc into libBass_VST3.dylib
 * (dlopen does not mind the extension).
 */
#include <string.h>

typedef void (*PluginEditorClosedCallback)(int x, int y, int isClosed);

/* Same layout as 006's ParameterInfo (sequential, ANSI strings in fixed buffers). */
typedef struct
{
    int id;
    char title[128];
    char units[128];
    int stepCount;
    double defaultNormalizedValue;
    int flags;
} ParameterInfo;

int BASS_VST3_ChannelSetDSP(int chHandle, const char *dllFile, int flags, int priority, int numChannels,
                            int isShow, int x, int y, PluginEditorClosedCallback callback, const char *title)
{
    (void)chHandle; (void)dllFile; (void)flags; (void)priority; (void)numChannels;
    (void)isShow; (void)x; (void)y; (void)callback; (void)title;
    return 0;
}

int BASS_VST3_ChannelSetDSPEx(int chHandle, const char *dllFile, unsigned int flags, int priority, int numChannels,
                              void *pluginList, int pluginListSize, int pluginID, int isShow, int x, int y,
                              PluginEditorClosedCallback callback, const char *title)
{
    (void)chHandle; (void)dllFile; (void)flags; (void)priority; (void)numChannels; (void)pluginList;
    (void)pluginListSize; (void)pluginID; (void)isShow; (void)x; (void)y; (void)callback; (void)title;
    return 0;
}

int BASS_VST3_ChannelRemoveDSP(int chHandle, int vstHandle) { (void)chHandle; (void)vstHandle; return 0; }
int BASS_VST3_StorePreset(const char *presetPath, int uid, int vstHandle) { (void)presetPath; (void)uid; (void)vstHandle; return 0; }
int BASS_VST3_RecallPreset(const char *presetPath, int vstHandle) { (void)presetPath; (void)vstHandle; return 0; }
int BASS_VST3_GetParamCount(int vstHandle) { (void)vstHandle; return 0; }
float BASS_VST3_GetParam(int vstHandle, int paramIndex) { (void)vstHandle; (void)paramIndex; return 0.0f; }
int BASS_VST3_SetParam(int vstHandle, int paramIndex, float value) { (void)vstHandle; (void)paramIndex; (void)value; return 0; }
int BASS_VST3_SetBypass(int vstHandle, int state) { (void)vstHandle; (void)state; return 0; }
int BASS_VST3_GetBypass(int vstHandle) { (void)vstHandle; return 0; }
int BASS_VST3_GetChannelCount(int vstHandle) { (void)vstHandle; return 0; }

void BASS_VST3_ShowEditor(int vstHandle, int isShow, int x, int y, PluginEditorClosedCallback callback, const char *title)
{
    (void)vstHandle; (void)isShow; (void)x; (void)y; (void)callback; (void)title;
}

void BASS_VST3_ShowHideEditor(int vstHandle, int isShow) { (void)vstHandle; (void)isShow; }

void BASS_VST3_GetParamInfo(int vstHandle, int paramIndex, ParameterInfo *info)
{
    (void)vstHandle;
    if (info == NULL)
        return;
    memset(info, 0, sizeof(*info));
    info->id = paramIndex;
}
