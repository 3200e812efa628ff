/*
 * Stand-in for the macOS system frameworks that the app (006_elvezo) calls by absolute path
 * (/System/Library/Frameworks/<X>.framework/<X>): CoreMIDI, CoreFoundation, CoreAudio and AppKit.
 * On other systems MacFrameworks.Register (MacFrameworks.cs) points those names at this library.
 * It has exactly the entry points the app imports, with the signatures its DllImports declare:
 * - CoreMIDI: there is no MIDI server, so there are no MIDI sources; creating a client or port,
 *   connecting, disconnecting, disposing and reading a property fail with kMIDIServerStartErr.
 * - CoreFoundation: strings are real (a copy of the C string, handed back within the buffer size,
 *   freed by CFRelease).
 * - CoreAudio: no audio hardware service, so no property listener is added.
 * - AppKit: NSBeep makes no sound.
 * Built by MacFrameworks.csproj with gcc into libMacFrameworks.so.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* ---- CoreFoundation ---- */

/* A CFStringRef is a heap copy of the bytes it was created from (NUL-terminated). */
void *CFStringCreateWithCString(void *alloc, const char *cStr, uint32_t encoding)
{
    (void)alloc;
    (void)encoding;
    if (cStr == NULL)
        return NULL;
    size_t size = strlen(cStr) + 1;
    char *copy = malloc(size);
    if (copy != NULL)
        memcpy(copy, cStr, size);
    return copy;
}

/* Copies the string and its terminator into buffer; returns 0 (false) when it does not fit. */
int CFStringGetCString(void *theString, char *buffer, int64_t bufferSize, uint32_t encoding)
{
    (void)encoding;
    if (theString == NULL || buffer == NULL)
        return 0;
    size_t size = strlen((const char *)theString) + 1;
    if (bufferSize <= 0 || size > (uint64_t)bufferSize)
        return 0;
    memcpy(buffer, theString, size);
    return 1;
}

void CFRelease(void *cf)
{
    free(cf);
}

/* ---- CoreMIDI ---- */

#define kMIDIServerStartErr (-10839)

int MIDIGetNumberOfSources(void)
{
    return 0;
}

void *MIDIGetSource(int sourceIndex0)
{
    (void)sourceIndex0;
    return NULL;
}

int MIDIClientCreate(void *name, void *notifyProc, void *notifyRefCon, intptr_t *outClient)
{
    (void)name;
    (void)notifyProc;
    (void)notifyRefCon;
    if (outClient != NULL)
        *outClient = 0;
    return kMIDIServerStartErr;
}

int MIDIClientDispose(void *client)
{
    (void)client;
    return kMIDIServerStartErr;
}

int MIDIInputPortCreate(void *client, void *portName, void *readProc, void *refCon, intptr_t *outPort)
{
    (void)client;
    (void)portName;
    (void)readProc;
    (void)refCon;
    if (outPort != NULL)
        *outPort = 0;
    return kMIDIServerStartErr;
}

int MIDIPortDispose(void *port)
{
    (void)port;
    return kMIDIServerStartErr;
}

int MIDIPortConnectSource(void *port, void *source, void *connRefCon)
{
    (void)port;
    (void)source;
    (void)connRefCon;
    return kMIDIServerStartErr;
}

int MIDIPortDisconnectSource(void *port, void *source)
{
    (void)port;
    (void)source;
    return kMIDIServerStartErr;
}

int MIDIObjectGetStringProperty(void *obj, void *propertyID, void **str)
{
    (void)obj;
    (void)propertyID;
    if (str != NULL)
        *str = NULL;
    return kMIDIServerStartErr;
}

/* ---- CoreAudio ---- */

#define kAudioHardwareNotRunningError 0x73746F70 /* 'stop' */

typedef struct
{
    uint32_t mSelector;
    uint32_t mScope;
    uint32_t mElement;
} AudioObjectPropertyAddress;

int AudioObjectAddPropertyListener(uint32_t inObjectID, const AudioObjectPropertyAddress *inAddress,
                                   void *inListener, void *inClientData)
{
    (void)inObjectID;
    (void)inAddress;
    (void)inListener;
    (void)inClientData;
    return kAudioHardwareNotRunningError;
}

/* ---- AppKit ---- */

void NSBeep(void)
{
}
