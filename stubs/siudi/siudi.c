/*
 * Stand-in for the SIUDI SDK's native library and its SIUDI7B DMX interface, which cannot be had
 * here. It exports the entry points that SiudiWorker's SiudiSdk class imports and simulates one
 * SIUDI7B device: SIUDI_STUB_PORTS output ports (default 1), each with 512 live channels. Every
 * frame it is sent is appended to the file named by SIUDI_STUB_FRAMES as one line,
 * "<port> <channel values in hex>", so that a run can read what the device received.
 */
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>

#define DEVICE 1
#define FIRST_UNIVERSE 100
#define MAX_PORTS 64

enum { OK = 0, NOT_INITIALIZED = 1, BAD_HANDLE = 2, NOT_OPEN = 3, NOT_CONFIGURED = 4, WRITE_FAILED = 5 };

static int initialized, enumerated, opened;
static int configured[MAX_PORTS];
static size_t last_error;

static size_t ports(void)
{
    const char *value = getenv("SIUDI_STUB_PORTS");
    long count = value ? strtol(value, NULL, 10) : 1;
    return count < 1 ? 1 : count > MAX_PORTS ? MAX_PORTS : (size_t)count;
}

static int fail(size_t code) { last_error = code; return 0; }

/* Index of a universe handle, or -1 when it names no port of the open device. */
static long port_of(size_t universe)
{
    if (!opened || universe < FIRST_UNIVERSE || universe >= FIRST_UNIVERSE + ports()) return -1;
    return (long)(universe - FIRST_UNIVERSE);
}

void SiudiInit(void) { initialized = 1; enumerated = 0; last_error = OK; }
void SiudiDeinit(void) { initialized = enumerated = opened = 0; last_error = OK; }
int SiudiEnumerate(void) { if (!initialized) return fail(NOT_INITIALIZED); enumerated = 1; return 1; }
size_t SiudiCount(void) { return initialized && enumerated ? 1 : 0; }
size_t SiudiDevice(size_t index) { if (!enumerated || index != 0) { fail(BAD_HANDLE); return (size_t)-1; } return DEVICE; }

int SiudiOpen(size_t device)
{
    int i;
    if (device != DEVICE || !enumerated) return fail(BAD_HANDLE);
    for (i = 0; i < MAX_PORTS; i++) configured[i] = 0;
    opened = 1;
    return 1;
}

void SiudiClose(size_t device) { if (device == DEVICE) opened = 0; }
size_t SiudiProtocol(size_t device) { return device == DEVICE ? 1 : 0; }
const char *SiudiName(size_t device, int kind) { (void)kind; return device == DEVICE ? "SIUDI7B" : ""; }
size_t SiudiSerial(size_t device) { return device == DEVICE ? 70001 : 0; }
size_t SiudiUniverseCount(size_t device) { return device == DEVICE && opened ? ports() : 0; }

size_t SiudiUniverse(size_t device, size_t index)
{
    if (device != DEVICE || !opened || index >= ports()) { fail(BAD_HANDLE); return (size_t)-1; }
    return FIRST_UNIVERSE + index;
}

size_t SiudiFeatures(size_t universe) { return port_of(universe) < 0 ? 0 : 1; }
size_t SiudiLiveChannels(size_t universe) { return port_of(universe) < 0 ? 0 : 512; }

int SiudiConfigure(size_t universe)
{
    long port = port_of(universe);
    if (port < 0) return fail(opened ? BAD_HANDLE : NOT_OPEN);
    configured[port] = 1;
    return 1;
}

int SiudiSend(size_t universe, const unsigned char *data, size_t length)
{
    long port = port_of(universe);
    const char *path = getenv("SIUDI_STUB_FRAMES");
    FILE *frames;
    size_t i;
    if (port < 0) return fail(opened ? BAD_HANDLE : NOT_OPEN);
    if (!configured[port]) return fail(NOT_CONFIGURED);
    if (length > 512) return fail(WRITE_FAILED);
    if (!path) return 1;
    frames = fopen(path, "a");
    if (!frames) return fail(WRITE_FAILED);
    fprintf(frames, "%ld ", port + 1);
    for (i = 0; i < length; i++) fprintf(frames, "%02x", data[i]);
    fputc('\n', frames);
    return fclose(frames) == 0 ? 1 : fail(WRITE_FAILED);
}

size_t SiudiLastError(void) { return last_error; }
