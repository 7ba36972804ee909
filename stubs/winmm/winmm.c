/*
 * Stand-in for the Windows multimedia library's wave-in (microphone) calls (winmm.dll), as the
 * plug-in's MicRec uses them: waveInOpen, waveInPrepareHeader, waveInUnprepareHeader,
 * waveInAddBuffer, waveInStart, waveInReset, waveInClose. Built as a Linux shared library named
 * winmm.dll.so (the first name the .NET runtime probes for [DllImport("winmm.dll")]):
 *
 *     gcc -shared -fPIC -O2 -Wl,-soname,winmm.dll.so -o winmm.dll.so winmm.c -lpthread -lm
 *
 * The "microphone" hears a WAV file: the one named by mic_set_file(path) (called by the host, for
 * its `mic FILE.wav` command), else the one named by the environment variable PETCOMPANION_MIC
 * when the process started. The file is re-read at every waveInStart and played from its start;
 * after its end, and when no file is named, the microphone hears silence. PCM 8/16/24/32-bit or
 * float 32-bit, any channel count and rate; it is mixed to mono and resampled (linear) to the rate
 * waveInOpen asked for.
 *
 * Clock: audio is produced at the real rate of a clock. If the host calls mic_set_time(seconds)
 * (its game time, once per frame before the frame's Updates), that clock is used and the buffers
 * are filled inside that call, on the host's thread, so recordings follow game time exactly and
 * deterministically (the host runs game time faster than wall time; a 2 s hold of the talk key
 * records 2 s of audio however fast the frames run). Until mic_set_time is called, a background
 * thread fills the buffers by the wall clock (CLOCK_MONOTONIC) every 5 ms. Buffers are filled in
 * the order they were queued; a full one gets dwBytesRecorded = dwBufferLength and WHDR_DONE, and
 * leaves the queue. Audio that arrives while no buffer is queued is lost, as with a real device
 * (MicRec's 4 x 0.1 s buffers need a Pump at least every 0.4 s of clock time). waveInReset fills
 * up to "now", then returns every queued buffer as done with what it holds (possibly 0 bytes).
 *
 * Host functions (besides the winmm ones):
 *     void   mic_set_file(const char *path);  NULL or "" = silence
 *     void   mic_set_time(double seconds);    switch to the host's clock and advance it
 *     void   mic_set_present(int present);    0 = no microphone: waveInOpen fails (error 2)
 *     double mic_recorded_seconds(void);      audio produced since the last waveInStart
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

#define WHDR_DONE 0x1u
#define WHDR_PREPARED 0x2u
#define WHDR_INQUEUE 0x10u

#define MAXQ 64

/* The layouts MicRec marshals (sequential, natural alignment). */
typedef struct
{
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct WAVEHDR
{
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct WAVEHDR *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct
{
    int rate;
    int started;
    double start_clock;   /* clock value at waveInStart */
    long long produced;   /* samples produced since waveInStart */
    short *src;           /* the file, mono at `rate` */
    long long src_len;
    WAVEHDR *queue[MAXQ];
    int qn;
    pthread_t thread;
    int thread_on, thread_stop;
} Dev;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char file_path[4096];
static int file_set;          /* mic_set_file was called */
static int host_clock;        /* mic_set_time was called */
static double host_now;
static int present = 1;
static Dev *the_dev;          /* the one open device (MicRec opens one) */

static double wall_now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static double now(void) { return host_clock ? host_now : wall_now(); }

static uint32_t u32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t u16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }

/* Reads a WAV file into mono samples at `rate`. Returns NULL (len 0) if it cannot. */
static short *load_wav(const char *path, int rate, long long *len)
{
    *len = 0;
    FILE *f = fopen(path, "rb");
    if (!f)
    {
        fprintf(stderr, "[winmm stand-in] cannot open %s\n", path);
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *b = malloc(size > 0 ? size : 1);
    if (!b || fread(b, 1, size, f) != (size_t)size)
    {
        fclose(f);
        free(b);
        return NULL;
    }
    fclose(f);
    short *out = NULL;
    if (size < 12 || memcmp(b, "RIFF", 4) || memcmp(b + 8, "WAVE", 4))
    {
        fprintf(stderr, "[winmm stand-in] %s is not a RIFF/WAVE file\n", path);
        free(b);
        return NULL;
    }
    int fmt = -1, ch = 0, bits = 0;
    long frate = 0, pos = 12, data = -1, dlen = 0;
    while (pos + 8 <= size)
    {
        long csz = (long)u32(b + pos + 4), body = pos + 8;
        if (csz > size - body) csz = size - body;
        if (!memcmp(b + pos, "fmt ", 4) && csz >= 16)
        {
            fmt = u16(b + body);
            ch = u16(b + body + 2);
            frate = (long)u32(b + body + 4);
            bits = u16(b + body + 14);
            if (fmt == 0xFFFE && csz >= 26) fmt = u16(b + body + 24);
        }
        else if (!memcmp(b + pos, "data", 4))
        {
            data = body;
            dlen = csz;
        }
        pos = body + csz + (csz & 1);
    }
    int ok = fmt >= 0 && data >= 0 && ch > 0 && frate > 0
        && ((fmt == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32)) || (fmt == 3 && bits == 32));
    if (!ok)
    {
        fprintf(stderr, "[winmm stand-in] %s: unsupported WAV (format %d, %d bits)\n", path, fmt, bits);
        free(b);
        return NULL;
    }
    int bytes = bits / 8;
    long long frames = dlen / (bytes * ch);
    float *mono = malloc(sizeof(float) * (frames > 0 ? frames : 1));
    for (long long i = 0; i < frames; i++)
    {
        double sum = 0;
        for (int c = 0; c < ch; c++)
        {
            const unsigned char *p = b + data + (i * ch + c) * bytes;
            double v;
            if (fmt == 3) { float x; memcpy(&x, p, 4); v = x; }
            else if (bits == 8) v = (p[0] - 128) / 128.0;
            else if (bits == 16) v = (int16_t)u16(p) / 32768.0;
            else if (bits == 24) v = ((int32_t)((uint32_t)p[0] << 8 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 24) >> 8) / 8388608.0;
            else v = (int32_t)u32(p) / 2147483648.0;
            sum += v;
        }
        mono[i] = (float)(sum / ch);
    }
    free(b);
    long long n = frate == rate ? frames : (long long)((double)frames * rate / frate);
    out = malloc(sizeof(short) * (n > 0 ? n : 1));
    for (long long i = 0; i < n; i++)
    {
        double v;
        if (frate == rate) v = mono[i];
        else
        {
            double t = (double)i * frate / rate;
            long long k = (long long)t;
            double fr = t - k;
            double a = mono[k < frames ? k : frames - 1], c = mono[k + 1 < frames ? k + 1 : frames - 1];
            v = a + (c - a) * fr;
        }
        if (v > 1) v = 1;
        if (v < -1) v = -1;
        out[i] = (short)lrint(v * 32767.0);
    }
    free(mono);
    *len = n;
    return out;
}

/* Fills queued buffers with the audio due by clock value t. Caller holds the lock. */
static void advance(Dev *d, double t, int flush)
{
    if (!d->started) return;
    long long due = (long long)((t - d->start_clock) * d->rate);
    while (d->produced < due)
    {
        if (d->qn == 0)
        {
            /* nowhere to put it: lost, as with a real device */
            d->produced = due;
            break;
        }
        WAVEHDR *h = d->queue[0];
        uint32_t room = (h->dwBufferLength - h->dwBytesRecorded) / 2;
        long long want = due - d->produced;
        uint32_t n = want < room ? (uint32_t)want : room;
        short *dst = (short *)(h->lpData + h->dwBytesRecorded);
        for (uint32_t i = 0; i < n; i++)
        {
            long long at = d->produced + i;
            dst[i] = d->src && at < d->src_len ? d->src[at] : 0;
        }
        d->produced += n;
        h->dwBytesRecorded += n * 2;
        if (h->dwBytesRecorded + 1 >= h->dwBufferLength)
        {
            h->dwFlags &= ~WHDR_INQUEUE;
            __atomic_fetch_or(&h->dwFlags, WHDR_DONE, __ATOMIC_RELEASE);
            memmove(d->queue, d->queue + 1, sizeof(WAVEHDR *) * (--d->qn));
        }
    }
    if (flush)
    {
        for (int i = 0; i < d->qn; i++)
        {
            d->queue[i]->dwFlags &= ~WHDR_INQUEUE;
            __atomic_fetch_or(&d->queue[i]->dwFlags, WHDR_DONE, __ATOMIC_RELEASE);
        }
        d->qn = 0;
    }
}

static void *wall_thread(void *arg)
{
    Dev *d = arg;
    for (;;)
    {
        pthread_mutex_lock(&lock);
        int stop = d->thread_stop;
        if (!stop && !host_clock) advance(d, wall_now(), 0);
        pthread_mutex_unlock(&lock);
        if (stop) return NULL;
        usleep(5000);
    }
}

static void stop_thread(Dev *d)
{
    if (!d->thread_on) return;
    pthread_mutex_lock(&lock);
    d->thread_stop = 1;
    pthread_mutex_unlock(&lock);
    pthread_join(d->thread, NULL);
    d->thread_on = 0;
    d->thread_stop = 0;
}

EXPORT int waveInOpen(void **phwi, int device, const WAVEFORMATEX *fmt, void *cb, void *inst, int flags)
{
    (void)cb;
    (void)inst;
    if (!phwi || !fmt) return MMSYSERR_INVALPARAM;
    *phwi = NULL;
    if (!present || (device != -1 && device != 0)) return MMSYSERR_BADDEVICEID;
    if (fmt->wFormatTag != 1 || fmt->nChannels != 1 || fmt->wBitsPerSample != 16 || fmt->nSamplesPerSec == 0)
        return WAVERR_BADFORMAT;
    if (flags != 0) return MMSYSERR_INVALPARAM; /* only polling (CALLBACK_NULL) is offered */
    Dev *d = calloc(1, sizeof(Dev));
    if (!d) return MMSYSERR_NOMEM;
    d->rate = (int)fmt->nSamplesPerSec;
    pthread_mutex_lock(&lock);
    the_dev = d;
    pthread_mutex_unlock(&lock);
    *phwi = d;
    return MMSYSERR_NOERROR;
}

EXPORT int waveInPrepareHeader(void *hwi, WAVEHDR *h, int size)
{
    if (!hwi) return MMSYSERR_INVALHANDLE;
    if (!h || size < (int)sizeof(WAVEHDR) || !h->lpData) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&lock);
    h->dwFlags |= WHDR_PREPARED;
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

EXPORT int waveInUnprepareHeader(void *hwi, WAVEHDR *h, int size)
{
    if (!hwi) return MMSYSERR_INVALHANDLE;
    if (!h || size < (int)sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&lock);
    int busy = (h->dwFlags & WHDR_INQUEUE) != 0;   /* a queued buffer must be returned first */
    if (!busy) h->dwFlags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&lock);
    return busy ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
}

