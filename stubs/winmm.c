/* Stand-in for Windows' winmm.dll audio device: capture reads raw 16-bit mono 44.1 kHz PCM from the file named in WINMM_IN, playback appends to the file named in WINMM_OUT. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { char *lpData; int32_t dwBufferLength, dwBytesRecorded; intptr_t dwUser; int32_t dwFlags, dwLoops; void *lpNext, *reserved; } WAVEHDR;
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16, MMSYSERR_ERROR = 1, MMSYSERR_BADDEVICEID = 2, QUEUE = 64 };

typedef struct { FILE *f; WAVEHDR *queue[QUEUE]; int n, running; pthread_t thread; pthread_mutex_t m; } Device;

static Device *open_device(const char *path, const char *mode) {
    Device *d = calloc(1, sizeof *d);
    pthread_mutex_init(&d->m, NULL);
    if (path && *path) d->f = fopen(path, mode);
    return d;
}

static void close_device(Device *d) {
    if (d->f) fclose(d->f);
    pthread_mutex_destroy(&d->m);
    free(d);
}

static int input_path_set(void) { const char *p = getenv("WINMM_IN"); return p && *p; }

int waveInGetNumDevs(void) { return input_path_set() ? 1 : 0; }

int waveInOpen(void **h, int dev, const void *fmt, void *cb, void *inst, int flags) {
    if (!input_path_set()) return MMSYSERR_BADDEVICEID;
    Device *d = open_device(getenv("WINMM_IN"), "rb");
    if (!d->f) { close_device(d); return MMSYSERR_ERROR; }
    *h = d;
    return 0;
}

int waveInPrepareHeader(void *h, WAVEHDR *hdr, int size) { hdr->dwFlags |= WHDR_PREPARED; return 0; }
int waveInUnprepareHeader(void *h, WAVEHDR *hdr, int size) { hdr->dwFlags &= ~WHDR_PREPARED; return 0; }

int waveInAddBuffer(void *h, WAVEHDR *hdr, int size) {
    Device *d = h;
    pthread_mutex_lock(&d->m);
    int ok = d->n < QUEUE;
    if (ok) {
        hdr->dwBytesRecorded = 0;
        hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        d->queue[d->n++] = hdr;
    }
    pthread_mutex_unlock(&d->m);
    return ok ? 0 : MMSYSERR_ERROR;
}

/* Fills the oldest queued buffer once per buffer length of audio. Nothing signals the caller's
   event, so the file waits while no buffer is queued rather than losing samples. */
static void *capture(void *arg) {
    Device *d = arg;
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    for (;;) {
        long ns = 512 * 1000000000L / 44100;
        pthread_mutex_lock(&d->m);
        if (!d->running) { pthread_mutex_unlock(&d->m); return NULL; }
        if (d->n > 0) {
            WAVEHDR *hdr = d->queue[0];
            memmove(d->queue, d->queue + 1, --d->n * sizeof *d->queue);
            size_t got = fread(hdr->lpData, 1, hdr->dwBufferLength, d->f);
            memset(hdr->lpData + got, 0, hdr->dwBufferLength - got);
            hdr->dwBytesRecorded = hdr->dwBufferLength;
            hdr->dwFlags = (hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
            ns = (long)(hdr->dwBufferLength / 2) * 1000000000L / 44100;
        }
        pthread_mutex_unlock(&d->m);
        t.tv_nsec += ns;
        if (t.tv_nsec >= 1000000000L) { t.tv_sec++; t.tv_nsec -= 1000000000L; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &t, NULL);
    }
}

int waveInStart(void *h) {
    Device *d = h;
    if (d->running) return 0;
    d->running = 1;
    return pthread_create(&d->thread, NULL, capture, d) ? MMSYSERR_ERROR : 0;
}

int waveInReset(void *h) {
    Device *d = h;
    pthread_mutex_lock(&d->m);
    int was = d->running;
    d->running = 0;
    pthread_mutex_unlock(&d->m);
    if (was) pthread_join(d->thread, NULL);
    for (int i = 0; i < d->n; i++) d->queue[i]->dwFlags = (d->queue[i]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->n = 0;
    return 0;
}

int waveInClose(void *h) { waveInReset(h); close_device(h); return 0; }

int waveOutOpen(void **h, int dev, const void *fmt, void *cb, void *inst, int flags) {
    *h = open_device(getenv("WINMM_OUT"), "ab");
    return 0;
}

int waveOutPrepareHeader(void *h, WAVEHDR *hdr, int size) { hdr->dwFlags |= WHDR_PREPARED; return 0; }
int waveOutUnprepareHeader(void *h, WAVEHDR *hdr, int size) { hdr->dwFlags &= ~WHDR_PREPARED; return 0; }

int waveOutWrite(void *h, WAVEHDR *hdr, int size) {
    Device *d = h;
    hdr->dwFlags &= ~WHDR_DONE;
    if (d->f) { fwrite(hdr->lpData, 1, hdr->dwBufferLength, d->f); fflush(d->f); }
    hdr->dwFlags |= WHDR_DONE;
    return 0;
}

int waveOutReset(void *h) { return 0; }
int waveOutClose(void *h) { close_device(h); return 0; }
