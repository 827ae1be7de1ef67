/* Stand-in for FMOD 3 for Windows CE, fmodce.dll, with only the calls WiFiTunes makes.
   Streams are MP3s decoded by libmpg123, from a file or, with FSOUND_LOADMEMORY, from memory
   that may still be filling (it is fed to the decoder only as playing needs it). There is no
   sound device: a stream plays on its own thread at real-time pace, appending the decoded 16-bit
   PCM to the file named by FMODCE_OUT if set, and calls its end callback once played out.
   Modules are loaded (not played) by libxmp. */
#include <errno.h>
#include <mpg123.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <xmp.h>

#define FSOUND_LOADMEMORY 0x8000
#define PROBE_FRAMES 6
#define PROBE_BYTES 65536
#define FEED_BYTES 4096

typedef struct FSOUND_STREAM FSOUND_STREAM;
typedef signed char (*FSOUND_STREAMCALLBACK)(FSOUND_STREAM *stream, void *buff, int len, void *userdata);

struct FSOUND_STREAM {
    pthread_mutex_t m;
    pthread_cond_t c;
    mpg123_handle *mh;
    char *name;
    const unsigned char *mem;
    long len, fed;
    long rate;
    int channels;
    long long played;   /* sample frames played */
    int running, stop, incb, closed;
    FSOUND_STREAMCALLBACK endcb;
    void *userdata;
};

signed char FSOUND_Init(int mixrate, int maxsoftwarechannels, unsigned int flags)
{
    return 1;
}

static mpg123_handle *open_decoder(FSOUND_STREAM *s)
{
    mpg123_handle *mh = mpg123_new(NULL, NULL);
    const long *rates;
    size_t i, n;
    if (!mh)
        return NULL;
    mpg123_param(mh, MPG123_ADD_FLAGS, MPG123_QUIET, 0);
    mpg123_format_none(mh);
    mpg123_rates(&rates, &n);
    for (i = 0; i < n; i++)
        mpg123_format(mh, rates[i], MPG123_MONO | MPG123_STEREO, MPG123_ENC_SIGNED_16);
    if ((s->mem ? mpg123_open_feed(mh) : mpg123_open(mh, s->name)) != MPG123_OK) {
        mpg123_delete(mh);
        return NULL;
    }
    s->fed = 0;
    return mh;
}

/* Decodes into buf, feeding memory streams from s->mem a piece at a time, up to limit bytes. */
static int decode(FSOUND_STREAM *s, unsigned char *buf, size_t size, size_t *done, long limit)
{
    int r;
    while ((r = mpg123_read(s->mh, buf, size, done)) == MPG123_NEED_MORE && !*done && s->fed < limit) {
        long n = limit - s->fed < FEED_BYTES ? limit - s->fed : FEED_BYTES;
        mpg123_feed(s->mh, s->mem + s->fed, n);
        s->fed += n;
    }
    return r;
}

static void destroy(FSOUND_STREAM *s)
{
    if (s->mh)
        mpg123_delete(s->mh);
    pthread_mutex_destroy(&s->m);
    pthread_cond_destroy(&s->c);
    free(s->name);
    free(s);
}

/* libmpg123 finds the odd frame even in random bytes, so the data must decode several frames
   in a row near its start to count as MP3. */
static int probe(FSOUND_STREAM *s)
{
    unsigned char buf[8192];
    size_t done;
    int r, enc;
    long limit = s->len < PROBE_BYTES ? s->len : PROBE_BYTES;
    do
        r = decode(s, buf, sizeof buf, &done, limit);
    while ((r == MPG123_OK || r == MPG123_NEW_FORMAT) && mpg123_tellframe(s->mh) < PROBE_FRAMES);
    return mpg123_tellframe(s->mh) >= PROBE_FRAMES
        && mpg123_getformat(s->mh, &s->rate, &s->channels, &enc) == MPG123_OK;
}

FSOUND_STREAM *FSOUND_Stream_Open(const char *name_or_data, unsigned int mode, int offset, int length)
{
    FSOUND_STREAM *s;
    if (!name_or_data)
        return NULL;
    s = calloc(1, sizeof *s);
    pthread_mutex_init(&s->m, NULL);
    pthread_cond_init(&s->c, NULL);
    if (mode & FSOUND_LOADMEMORY) {
        s->mem = (const unsigned char *)name_or_data;
        s->len = length;
    } else {
        s->name = strdup(name_or_data);
    }
    if (!(s->mh = open_decoder(s)) || !probe(s)) {
        destroy(s);
        return NULL;
    }
    mpg123_delete(s->mh);
    if (!(s->mh = open_decoder(s))) {
        destroy(s);
        return NULL;
    }
    return s;
}

