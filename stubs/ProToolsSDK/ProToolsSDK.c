/*
 * Stand-in for libProToolsSDK.dylib, the native bridge that 006's ProToolsSDK class (elvezo) calls
 * to reach a running Pro Tools (DAW host) for spotting audio: session info, tracks, clip list,
 * edit-mode options, import, clip creation and spotting.
 * No Pro Tools host is here, so the bridge answers as one with no connection: every call fails
 * (returns 0), writes nothing into the caller's buffers, and GetLastError tells why.
 * Built by stubs/ProToolsSDK/ProToolsSDK.csproj with gcc into libProToolsSDK.dylib
 * (dlopen does not mind the extension).
 */
#include <stdio.h>
#include <string.h>

static const char *last_error = "Pro Tools is not running (no host connection)";

static int fail(char *buffer, int size)
{
    if (buffer != NULL && size > 0)
        buffer[0] = '\0';
    return 0;
}

int InitPTSDK(void) { return 0; }
int RegisterPTConnection(void) { return 0; }
int GetPTVersion(char *resp, int buffer_size) { return fail(resp, buffer_size); }
int GetPTSessionPath(char *resp, int buffer_size) { return fail(resp, buffer_size); }
int GetPTSessionName(char *resp, int buffer_size) { return fail(resp, buffer_size); }
int GetCurrentTimelinePosition(char *position_samples, int buffer_size) { return fail(position_samples, buffer_size); }
int GetAllTracks(char *track_list_json, int buffer_size) { return fail(track_list_json, buffer_size); }
int GetSelectedTracks(char *track_names, int buffer_size) { return fail(track_names, buffer_size); }
int GetImplicitlySelectedTracks(char *track_names, int buffer_size) { return fail(track_names, buffer_size); }
int GetEditModeOptions(char *json_buffer, int buffer_size) { return fail(json_buffer, buffer_size); }
int SetEditModeOptions(const char *json_str) { (void)json_str; return 0; }

int CreateTrack(const char *track_name, int channel_count, char *result_name, int buffer_size)
{
    (void)track_name; (void)channel_count;
    return fail(result_name, buffer_size);
}

int GetClipListString(char *clip_list_buffer, int buffer_size) { return fail(clip_list_buffer, buffer_size); }

int SpotClipsByIDString(const char *clip_ids, const char *track_name, long long location_samples, char *chn_format)
{
    (void)clip_ids; (void)track_name; (void)location_samples; (void)chn_format;
    return 0;
}

int ImportAudio(const char *filepath, long long location_samples, char *fileid, char *clipid)
{
    (void)filepath; (void)location_samples;
    if (fileid != NULL) fileid[0] = '\0';
    if (clipid != NULL) clipid[0] = '\0';
    return 0;
}

int CreateAudioClips(const char *clipname, const char *fileid, long long src_start, long long src_end,
                     long long start, long long end, long long sync_point, int channels,
                     char *clipid, char *chn_format)
{
    (void)clipname; (void)fileid; (void)src_start; (void)src_end; (void)start; (void)end;
    (void)sync_point; (void)channels; (void)chn_format;
    if (clipid != NULL) clipid[0] = '\0';
    return 0;
}

int GetLastError(char *error_buffer, int buffer_size)
{
    if (error_buffer == NULL || buffer_size <= 0)
        return 0;
    snprintf(error_buffer, (size_t)buffer_size, "%s", last_error);
    return (int)strlen(error_buffer);
}
