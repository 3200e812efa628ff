/*
 * Stand-in for libBass_VST3.dylib, the native VST3 host bridge that 006's VSTPlugin class (elvezo)
 * calls to load VST3 plug-ins as DSP on BASS mixer channels, show their editors, read and set
 * parameters and store or recall presets.
 * No VST3 host is here and no plug-in code is run: a scanned bundle (an existing .vst3 folder)
 * opens as an effect that passes the sound through unchanged. It is set on the channel as a BASS
 * DSP through libbass.dylib beside this library (stubs/Bass), so an unknown channel fails there
 * with BASS_ERROR_HANDLE. Each open plug-in keeps its bypass state and the parameter values the
 * caller sets (it declares none of its own, so it has as many as the highest index set);
 * StorePreset writes the values with the bundle's path to the preset file, RecallPreset reads them
 * back into a plug-in of the same bundle. Editors show no window: only their shown state is kept.
 * Built by stubs/BassVST/BassVST.csproj with gcc into libBass_VST3.dylib
 * (dlopen does not mind the extension).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

typedef void (*PluginEditorClosedCallback)(int x, int y, int isClosed);
typedef void (*DSPPROC)(unsigned int h, unsigned int chan, void *buf, unsigned int len, void *user);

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

#define MAXPLUGINS 256
#define MAXPARAMS 256

typedef struct
{
    int handle, channel, bypass, editorShown, paramCount;
    unsigned int dsp;
    char bundle[4096];
    float params[MAXPARAMS];
} Plugin;

static Plugin plugins[MAXPLUGINS];
static int serial;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* An entry point of libbass.dylib, the BASS stand-in the app has loaded from the same folder. */
static void *bass(const char *name)
{
    static void *lib;
    if (!lib)
    {
        Dl_info info;
        char path[4096] = "";
        if (dladdr((void *)bass, &info) && info.dli_fname)
            strncpy(path, info.dli_fname, sizeof path - 32);
        char *slash = strrchr(path, '/');
        strcpy(slash ? slash + 1 : path, "libbass.dylib");
        lib = dlopen(path, RTLD_NOW);
    }
    return lib ? dlsym(lib, name) : NULL;
}

/* The effect's processing: the sound passes through unchanged. */
static void pass_through(unsigned int h, unsigned int chan, void *buf, unsigned int len, void *user)
{
    (void)h; (void)chan; (void)buf; (void)len; (void)user;
}

/* The open plug-in of a handle (the lock is held), or NULL. */
static Plugin *find(int vstHandle)
{
    Plugin *p = &plugins[(unsigned int)vstHandle % MAXPLUGINS];
    return vstHandle > 0 && p->handle == vstHandle ? p : NULL;
}