EXPORT int waveInAddBuffer(void *hwi, WAVEHDR *h, int size)
{
    Dev *d = hwi;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < (int)sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&lock);
    int rc = MMSYSERR_NOERROR;
    if (!(h->dwFlags & WHDR_PREPARED)) rc = WAVERR_UNPREPARED;
    else if (h->dwFlags & WHDR_INQUEUE) rc = WAVERR_STILLPLAYING;
    else if (d->qn >= MAXQ) rc = MMSYSERR_NOMEM;
    else
    {
        h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        h->dwBytesRecorded = 0;
        d->queue[d->qn++] = h;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int waveInStart(void *hwi)
{
    Dev *d = hwi;
    if (!d) return MMSYSERR_INVALHANDLE;
    char path[sizeof file_path];
    pthread_mutex_lock(&lock);
    if (file_set) snprintf(path, sizeof path, "%s", file_path);
    else
    {
        const char *env = getenv("PETCOMPANION_MIC");
        snprintf(path, sizeof path, "%s", env ? env : "");
    }
    pthread_mutex_unlock(&lock);

    long long len = 0;
    short *src = path[0] ? load_wav(path, d->rate, &len) : NULL;

    pthread_mutex_lock(&lock);
    free(d->src);
    d->src = src;
    d->src_len = len;
    d->produced = 0;
    d->start_clock = now();
    d->started = 1;
    int need_thread = !host_clock && !d->thread_on;
    pthread_mutex_unlock(&lock);
    if (need_thread && pthread_create(&d->thread, NULL, wall_thread, d) == 0) d->thread_on = 1;
    fprintf(stderr, "[winmm stand-in] recording from %s (%.2f s of sound), %s clock\n",
        path[0] ? path : "silence", (double)len / d->rate, host_clock ? "host" : "wall");
    return MMSYSERR_NOERROR;
}

EXPORT int waveInReset(void *hwi)
{
    Dev *d = hwi;
    if (!d) return MMSYSERR_INVALHANDLE;
    stop_thread(d);
    pthread_mutex_lock(&lock);
    advance(d, now(), 1);
    d->started = 0;
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

EXPORT int waveInClose(void *hwi)
{
    Dev *d = hwi;
    if (!d) return MMSYSERR_INVALHANDLE;
    stop_thread(d);
    pthread_mutex_lock(&lock);
    /* Queued buffers must be returned first (waveInReset). */
    int busy = d->qn > 0;
    if (!busy)
    {
        if (the_dev == d) the_dev = NULL;
        free(d->src);
        free(d);
    }
    pthread_mutex_unlock(&lock);
    return busy ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
}

EXPORT void mic_set_file(const char *path)
{
    pthread_mutex_lock(&lock);
    snprintf(file_path, sizeof file_path, "%s", path ? path : "");
    file_set = 1;
    pthread_mutex_unlock(&lock);
}

EXPORT void mic_set_time(double seconds)
{
    pthread_mutex_lock(&lock);
    if (!host_clock)
    {
        /* switching clocks mid-recording: keep what was produced, go on from the host's time */
        if (the_dev && the_dev->started)
            the_dev->start_clock = seconds - (double)the_dev->produced / the_dev->rate;
        host_clock = 1;
    }
    host_now = seconds;
    if (the_dev) advance(the_dev, seconds, 0);
    pthread_mutex_unlock(&lock);
}

EXPORT void mic_set_present(int p)
{
    pthread_mutex_lock(&lock);
    present = p != 0;
    pthread_mutex_unlock(&lock);
}

EXPORT double mic_recorded_seconds(void)
{
    pthread_mutex_lock(&lock);
    double s = the_dev ? (double)the_dev->produced / the_dev->rate : 0;
    pthread_mutex_unlock(&lock);
    return s;
}
