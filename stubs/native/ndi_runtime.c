/*
 * STAND-IN for the NDI 6 runtime (libndi.so.6 on Linux; Processing.NDI.Lib.x64.dll on Windows,
 * where the real runtime is installed and this file is not built). It exports only the C functions
 * NdiCaptureSource calls, with the SDK's struct layouts. A finder sees one fixed source,
 * "NDI-STANDIN (Test Pattern)"; a receiver connected to that name delivers a 1280x720 UYVY test
 * pattern (colour bars with a moving white bar) paced at 50 fps, one malloc'd buffer per frame
 * that NDIlib_recv_free_video_v2 frees. A receiver connected to any other name receives nothing.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define STANDIN_SOURCE_NAME "NDI-STANDIN (Test Pattern)"
#define STANDIN_SOURCE_URL "127.0.0.1:5961"
#define FRAME_W 1280
#define FRAME_H 720
#define FPS_N 50
#define FOURCC_UYVY 0x59565955

typedef struct { const char *p_ndi_name; const char *p_url_address; } NDIlib_source_t;
typedef struct { bool show_local_sources; const char *p_groups; const char *p_extra_ips; } NDIlib_find_create_t;
typedef struct {
    NDIlib_source_t source_to_connect_to;
    int color_format;
    int bandwidth;
    bool allow_video_fields;
    const char *p_ndi_recv_name;
} NDIlib_recv_create_v3_t;
typedef struct {
    int xres, yres;
    int FourCC;
    int frame_rate_N, frame_rate_D;
    float picture_aspect_ratio;
    int frame_format_type;
    int64_t timecode;
    uint8_t *p_data;
    int line_stride_in_bytes;
    const char *p_metadata;
    int64_t timestamp;
} NDIlib_video_frame_v2_t;

enum { FRAME_TYPE_NONE = 0, FRAME_TYPE_VIDEO = 1 };

typedef struct { int changed_reported; } finder_t;
typedef struct { int connected; double start_ms; int64_t frame_index; } receiver_t;

static const NDIlib_source_t standin_sources[1] = { { STANDIN_SOURCE_NAME, STANDIN_SOURCE_URL } };

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

static void sleep_ms(double ms)
{
    if (ms <= 0) return;
    struct timespec ts = { (time_t)(ms / 1000), (long)((ms - (time_t)(ms / 1000) * 1000.0) * 1e6) };
    nanosleep(&ts, NULL);
}

bool NDIlib_initialize(void) { return true; }

void *NDIlib_find_create_v2(const NDIlib_find_create_t *settings)
{
    (void)settings;
    return calloc(1, sizeof(finder_t));
}

/* Reports a change once (the stand-in source is there from the start), then waits out the timeout. */
bool NDIlib_find_wait_for_sources(void *instance, uint32_t timeout_ms)
{
    finder_t *f = instance;
    if (f && !f->changed_reported) { f->changed_reported = 1; return true; }
    sleep_ms(timeout_ms);
    return false;
}

const NDIlib_source_t *NDIlib_find_get_current_sources(void *instance, uint32_t *count)
{
    if (count) *count = instance ? 1 : 0;
    return instance ? standin_sources : NULL;
}

void NDIlib_find_destroy(void *instance) { free(instance); }

void *NDIlib_recv_create_v3(const NDIlib_recv_create_v3_t *settings)
{
    receiver_t *r = calloc(1, sizeof(receiver_t));
    if (r && settings && settings->source_to_connect_to.p_ndi_name)
        r->connected = strcmp(settings->source_to_connect_to.p_ndi_name, STANDIN_SOURCE_NAME) == 0;
    if (r) r->start_ms = now_ms();
    return r;
}

void NDIlib_recv_connect(void *instance, const NDIlib_source_t *source)
{
    receiver_t *r = instance;
    if (!r) return;
    r->connected = source && source->p_ndi_name && strcmp(source->p_ndi_name, STANDIN_SOURCE_NAME) == 0;
    r->start_ms = now_ms();
    r->frame_index = 0;
}

static void draw_pattern(uint8_t *p, int64_t index)
{
    /* 75% colour bars: white, yellow, cyan, green, magenta, red, blue (BT.709 limited range). */
    static const double rgb[7][3] = { {191,191,191}, {191,191,0}, {0,191,191}, {0,191,0}, {191,0,191}, {191,0,0}, {0,0,191} };
    uint8_t y[7], u[7], v[7];
    for (int i = 0; i < 7; i++) {
        double r = rgb[i][0], g = rgb[i][1], b = rgb[i][2];
        y[i] = (uint8_t)(16 + 219 * (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255 + 0.5);
        u[i] = (uint8_t)(128 + 224 * (-0.1146 * r - 0.3854 * g + 0.5 * b) / 255 + 0.5);
        v[i] = (uint8_t)(128 + 224 * (0.5 * r - 0.4542 * g - 0.0458 * b) / 255 + 0.5);
    }
    int moving_x = (int)(index * 8 % FRAME_W) & ~1;
    uint8_t *row = p;
    for (int x = 0; x < FRAME_W; x += 2) {
        int bar = x * 7 / FRAME_W;
        int moving = x >= moving_x && x < moving_x + 24;
        row[x * 2 + 0] = moving ? 128 : u[bar];
        row[x * 2 + 1] = moving ? 235 : y[bar];
        row[x * 2 + 2] = moving ? 128 : v[bar];
        row[x * 2 + 3] = moving ? 235 : y[bar];
    }
    for (int line = 1; line < FRAME_H; line++)
        memcpy(p + (size_t)line * FRAME_W * 2, row, FRAME_W * 2);
}

/* Waits for the next frame time within the timeout; a late caller skips to the current frame. */
int NDIlib_recv_capture_v2(void *instance, NDIlib_video_frame_v2_t *video, void *audio, void *metadata, uint32_t timeout_ms)
{
    (void)audio; (void)metadata;
    receiver_t *r = instance;
    if (!r || !r->connected || !video) { sleep_ms(timeout_ms); return FRAME_TYPE_NONE; }

    double period = 1000.0 / FPS_N;
    double now = now_ms();
    double due = r->start_ms + r->frame_index * period;
    if (now - due > period) {
        r->frame_index = (int64_t)((now - r->start_ms) / period);
        due = r->start_ms + r->frame_index * period;
    }
    if (due - now > timeout_ms) { sleep_ms(timeout_ms); return FRAME_TYPE_NONE; }
    sleep_ms(due - now);

    uint8_t *data = malloc((size_t)FRAME_W * FRAME_H * 2);
    if (!data) return FRAME_TYPE_NONE;
    draw_pattern(data, r->frame_index);

    memset(video, 0, sizeof(*video));
    video->xres = FRAME_W;
    video->yres = FRAME_H;
    video->FourCC = FOURCC_UYVY;
    video->frame_rate_N = FPS_N * 1000;
    video->frame_rate_D = 1000;
    video->picture_aspect_ratio = (float)FRAME_W / FRAME_H;
    video->frame_format_type = 1; /* progressive */
    video->timecode = (int64_t)(due * 10000.0);
    video->p_data = data;
    video->line_stride_in_bytes = FRAME_W * 2;
    video->timestamp = video->timecode;
    r->frame_index++;
    return FRAME_TYPE_VIDEO;
}

void NDIlib_recv_free_video_v2(void *instance, const NDIlib_video_frame_v2_t *video)
{
    (void)instance;
    if (video) free(video->p_data);
}

void NDIlib_recv_destroy(void *instance) { free(instance); }
