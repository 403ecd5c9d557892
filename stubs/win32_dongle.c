/* Stand-in for the Windows API and the USB spectrum-analyzer dongle, for machines that have
   neither. It is not part of the library and does not ship with it: on non-Windows the build of
   the tests and the example compiles it into libkernel32.dll.so and libsetupapi.dll.so beside
   them, which .NET loads for DllImport("kernel32.dll") and DllImport("setupapi.dll"). It exports
   only the functions that src/Win32.cs declares, over one simulated dongle (VID 1209, PID 0001,
   serial STANDIN001). The dongle takes the Download and calibration packets and, while its sweep
   runs, answers each read with one packet for a carrier of CARRIER_DBM at CARRIER_HZ over a noise
   floor: power counts in PLL mode, IQ pairs in FFT mode. A read while it is stopped comes back
   empty, as a read timeout would. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define CARRIER_HZ 1500000000.0
#define CARRIER_DBM -30.0
#define NOISE_DBM -80.0

static const char device_path[] = "\\\\?\\usb#vid_1209&pid_0001#STANDIN001#{86e0d1e0-8089-11d0-9ce4-08003e301f73}";

/* What the last Download packet set; its fields are little-endian, as is this host. */
static struct
{
    uint16_t mode, points;
    uint8_t working_mode;
    uint64_t start, span;
    int32_t offset;
} dongle;

#define DONGLE_HANDLE ((void *)&dongle)

void *SetupDiGetClassDevsW(const void *guid, const void *enumerator, void *parent, uint32_t flags)
{
    return (void *)1;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const void *guid, uint32_t index, void *data)
{
    return index == 0;
}

int SetupDiGetDeviceInterfaceDetailW(void *set, void *data, uint8_t *detail, uint32_t size, uint32_t *required, void *info)
{
    if (size < 4 + 2 * sizeof device_path) return 0;
    for (size_t i = 0; i < sizeof device_path; i++)
    {
        uint16_t c = (uint8_t)device_path[i];
        memcpy(detail + 4 + 2 * i, &c, 2);
    }
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    return 1;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
    for (size_t i = 0; i < sizeof device_path; i++)
    {
        if (name[i] != (uint8_t)device_path[i]) return (void *)-1;
    }
    return DONGLE_HANDLE;
}

int SetCommTimeouts(void *handle, void *timeouts)
{
    return handle == DONGLE_HANDLE;
}

int PurgeComm(void *handle, uint32_t flags)
{
    return handle == DONGLE_HANDLE;
}

/* A packet: 0x55, command ID (0 Download, 1 calibration table), control ID, length of the rest. */
int WriteFile(void *handle, const uint8_t *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    uint16_t length;
    if (handle != DONGLE_HANDLE || count < 6 || buffer[0] != 0x55) return 0;
    memcpy(&length, buffer + 4, 2);
    if (length != count - 6 || buffer[1] > 1 || (buffer[1] == 0 && count < 42)) return 0;
    if (buffer[1] == 0)
    {
        memcpy(&dongle.mode, buffer + 6, 2);
        memcpy(&dongle.points, buffer + 8, 2);
        dongle.working_mode = buffer[20];
        memcpy(&dongle.start, buffer + 22, 8);
        memcpy(&dongle.span, buffer + 30, 8);
        memcpy(&dongle.offset, buffer + 38, 4);
    }
    *written = count;
    return 1;
}

/* PA bits 9-10 add 10 dB of gain each. A carrier shows at its frequency plus the offset. */
int ReadFile(void *handle, uint8_t *buffer, uint32_t count, uint32_t *read, void *overlapped)
{
    uint32_t size = 16 + 4u * dongle.points;
    double gain = 10.0 * ((dongle.mode >> 9) & 3);
    double tuned = dongle.start - (double)dongle.offset;
    *read = 0;
    if (handle != DONGLE_HANDLE) return 0;
    if (!(dongle.mode & 0x8000) || count < size) return 1;
    memset(buffer, 0, 16);
    buffer[12] = dongle.working_mode == 0;
    buffer[14] = (4 * dongle.points) & 0xFF;
    buffer[15] = (4 * dongle.points) >> 8;
    for (uint32_t k = 0; k < dongle.points; k++)
    {
        uint8_t *point = buffer + 16 + 4 * k;
        if (dongle.working_mode == 0)
        {
            /* Sweep points from start to stop, each through a filter as wide as the step;
               1e9 counts a milliwatt. */
            double step = dongle.span / (dongle.points - 1.0);
            double d = (tuned + k * step - CARRIER_HZ) / step;
            double mw = pow(10, CARRIER_DBM / 10) * exp(-2.77 * d * d) + pow(10, NOISE_DBM / 10) * (0.5 + rand() / (double)RAND_MAX);
            uint32_t counts = (uint32_t)fmin(mw * pow(10, (gain + 90) / 10), 4294967295.0);
            memcpy(point, &counts, 4);
        }
        else
        {
            /* The span is 460 bins of the sample rate / points; a carrier inside it turns Q + jI
               at its offset from the start, 1e4 counts for 0 dBm (with one count of noise). */
            double bins = (CARRIER_HZ - tuned) / (dongle.span / 460.0);
            double a = bins >= 0 && bins < dongle.points ? pow(10, (CARRIER_DBM + gain + 80) / 20) : 0;
            double phase = 2 * M_PI * bins * k / dongle.points;
            int16_t iq[2] = { (int16_t)(lrint(a * cos(phase)) + rand() % 3 - 1), (int16_t)(lrint(-a * sin(phase)) + rand() % 3 - 1) };
            memcpy(point, iq, 4);
        }
    }
    *read = size;
    return 1;
}
