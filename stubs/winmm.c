/*
 * Stand-in for the Windows sound device (winmm's waveOut functions), for machines without one.
 * Nothing is played aloud: a write marks its buffer done at once, and where the environment
 * variable WAVEOUT_FILE names a file, the buffer's bytes are appended to it, so a run can read
 * what was played. The structures follow the layout that WeaponAudio marshals.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define NOERROR 0
#define INVALHANDLE 5
#define INVALPARAM 11
#define BADFORMAT 32
#define UNPREPARED 34
#define DONE 1u
#define PREPARED 2u

#pragma pack(push, 2)
typedef struct
{
    uint16_t tag, channels;
    uint32_t rate, bytes;
    uint16_t align, bits, extra;
} Format;
#pragma pack(pop)

typedef struct
{
    char *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    void *next;
    uintptr_t reserved;
} Header;

typedef struct
{
    Format format;
} Device;

uint32_t waveOutOpen(Device **handle, uint32_t id, const Format *format, void *callback, void *instance, uint32_t flags)
{
    (void)id; (void)callback; (void)instance; (void)flags;
    if (!handle || !format) return INVALPARAM;
    /* Only plain PCM with whole-sample frames is accepted, as a real device would check. */
    if (format->tag != 1 || format->channels == 0 || format->align != format->channels * format->bits / 8) return BADFORMAT;
    Device *device = malloc(sizeof(Device));
    if (!device) return INVALHANDLE;
    device->format = *format;
    *handle = device;
    return NOERROR;
}

uint32_t waveOutPrepareHeader(Device *device, Header *header, uint32_t size)
{
    if (!device) return INVALHANDLE;
    if (!header || size != sizeof(Header)) return INVALPARAM;
    header->flags = (header->flags | PREPARED) & ~DONE;
    return NOERROR;
}

uint32_t waveOutWrite(Device *device, Header *header, uint32_t size)
{
    if (!device) return INVALHANDLE;
    if (!header || size != sizeof(Header)) return INVALPARAM;
    if (!(header->flags & PREPARED)) return UNPREPARED;
    const char *path = getenv("WAVEOUT_FILE");
    if (path && *path)
    {
        FILE *file = fopen(path, "ab");
        if (file)
        {
            fwrite(header->data, 1, header->length, file);
            fclose(file);
        }
    }
    header->flags |= DONE;
    return NOERROR;
}

uint32_t waveOutUnprepareHeader(Device *device, Header *header, uint32_t size)
{
    if (!device) return INVALHANDLE;
    if (!header || size != sizeof(Header)) return INVALPARAM;
    header->flags &= ~PREPARED;
    return NOERROR;
}

uint32_t waveOutClose(Device *device)
{
    if (!device) return INVALHANDLE;
    free(device);
    return NOERROR;
}
