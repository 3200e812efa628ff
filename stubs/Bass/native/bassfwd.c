/* Stand-in for the BASS add-on libraries libbassmix.dylib, libbass_fx.dylib, libbassenc.dylib and
 * libbassmidi.dylib (un4seen): this one file, copied under each of those names, forwards the entry
 * points the app's own P/Invoke classes call to libbass.dylib beside it (bassstub.c), so that all of
 * them share one set of handles. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

typedef uint32_t DWORD;
typedef uint64_t QWORD;
typedef int BOOL;

static void *sym(const char *name)
{
    static void *lib;
    if (!lib) {
        Dl_info i; char path[4096] = "";
        if (dladdr((void *)sym, &i) && i.dli_fname) strncpy(path, i.dli_fname, sizeof path - 32);
        char *slash = strrchr(path, '/');
        strcpy(slash ? slash + 1 : path, "libbass.dylib");
        lib = dlopen(path, RTLD_NOW);
    }
    return lib ? dlsym(lib, name) : NULL;
}
#define FWD(ret, name, params, args) \
    __attribute__((visibility("default"))) ret name params { static ret (*f) params; if (!f) f = (ret (*) params)sym(#name); return f args; }

FWD(DWORD, BASS_Mixer_GetVersion, (void), ())
FWD(DWORD, BASS_Mixer_StreamCreate, (DWORD freq, DWORD chans, DWORD flags), (freq, chans, flags))
FWD(BOOL, BASS_Mixer_StreamAddChannel, (DWORD mixer, DWORD h, DWORD flags), (mixer, h, flags))
FWD(BOOL, BASS_Mixer_ChannelRemove, (DWORD h), (h))
FWD(BOOL, BASS_Mixer_ChannelSetPosition, (DWORD h, QWORD pos, DWORD mode), (h, pos, mode))
FWD(QWORD, BASS_Mixer_ChannelGetPosition, (DWORD h, DWORD mode), (h, mode))
FWD(BOOL, BASS_Mixer_ChannelPlay, (DWORD h), (h))
FWD(BOOL, BASS_Mixer_ChannelSetMatrix, (DWORD h, const float *m), (h, m))
FWD(BOOL, BASS_Mixer_ChannelGetLevelEx, (DWORD h, float *levels, float length, DWORD flags), (h, levels, length, flags))
FWD(DWORD, BASS_FX_TempoCreate, (DWORD h, DWORD flags), (h, flags))
FWD(DWORD, BASS_FX_ReverseCreate, (DWORD h, float block, DWORD flags), (h, block, flags))
FWD(DWORD, BASS_Encode_Start, (DWORD h, const char *cmd, DWORD flags, void *proc, void *user), (h, cmd, flags, proc, user))
FWD(BOOL, BASS_Encode_Stop, (DWORD h), (h))
