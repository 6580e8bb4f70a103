/*
 * Stand-in for the S35 recorder's native device SDK (sdk.dll), the library that the project's
 * P/Invoke class Honeywells35SDKImports.cs calls (Cdecl). Not the vendor's code: it is written
 * from those callers and holds only the functions the jobs reach. Built by gcc into
 * <output>/Honeywells35/sdk.dll.
 *
 * It plays one recorder on this machine: it accepts connections to 127.0.0.1 / localhost (any
 * port) as admin / s35admin; another host or a wrong password gives handle 0, the failure the
 * code checks. Two channels: 1 is a PTZ dome, 2 a fixed camera. Recordings on every hour,
 * channel 1 from hh:00 to hh:30, channel 2 from hh:15 to hh:45 (times "YYYY-MM-DD HH:MM:SS").
 * Live and playback sessions call the registered callback with a tagAVFrameData from their own
 * thread, 10 frames a second, until stopped; each frame is H.264 Annex-B (SPS/PPS/IDR or a P
 * slice) with an SEI text naming the channel and time. Snapshots are small grey JPEGs. Audio
 * sent to the speaker (mic data) is reported on stderr. Unknown handles and streams fail.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef void (*stream_cb)(unsigned int handle, int stream_id, void *p_data, void *p_obj);
typedef void (*disconnect_cb)(unsigned int handle, void *p_user);
typedef void (*intercom_cb)(unsigned int handle, void *p_data, unsigned int len, void *p_user);

/* Same field order as tagAVFrameData.cs (sequential layout, natural alignment). */
typedef struct {
    int nStreamFormat, nESStreamType, nEncoderType, nCameraNo;
    unsigned int nSequenceId;
    int nFrameType;
    int64_t nAbsoluteTimeStamp, nRelativeTimeStamp;
    char *pszData;
    unsigned int nDataLength;
    int nFrameRate, nBitRate, nImageFormatId, nImageWidth, nImageHeight, nVideoSystem;
    unsigned int nFrameBufLen;
    int nStreamId, nTimezone, nDaylightSavingTime;
} av_frame;

#define CHANNELS 2
#define MAX_SESSIONS 32
#define FRAME_MS 100
#define ERR_PARAM -1
#define ERR_HANDLE -2
#define ERR_STATE -3

typedef struct {
    int used, live, id, channel, stop, paused, rate, force_i;
    unsigned int handle;
    time_t pos_ms_base; /* playback position, seconds */
    int pos_ms;         /* milliseconds within pos_ms_base */
    time_t end;
    stream_cb cb;
    void *user;
    pthread_t thread;
} session;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized;
static unsigned int conn_handle; /* the one open connection, 0 when none */
static unsigned int next_handle = 0x3500;
static int next_stream = 1;
static int ptz_open, talk[CHANNELS + 1];
static session sessions[MAX_SESSIONS];

static int valid(unsigned int handle) { return initialized && handle != 0 && handle == conn_handle; }
static int valid_chn(int channel) { return channel >= 1 && channel <= CHANNELS; }

static int parse_time(const char *s, time_t *out)
{
    struct tm tm;
    memset(&tm, 0, sizeof tm);
    if (!s || sscanf(s, "%d-%d-%d%*[ T]%d:%d:%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday,
                     &tm.tm_hour, &tm.tm_min, &tm.tm_sec) != 6)
        return 0;
    tm.tm_year -= 1900;
    tm.tm_mon -= 1;
    *out = timegm(&tm);
    return 1;
}

static void format_time(time_t t, char *buf, size_t n)
{
    struct tm tm;
    gmtime_r(&t, &tm);
    strftime(buf, n, "%Y-%m-%d %H:%M:%S", &tm);
}

/* The recording of a channel that holds t, or the next one: [*from, *to). */
static void recording_at(int channel, time_t t, time_t *from, time_t *to)
{
    time_t offset = (channel - 1) * 15 * 60;
    time_t hour = (t - offset) / 3600 * 3600 + offset;
    if (t >= hour + 30 * 60) hour += 3600;
    *from = hour;
    *to = hour + 30 * 60;
}