static void *play(void *arg)
{
    FSOUND_STREAM *s = arg;
    unsigned char buf[4608];
    const char *outname = getenv("FMODCE_OUT");
    FILE *out = outname ? fopen(outname, "ab") : NULL;
    struct timespec start, until;
    long long frames = 0, ns;
    int freeit;
    clock_gettime(CLOCK_REALTIME, &start);
    pthread_mutex_lock(&s->m);
    while (!s->stop) {
        size_t done = 0;
        int r;
        pthread_mutex_unlock(&s->m);
        r = decode(s, buf, sizeof buf, &done, s->len);
        if (done && out)
            fwrite(buf, 1, done, out);
        pthread_mutex_lock(&s->m);
        if (!done && r != MPG123_OK && r != MPG123_NEW_FORMAT)
            break;
        frames += done / (2 * s->channels);
        ns = start.tv_nsec + frames * 1000000000LL / s->rate;
        until.tv_sec = start.tv_sec + ns / 1000000000LL;
        until.tv_nsec = ns % 1000000000LL;
        while (!s->stop && pthread_cond_timedwait(&s->c, &s->m, &until) != ETIMEDOUT)
            ;
        if (!s->stop)
            s->played += done / (2 * s->channels);
    }
    if (!s->stop && s->endcb) {
        FSOUND_STREAMCALLBACK cb = s->endcb;
        s->incb = 1;
        pthread_mutex_unlock(&s->m);
        cb(s, NULL, 0, s->userdata);
        pthread_mutex_lock(&s->m);
        s->incb = 0;
    }
    s->running = 0;
    freeit = s->closed;
    pthread_cond_broadcast(&s->c);
    pthread_mutex_unlock(&s->m);
    if (out)
        fclose(out);
    if (freeit)
        destroy(s);
    return NULL;
}

int FSOUND_Stream_Play(int channel, FSOUND_STREAM *s)
{
    pthread_t th;
    if (!s)
        return -1;
    pthread_mutex_lock(&s->m);
    if (s->running) {
        pthread_mutex_unlock(&s->m);
        return -1;
    }
    s->stop = 0;
    s->running = !pthread_create(&th, NULL, play, s);
    if (s->running)
        pthread_detach(th);
    pthread_mutex_unlock(&s->m);
    return s->running ? (channel < 0 ? 0 : channel) : -1;
}

/* Waits for the playing thread to stop, unless it is in the end callback: it has finished with
   the data then, and the callback itself may be what calls this. */
signed char FSOUND_Stream_Stop(FSOUND_STREAM *s)
{
    if (!s)
        return 0;
    pthread_mutex_lock(&s->m);
    s->stop = 1;
    pthread_cond_broadcast(&s->c);
    while (s->running && !s->incb)
        pthread_cond_wait(&s->c, &s->m);
    pthread_mutex_unlock(&s->m);
    return 1;
}

/* A stream still in its end callback is freed by its thread when the callback returns. */
signed char FSOUND_Stream_Close(FSOUND_STREAM *s)
{
    int later;
    if (!s)
        return 0;
    FSOUND_Stream_Stop(s);
    pthread_mutex_lock(&s->m);
    later = s->running;
    s->closed = 1;
    pthread_mutex_unlock(&s->m);
    if (!later)
        destroy(s);
    return 1;
}

int FSOUND_Stream_GetTime(FSOUND_STREAM *s)
{
    int ms;
    if (!s)
        return 0;
    pthread_mutex_lock(&s->m);
    ms = (int)(s->played * 1000 / s->rate);
    pthread_mutex_unlock(&s->m);
    return ms;
}

signed char FSOUND_Stream_SetEndCallback(FSOUND_STREAM *s, FSOUND_STREAMCALLBACK callback, void *userdata)
{
    if (!s)
        return 0;
    pthread_mutex_lock(&s->m);
    s->endcb = callback;
    s->userdata = userdata;
    pthread_mutex_unlock(&s->m);
    return 1;
}

typedef struct FMUSIC_MODULE FMUSIC_MODULE;

FMUSIC_MODULE *FMUSIC_LoadSongEx(const char *name_or_data, int offset, int length, unsigned int mode, const int *samplelist, int samplelistnum)
{
    xmp_context ctx;
    if (!name_or_data || !(ctx = xmp_create_context()))
        return NULL;
    if (xmp_load_module(ctx, (char *)name_or_data) != 0) {
        xmp_free_context(ctx);
        return NULL;
    }
    return (FMUSIC_MODULE *)ctx;
}

signed char FMUSIC_FreeSong(FMUSIC_MODULE *mod)
{
    if (!mod)
        return 0;
    xmp_release_module((xmp_context)mod);
    xmp_free_context((xmp_context)mod);
    return 1;
}