static int open_plugin(int chHandle, const char *dllFile, int priority, int isShow)
{
    struct stat st;
    if (dllFile == NULL || stat(dllFile, &st) != 0 || !S_ISDIR(st.st_mode))
        return 0;
    unsigned int (*set_dsp)(unsigned int, DSPPROC, void *, int) = bass("BASS_ChannelSetDSP");
    if (set_dsp == NULL)
        return 0;
    pthread_mutex_lock(&lock);
    int slot = 0;
    while (slot < MAXPLUGINS && plugins[slot].handle != 0)
        slot++;
    int handle = 0;
    if (slot < MAXPLUGINS)
    {
        unsigned int dsp = set_dsp((unsigned int)chHandle, pass_through, NULL, priority);
        if (dsp != 0)
        {
            serial = (serial + 1) % 0x7FFFFF;
            handle = (serial + 1) * MAXPLUGINS + slot;
            Plugin *p = &plugins[slot];
            memset(p, 0, sizeof(*p));
            p->handle = handle;
            p->channel = chHandle;
            p->dsp = dsp;
            p->editorShown = isShow;
            snprintf(p->bundle, sizeof p->bundle, "%s", dllFile);
        }
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int BASS_VST3_ChannelSetDSP(int chHandle, const char *dllFile, int flags, int priority,
                            int isShow, int x, int y, PluginEditorClosedCallback callback, const char *title)
{
    (void)flags; (void)x; (void)y; (void)callback; (void)title;
    return open_plugin(chHandle, dllFile, priority, isShow);
}

/* The bundle opens as one effect, whichever of its classes pluginID names; pluginList is left as given. */
int BASS_VST3_ChannelSetDSPEx(int chHandle, const char *dllFile, unsigned int flags, int priority,
                              void *pluginList, int pluginListSize, int pluginID, int isShow, int x, int y,
                              PluginEditorClosedCallback callback, const char *title)
{
    (void)flags; (void)pluginList; (void)pluginListSize; (void)pluginID; (void)x; (void)y; (void)callback; (void)title;
    return open_plugin(chHandle, dllFile, priority, isShow);
}

int BASS_VST3_ChannelRemoveDSP(int chHandle, int vstHandle)
{
    int (*remove_dsp)(unsigned int, unsigned int) = bass("BASS_ChannelRemoveDSP");
    pthread_mutex_lock(&lock);
    Plugin *p = find(vstHandle);
    int ok = p != NULL && p->channel == chHandle;
    if (ok)
    {
        /* The channel may be gone already (a rebuilt mixer); the plug-in is freed all the same. */
        if (remove_dsp != NULL)
            remove_dsp((unsigned int)p->channel, p->dsp);
        p->handle = 0;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The preset file: the bundle's path and one line per parameter value. */
int BASS_VST3_StorePreset(const char *presetPath, int uid, int vstHandle)
{
    (void)uid;
    pthread_mutex_lock(&lock);
    Plugin *p = find(vstHandle);
    FILE *f = p != NULL && presetPath != NULL ? fopen(presetPath, "w") : NULL;
    if (f != NULL)
    {
        fprintf(f, "bundle=%s\n", p->bundle);
        for (int i = 0; i < p->paramCount; i++)
            fprintf(f, "param=%.9g\n", p->params[i]);
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
    return f != NULL;
}

/* Reads a preset of the same bundle back into the plug-in; a preset of another bundle is refused. */
int BASS_VST3_RecallPreset(const char *presetPath, int vstHandle)
{
    pthread_mutex_lock(&lock);
    Plugin *p = find(vstHandle);
    FILE *f = p != NULL && presetPath != NULL ? fopen(presetPath, "r") : NULL;
    int ok = 0;
    if (f != NULL)
    {
        char line[4200];
        int count = 0;
        float values[MAXPARAMS];
        while (fgets(line, sizeof line, f) != NULL)
        {
            line[strcspn(line, "\r\n")] = 0;
            if (strncmp(line, "bundle=", 7) == 0)
                ok = strcmp(line + 7, p->bundle) == 0;
            else if (strncmp(line, "param=", 6) == 0 && count < MAXPARAMS)
                sscanf(line + 6, "%f", &values[count++]);
        }
        fclose(f);
        if (ok)
        {
            p->paramCount = count;
            memcpy(p->params, values, count * sizeof(float));
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int BASS_VST3_GetParamCount(int vstHandle)
{
    pthread_mutex_lock(&lock);
    Plugin *p = find(vstHandle);
    int count = p != NULL ? p->paramCount : 0;
    pthread_mutex_unlock(&lock);
    return count;
}

float BASS_VST3_GetParam(int vstHandle, int paramIndex)
{
    pthread_mutex_lock(&lock);
    Plugin *p = find(vstHandle);
    float value = p != NULL && paramIndex >= 0 && paramIndex < p->paramCount ? p->params[paramIndex] : 0.0f;
    pthread_mutex_unlock(&lock);
    return value;
}

int BASS_VST3_SetParam(int vstHandle, int paramIndex, float value)
{
    pthread_mutex_lock(&lock);
    Plugin *p = find(vstHandle);
    int ok = p != NULL && paramIndex >= 0 && paramIndex < MAXPARAMS;
    if (ok)
    {
        for (int i = p->paramCount; i < paramIndex; i++)
            p->params[i] = 0.0f;
        p->params[paramIndex] = value;
        if (paramIndex >= p->paramCount)
            p->paramCount = paramIndex + 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int BASS_VST3_SetBypass(int vstHandle, int state)
{
    pthread_mutex_lock(&lock);
    Plugin *p = find(vstHandle);
    if (p != NULL)
        p->bypass = state != 0;
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int BASS_VST3_GetBypass(int vstHandle)
{
    pthread_mutex_lock(&lock);
    Plugin *p = find(vstHandle);
    int bypass = p != NULL && p->bypass;
    pthread_mutex_unlock(&lock);
    return bypass;
}

void BASS_VST3_ShowEditor(int vstHandle, int isShow, int x, int y, PluginEditorClosedCallback callback, const char *title)
{
    (void)x; (void)y; (void)callback; (void)title;
    pthread_mutex_lock(&lock);
    Plugin *p = find(vstHandle);
    if (p != NULL)
        p->editorShown = isShow != 0;
    pthread_mutex_unlock(&lock);
}

void BASS_VST3_ShowHideEditor(int vstHandle, int isShow)
{
    BASS_VST3_ShowEditor(vstHandle, isShow, 0, 0, NULL, NULL);
}

void BASS_VST3_GetParamInfo(int vstHandle, int paramIndex, ParameterInfo *info)
{
    (void)vstHandle;
    if (info == NULL)
        return;
    memset(info, 0, sizeof(*info));
    info->id = paramIndex;
}