/* Fills buf with one H.264 access unit; returns its length. */
static int make_frame(unsigned char *buf, int iframe, const char *text)
{
    static const unsigned char sps[] = {0, 0, 0, 1, 0x67, 0x42, 0xc0, 0x0a, 0xda, 0x0f, 0x0a, 0x68, 0x40};
    static const unsigned char pps[] = {0, 0, 0, 1, 0x68, 0xce, 0x3c, 0x80};
    static const unsigned char idr[] = {0, 0, 0, 1, 0x65, 0x88, 0x84, 0x21, 0xa0, 0x3f};
    static const unsigned char pslice[] = {0, 0, 0, 1, 0x41, 0x9a, 0x21, 0x6c, 0x41};
    static const unsigned char uuid[16] = {0x53, 0x33, 0x35, 0x2d, 0x73, 0x74, 0x61, 0x6e,
                                           0x64, 0x2d, 0x69, 0x6e, 0x2d, 0x53, 0x45, 0x49};
    int n = 0, len = (int)strlen(text);
    if (iframe) {
        memcpy(buf + n, sps, sizeof sps); n += sizeof sps;
        memcpy(buf + n, pps, sizeof pps); n += sizeof pps;
    }
    /* SEI, user data unregistered (payload type 5) carrying the text */
    buf[n++] = 0; buf[n++] = 0; buf[n++] = 0; buf[n++] = 1; buf[n++] = 0x06; buf[n++] = 5;
    buf[n++] = (unsigned char)(16 + len);
    memcpy(buf + n, uuid, 16); n += 16;
    memcpy(buf + n, text, len); n += len;
    buf[n++] = 0x80;
    if (iframe) { memcpy(buf + n, idr, sizeof idr); n += sizeof idr; }
    else { memcpy(buf + n, pslice, sizeof pslice); n += sizeof pslice; }
    return n;
}

static void *session_thread(void *arg)
{
    session *s = arg;
    unsigned int seq = 0;
    unsigned char data[256];
    char text[128], when[32];
    while (1) {
        usleep(FRAME_MS * 1000);
        pthread_mutex_lock(&lock);
        if (s->stop) { pthread_mutex_unlock(&lock); break; }
        if (s->paused) { pthread_mutex_unlock(&lock); continue; }
        av_frame f;
        memset(&f, 0, sizeof f);
        int iframe = s->force_i || seq % 10 == 0;
        s->force_i = 0;
        if (s->live) {
            struct timespec now;
            clock_gettime(CLOCK_REALTIME, &now);
            f.nAbsoluteTimeStamp = (int64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
            snprintf(text, sizeof text, "S35 live ch=%d stream=%d frame=%u", s->channel, s->id, seq);
        } else {
            time_t from, to;
            recording_at(s->channel, s->pos_ms_base, &from, &to);
            if (from > s->pos_ms_base) { s->pos_ms_base = from; s->pos_ms = 0; iframe = 1; }
            if (s->pos_ms_base >= s->end) { pthread_mutex_unlock(&lock); continue; } /* end reached */
            f.nAbsoluteTimeStamp = (int64_t)s->pos_ms_base * 1000 + s->pos_ms;
            format_time(s->pos_ms_base, when, sizeof when);
            snprintf(text, sizeof text, "S35 playback ch=%d time=%s.%03d", s->channel, when, s->pos_ms);
            s->pos_ms += FRAME_MS * s->rate;
            s->pos_ms_base += s->pos_ms / 1000;
            s->pos_ms %= 1000;
        }
        f.nStreamFormat = 1;
        f.nEncoderType = 1; /* H.264 */
        f.nCameraNo = s->channel;
        f.nSequenceId = seq;
        f.nFrameType = iframe ? 1 : 2;
        f.nRelativeTimeStamp = (int64_t)seq * FRAME_MS;
        f.nFrameRate = 1000 / FRAME_MS;
        f.nImageWidth = 64;
        f.nImageHeight = 48;
        f.nStreamId = s->id;
        f.nDataLength = (unsigned int)make_frame(data, iframe, text);
        f.nFrameBufLen = sizeof data;
        f.pszData = (char *)data;
        stream_cb cb = s->cb;
        unsigned int handle = s->handle;
        int id = s->id;
        void *user = s->user;
        pthread_mutex_unlock(&lock);
        cb(handle, id, &f, user);
        seq++;
    }
    return NULL;
}

static int start_session(unsigned int handle, int channel, int live, time_t pos, time_t end,
                         stream_cb cb, void *user)
{
    pthread_mutex_lock(&lock);
    if (!valid(handle)) { pthread_mutex_unlock(&lock); return ERR_HANDLE; }
    if (!valid_chn(channel) || !cb) { pthread_mutex_unlock(&lock); return ERR_PARAM; }
    for (int i = 0; i < MAX_SESSIONS; i++) {
        session *s = &sessions[i];
        if (s->used) continue;
        memset(s, 0, sizeof *s);
        s->used = 1; s->live = live; s->id = next_stream++; s->channel = channel;
        s->handle = handle; s->pos_ms_base = pos; s->end = end; s->rate = 1; s->force_i = 1;
        s->cb = cb; s->user = user;
        pthread_create(&s->thread, NULL, session_thread, s);
        int id = s->id;
        pthread_mutex_unlock(&lock);
        return id;
    }
    pthread_mutex_unlock(&lock);
    return ERR_STATE;
}

/* Called with the lock held; the session, or NULL. */
static session *find(unsigned int handle, int id, int live)
{
    if (!valid(handle)) return NULL;
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (sessions[i].used && !sessions[i].stop && sessions[i].id == id && sessions[i].live == live)
            return &sessions[i];
    return NULL;
}

static void stop_session(session *s) /* lock held on entry and on return */
{
    s->stop = 1;
    pthread_t t = s->thread;
    pthread_mutex_unlock(&lock);
    pthread_join(t, NULL);
    pthread_mutex_lock(&lock);
    s->used = 0;
}

static int stop(unsigned int handle, int id, int live)
{
    pthread_mutex_lock(&lock);
    session *s = find(handle, id, live);
    if (s) stop_session(s);
    pthread_mutex_unlock(&lock);
    return s ? 0 : ERR_HANDLE;
}

static char *dup_text(const char *text)
{
    char *p = malloc(strlen(text) + 1);
    strcpy(p, text);
    return p;
}

/* ---- device ---- */

int sdks_dev_init(void *param)
{
    (void)param;
    pthread_mutex_lock(&lock);
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

void sdks_dev_quit(void)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (sessions[i].used && !sessions[i].stop) stop_session(&sessions[i]);
    initialized = 0;
    conn_handle = 0;
    ptz_open = 0;
    memset(talk, 0, sizeof talk);
    pthread_mutex_unlock(&lock);
}

unsigned int sdks_dev_conn_ssl(const char *ip, unsigned short port, const char *user, const char *password,
                               disconnect_cb cb, void *p_user, void *p_param)
{
    (void)cb; (void)p_user; (void)p_param;
    unsigned int handle = 0;
    pthread_mutex_lock(&lock);
    if (initialized && ip && user && password && port != 0 &&
        (strncmp(ip, "127.", 4) == 0 || strcmp(ip, "localhost") == 0) &&
        strcmp(user, "admin") == 0 && strcmp(password, "s35admin") == 0)
        handle = conn_handle = next_handle++;
    pthread_mutex_unlock(&lock);
    return handle;
}

int sdks_dev_get_chn_info(unsigned int handle, char **result)
{
    pthread_mutex_lock(&lock);
    int ok = valid(handle);
    pthread_mutex_unlock(&lock);
    if (!ok) return ERR_HANDLE;
    *result = dup_text("{\"chnNum\":2,\"chns\":["
                       "{\"chn\":1,\"name\":\"Camera 1\",\"online\":1,\"ptz\":1},"
                       "{\"chn\":2,\"name\":\"Camera 2\",\"online\":1,\"ptz\":0}]}");
    return 0;
}

void sdks_free_result(void *result) { free(result); }

void S35_FreeBuffer(void *buf) { free(buf); }

/* ---- snapshot: a 64x48 greyscale baseline JPEG of flat 8x8 blocks ---- */

typedef struct { unsigned char *p; int n, acc, bits; } bitwriter;

static void put_bits(bitwriter *w, int value, int count)
{
    for (int i = count - 1; i >= 0; i--) {
        w->acc = (w->acc << 1) | ((value >> i) & 1);
        if (++w->bits == 8) {
            w->p[w->n++] = (unsigned char)w->acc;
            if (w->acc == 0xff) w->p[w->n++] = 0;
            w->acc = w->bits = 0;
        }
    }
}

static int snapshot_jpeg(int channel, unsigned char *out)
{
    static const unsigned char jfif[] = {0xff, 0xd8, 0xff, 0xe0, 0, 16, 'J', 'F', 'I', 'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0,
                                         0xff, 0xdb, 0, 67, 0}; /* then 64 quantisers, all 8 */
    static const unsigned char rest[] = {
        0xff, 0xc0, 0, 11, 8, 0, 48, 0, 64, 1, 1, 0x11, 0,
        /* DC table: categories 0..11, all 4-bit codes; AC table: only EOB, code "0" */
        0xff, 0xc4, 0, 31, 0x00, 0, 0, 0, 12, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
        0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11,
        0xff, 0xc4, 0, 20, 0x10, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
        0xff, 0xda, 0, 8, 1, 1, 0x00, 0, 63, 0};
    int n = 0;
    memcpy(out, jfif, sizeof jfif); n += sizeof jfif;
    memset(out + n, 8, 64); n += 64;
    memcpy(out + n, rest, sizeof rest); n += sizeof rest;
    bitwriter w = {out + n, 0, 0, 0};
    int prev = 0;
    for (int by = 0; by < 6; by++)
        for (int bx = 0; bx < 8; bx++) {
            int level = ((bx + by) % 2 ? 40 : 200) - 30 * (channel - 1) + 4 * bx;
            int dc = level - 128, diff = dc - prev, mag = diff < 0 ? -diff : diff, cat = 0;
            prev = dc;
            while (mag >> cat) cat++;
            put_bits(&w, cat, 4);
            if (cat) put_bits(&w, diff < 0 ? diff + (1 << cat) - 1 : diff, cat);
            put_bits(&w, 0, 1); /* EOB */
        }
    if (w.bits) put_bits(&w, 0x7f, 8 - w.bits);
    n += w.n;
    out[n++] = 0xff;
    out[n++] = 0xd9;
    return n;
}

int S35_GetSnapData(void *device, int channel, int timeout, int quality, unsigned char **buf,
                    int *size, int *height, int *width)
{
    (void)timeout; (void)quality;
    pthread_mutex_lock(&lock);
    int ok = valid((unsigned int)(uintptr_t)device);
    pthread_mutex_unlock(&lock);
    if (!ok) return ERR_HANDLE;
    if (!valid_chn(channel)) return ERR_PARAM;
    *buf = malloc(512);
    *size = snapshot_jpeg(channel, *buf);
    *height = 48;
    *width = 64;
    return 0;
}

/* ---- live ---- */

int sdks_dev_live_start(unsigned int handle, int channel, int stream_type, stream_cb cb, void *user)
{
    if (stream_type < 1 || stream_type > 3) return ERR_PARAM;
    return start_session(handle, channel, 1, 0, 0, cb, user);
}

void sdks_dev_live_stop(unsigned int handle, int stream_id) { stop(handle, stream_id, 1); }

int sdks_set_iframe_video(unsigned int handle, int stream_id)
{
    pthread_mutex_lock(&lock);
    session *s = find(handle, stream_id, 1);
    if (s) s->force_i = 1;
    pthread_mutex_unlock(&lock);
    return s ? 0 : ERR_HANDLE;
}

/* ---- playback ---- */

int sdks_dev_pb_get_rec_date_list(unsigned int handle, int channel, int mode, const char *start_time,
                                  const char *end_time, char **result)
{
    (void)mode;
    time_t start, end, from, to;
    pthread_mutex_lock(&lock);
    int ok = valid(handle);
    pthread_mutex_unlock(&lock);
    if (!ok) return ERR_HANDLE;
    if (!valid_chn(channel) || !parse_time(start_time, &start) || !parse_time(end_time, &end) || end <= start)
        return ERR_PARAM;
    char *text = malloc(64 * 64 + 64), a[32], b[32];
    int n = sprintf(text, "{\"chn\":%d,\"records\":[", channel), count = 0;
    for (recording_at(channel, start, &from, &to); from < end && count < 64; recording_at(channel, to, &from, &to)) {
        format_time(from < start ? start : from, a, sizeof a);
        format_time(to > end ? end : to, b, sizeof b);
        n += sprintf(text + n, "%s{\"start\":\"%s\",\"end\":\"%s\"}", count++ ? "," : "", a, b);
    }
    sprintf(text + n, "]}");
    *result = text;
    return 0;
}

int sdks_dev_pb_start(unsigned int handle, int channel, int stream_type, const char *start_time,
                      const char *end_time, stream_cb cb, void *user)
{
    time_t start, end;
    if (stream_type < 1 || stream_type > 3) return ERR_PARAM;
    if (!parse_time(start_time, &start) || !parse_time(end_time, &end) || end <= start) return ERR_PARAM;
    return start_session(handle, channel, 0, start, end, cb, user);
}

void sdks_dev_pb_stop(unsigned int handle, int stream_id) { stop(handle, stream_id, 0); }

static int pb_set(unsigned int handle, int stream_id, int paused, int rate, const char *seek)
{
    time_t t = 0;
    if (seek && !parse_time(seek, &t)) return ERR_PARAM;
    if (rate < 0 || rate > 16) return ERR_PARAM;
    pthread_mutex_lock(&lock);
    session *s = find(handle, stream_id, 0);
    if (s) {
        if (paused >= 0) s->paused = paused;
        if (rate > 0) s->rate = rate;
        if (seek) { s->pos_ms_base = t; s->pos_ms = 0; s->force_i = 1; }
    }
    pthread_mutex_unlock(&lock);
    return s ? 0 : ERR_HANDLE;
}

int sdks_dev_pb_pause(unsigned int handle, int stream_id) { return pb_set(handle, stream_id, 1, 0, NULL); }
int sdks_dev_pb_resume(unsigned int handle, int stream_id) { return pb_set(handle, stream_id, 0, 0, NULL); }
int sdks_dev_pb_seek(unsigned int handle, int stream_id, const char *time) { return pb_set(handle, stream_id, -1, 0, time); }

int sdks_dev_pb_video_speed(unsigned int handle, int stream_id, int rate)
{
    return rate < 1 ? ERR_PARAM : pb_set(handle, stream_id, -1, rate, NULL);
}

/* ---- PTZ (channel 1 only; sdks_dev_ptz_open first) ---- */

int sdks_dev_ptz_open(unsigned int handle)
{
    pthread_mutex_lock(&lock);
    int ok = valid(handle);
    if (ok) ptz_open = 1;
    pthread_mutex_unlock(&lock);
    return ok ? 0 : ERR_HANDLE;
}

static int ptz(unsigned int handle, int channel, int flag, int lo, int hi, const char *what, int value)
{
    pthread_mutex_lock(&lock);
    int rc = !valid(handle) ? ERR_HANDLE : !ptz_open ? ERR_STATE
             : channel != 1 || flag < lo || flag > hi ? ERR_PARAM : 0;
    pthread_mutex_unlock(&lock);
    if (rc == 0) fprintf(stderr, "S35 stand-in: ptz %s ch=%d flag=%d value=%d\n", what, channel, flag, value);
    return rc;
}

int sdks_dev_ptz_stop(unsigned int handle, int channel) { return ptz(handle, channel, 0, 0, 0, "stop", 0); }
int sdks_dev_ptz_rotate(unsigned int handle, int channel, int flag, int speed) { return ptz(handle, channel, flag, 1, 8, "rotate", speed); }
int sdks_dev_ptz_zoom(unsigned int handle, int channel, int flag, int speed) { return ptz(handle, channel, flag, 9, 10, "zoom", speed); }
int sdks_dev_ptz_focus(unsigned int handle, int channel, int flag) { return ptz(handle, channel, flag, 11, 12, "focus", 0); }
int sdks_dev_ptz_iris(unsigned int handle, int channel, int flag) { return ptz(handle, channel, flag, 13, 14, "iris", 0); }

int sdks_dev_ptz_preset(unsigned int handle, int channel, int preset, int flag)
{
    if (preset < 1 || preset > 255) return ERR_PARAM;
    return ptz(handle, channel, flag, 0, 0x7f, "preset", preset);
}

/* ---- talk ---- */

int sdks_dev_talk_start(unsigned int handle, int channel, intercom_cb cb, void *user)
{
    (void)cb; (void)user;
    pthread_mutex_lock(&lock);
    int rc = !valid(handle) ? ERR_HANDLE : !valid_chn(channel) ? ERR_PARAM : talk[channel] ? ERR_STATE : 0;
    if (rc == 0) talk[channel] = 1;
    pthread_mutex_unlock(&lock);
    return rc;
}

void sdks_dev_talk_stop(unsigned int handle, int channel)
{
    pthread_mutex_lock(&lock);
    if (valid(handle) && valid_chn(channel)) talk[channel] = 0;
    pthread_mutex_unlock(&lock);
}

int sdks_dev_mic_send_data(unsigned int handle, int channel, const unsigned char *data, int len)
{
    pthread_mutex_lock(&lock);
    int ok = valid(handle);
    pthread_mutex_unlock(&lock);
    if (!ok) return ERR_HANDLE;
    if (!data || len <= 0) return ERR_PARAM;
    unsigned int sum = 0;
    for (int i = 0; i < len; i++) sum += data[i];
    fprintf(stderr, "S35 stand-in: speaker played %d bytes on channel %d (sum %u)\n", len, channel, sum);
    return 0;
}
