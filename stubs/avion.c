/* Plain stand-in for avion.dll, the AVION native media engine, which cannot be had here.
 * It renders nothing, opens no window, plays no sound and runs no neural model. It plays
 * files of raw 16x16 RGBA8 frames (1024 bytes each) at 25 fps through the functions that
 * AvionHost and AvionWindow call. All its state lives in the caller's storage; a mutex guards
 * what the window thread and the caller share. */
#define _POSIX_C_SOURCE 199309L
#include <assert.h>
#include <stdalign.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <threads.h>
#include <time.h>

enum { OK = 0, ERROR_INVALID_ARGUMENT = 1, ERROR_STATE = 3, ERROR_UNSUPPORTED = 4,
       ERROR_OPEN = 5, ERROR_REFUSED = 7, ERROR_EMPTY = 8 };
enum { MODULE_NEURAL = 8, MODULE_TELEMETRY = 32, MODULE_ALL = 63 };
enum { PLAYBACK_WINDOW = 0, PLAYBACK_HOST = 1, OUTPUT_TEXTURE = 1 };
enum { DECODER_NONE = 0, DECODER_SOFTWARE = 1, TENSOR_F32 = 1, TENSOR_FOVEA = 0 };
enum { SIDE = 16, FRAME_BYTES = SIDE * SIDE * 4, FRAME_TIME = 400000, SLOTS = 3 };
enum { OPENED = 1, STATE, POSITION, SEEK_LANDED, COMMAND, ENDED = 7 };
enum { END_MEDIA, END_STOPPED };
enum { EVENTS = 64, POSTED = 16, TEXT = 64 };

typedef struct {
    uint32_t struct_size, kind;
    int64_t time, position, duration, latency;
    uint32_t command_id;
    int32_t status, paused, muted;
    float volume, speed;
    uint32_t width, height, reason, lost;
} media_event;

typedef struct {
    uint32_t struct_size, modules;
    uint8_t reserved0[40];
    int32_t visible;
    uint8_t reserved1[48];
    int32_t playback;
    uint32_t audio_rate, audio_channels;
    uint8_t reserved2[48];
    uint32_t output_width, output_height, output_flags, output_format;
} media_config;

typedef struct {
    uint32_t struct_size, count, width, height, format, generation;
    void *texture[SLOTS];
    uint8_t reserved[32];
} media_output_textures;

typedef struct {
    uint32_t struct_size, index;
    uint64_t fence_value;
    int64_t pts;
    uint32_t generation, sequence, transfer;
} media_output_frame;

typedef struct {
    uint32_t struct_size, flags;
    int64_t pts;
    uint32_t sequence;
    uint8_t reserved0[116];
    uint32_t object_count;
    uint8_t reserved1[332];
} media_frame_telemetry;

typedef struct {
    uint32_t struct_size, width, height, channels, format, normalize, region, flags;
    float left, top, right, bottom;
} media_tensor_request;

typedef struct {
    uint32_t struct_size, region;
    uint8_t reserved[16];
    int64_t pts;
    uint64_t bytes;
    uint32_t target_track_id, flags;
} media_tensor_info;

static_assert(sizeof(media_config) == 176 && offsetof(media_config, playback) == 100
    && offsetof(media_config, output_width) == 160, "Config");
static_assert(sizeof(media_event) == 80 && offsetof(media_event, reason) == 72, "Event");
static_assert(sizeof(media_output_textures) == 80, "OutputTextures");
static_assert(sizeof(media_output_frame) == 40, "OutputFrame");
static_assert(sizeof(media_frame_telemetry) == 472
    && offsetof(media_frame_telemetry, object_count) == 136, "FrameTelemetry");
static_assert(sizeof(media_tensor_request) == 48, "TensorRequest");
static_assert(sizeof(media_tensor_info) == 48 && offsetof(media_tensor_info, pts) == 24, "TensorInfo");

typedef struct {
    media_config config;
    FILE *file;
    int64_t frames, position, previous, shown;
    int anchored, paused, ended, ready;
    uint32_t sequence, held[SLOTS];
    uint64_t fence;
    uint8_t pixels[FRAME_BYTES];
    mtx_t lock;
    int stop;
    uint32_t first, count, lost, posted_count;
    media_event events[EVENTS];
    struct { uint32_t id; char text[TEXT]; } posted[POSTED];
} engine;

static int64_t monotonic(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 10000000 + t.tv_nsec / 100;
}

/* Queues an event, or drops it and counts it as lost when the queue is full. */
static void push(engine *e, media_event event)
{
    if (e->count == EVENTS) {
        e->lost++;
        return;
    }
    event.struct_size = sizeof event;
    event.time = monotonic();
    e->events[(e->first + e->count++) % EVENTS] = event;
}

uint32_t media_api_version(void) { return 17; }
size_t media_engine_storage_bytes(void) { return sizeof(engine); }
size_t media_engine_storage_alignment(void) { return alignof(engine); }

void media_engine_config_init(media_config *config)
{
    memset(config, 0, sizeof *config);
    config->struct_size = sizeof *config;
    config->visible = 1;
    config->modules = MODULE_ALL;
    config->playback = PLAYBACK_WINDOW;
}

int media_engine_create(const media_config *config, void *storage, size_t bytes, engine **out)
{
    if (config->struct_size != sizeof *config || !storage || bytes < sizeof(engine)
        || (uintptr_t)storage % alignof(engine) || ((config->output_flags & OUTPUT_TEXTURE)
            && (!config->output_width || !config->output_height)))
        return ERROR_INVALID_ARGUMENT;
    engine *e = storage;
    memset(e, 0, sizeof *e);
    e->config = *config;
    e->shown = -1;
    mtx_init(&e->lock, mtx_plain);
    *out = e;
    return OK;
}

int media_engine_open(engine *e, const char *utf8_path)
{
    FILE *file = fopen(utf8_path, "rb");
    long size = file && fseek(file, 0, SEEK_END) == 0 ? ftell(file) : -1;
    if (size < FRAME_BYTES) {
        if (file) fclose(file);
        return ERROR_OPEN;
    }
    mtx_lock(&e->lock);
    if (e->file) fclose(e->file);
    e->file = file;
    e->frames = size / FRAME_BYTES;
    e->position = 0;
    e->shown = -1;
    e->anchored = e->paused = e->ended = e->ready = e->stop = 0;
    e->sequence = 0;
    push(e, (media_event){ .kind = OPENED, .duration = e->frames * FRAME_TIME,
        .width = SIDE, .height = SIDE });
    mtx_unlock(&e->lock);
    return OK;
}

int media_engine_close(engine *e)
{
    if (!e->file) return ERROR_STATE;
    fclose(e->file);
    e->file = NULL;
    e->shown = -1;
    e->ready = 0;
    return OK;
}

void media_engine_destroy(engine *e)
{
    media_engine_close(e);
    mtx_destroy(&e->lock);
}

uint32_t media_query_video_decoder(engine *e) { return e->file ? DECODER_SOFTWARE : DECODER_NONE; }

/* Presents the frame at the position: 1 for a new frame, 0 for the same, -1 once ended. */
static int present(engine *e)
{
    if (e->position >= e->frames * FRAME_TIME) {
        e->ended = 1;
        return -1;
    }
    int64_t index = e->position / FRAME_TIME;
    if (index == e->shown) return 0;
    e->shown = index;
    e->sequence++;
    e->ready = (e->config.output_flags & OUTPUT_TEXTURE) != 0;
    fseek(e->file, (long)(index * FRAME_BYTES), SEEK_SET);
    fread(e->pixels, 1, FRAME_BYTES, e->file);
    return 1;
}

int media_engine_step(engine *e, int64_t now100ns)
{
    if (e->config.playback != PLAYBACK_HOST) return ERROR_STATE;
    if (!e->file || e->ended) return ERROR_EMPTY;
    if (e->anchored && !e->paused) e->position += now100ns - e->previous;
    e->previous = now100ns;
    e->anchored = 1;
    return present(e) < 0 ? ERROR_EMPTY : OK;
}

int media_engine_pump_audio(engine *e, float *output, uint32_t frames, int64_t now100ns)
{
    memset(output, 0, (size_t)frames * e->config.audio_channels * sizeof *output);
    return OK;
}

/* Applies "play", "pause" or "seek <seconds>". */
static int apply(engine *e, const char *text)
{
    if (!e->file) return ERROR_STATE;
    if (strcmp(text, "play") == 0 || strcmp(text, "pause") == 0) {
        e->paused = strcmp(text, "pause") == 0;
        return OK;
    }
    if (strncmp(text, "seek ", 5) != 0) return ERROR_UNSUPPORTED;
    char *end;
    double seconds = strtod(text + 5, &end);
    if (end == text + 5 || *end || !(seconds >= 0 && seconds * 1e7 < e->frames * FRAME_TIME))
        return ERROR_INVALID_ARGUMENT;
    e->position = (int64_t)(seconds * 1e7 + 0.5);
    e->ended = 0;
    return OK;
}

int media_engine_command(engine *e, const char *utf8) { return apply(e, utf8); }

int media_engine_post_command(engine *e, const char *utf8, uint32_t command_id)
{
    if (strlen(utf8) >= TEXT) return ERROR_INVALID_ARGUMENT;
    mtx_lock(&e->lock);
    int status = e->posted_count < POSTED ? OK : ERROR_REFUSED;
    if (status == OK) {
        e->posted[e->posted_count].id = command_id;
        strcpy(e->posted[e->posted_count++].text, utf8);
    }
    mtx_unlock(&e->lock);
    return status;
}

void media_engine_stop(engine *e)
{
    mtx_lock(&e->lock);
    e->stop = 1;
    mtx_unlock(&e->lock);
}

/* Window playback: plays in real time, a turn about every 10 ms, until the end or a stop. */
int media_engine_run(engine *e)
{
    if (e->config.playback != PLAYBACK_WINDOW || !e->file) return ERROR_STATE;
    int64_t previous = monotonic();
    for (;;) {
        mtx_lock(&e->lock);
        for (uint32_t i = 0; i < e->posted_count; i++) {
            const char *text = e->posted[i].text;
            int status = apply(e, text);
            push(e, (media_event){ .kind = COMMAND, .command_id = e->posted[i].id,
                .status = status });
            if (status == OK)
                push(e, text[0] == 's' ? (media_event){ .kind = SEEK_LANDED, .position = e->position }
                    : (media_event){ .kind = STATE, .paused = e->paused });
        }
        e->posted_count = 0;
        int64_t now = monotonic();
        if (!e->paused) e->position += now - previous;
        previous = now;
        int shown = e->stop ? -1 : present(e);
        if (shown > 0) push(e, (media_event){ .kind = POSITION, .position = e->position });
        if (shown < 0)
            push(e, (media_event){ .kind = ENDED, .reason = e->stop ? END_STOPPED : END_MEDIA });
        mtx_unlock(&e->lock);
        if (shown < 0) return OK;
        thrd_sleep(&(struct timespec){ .tv_nsec = 10000000 }, NULL);
    }
}

int media_engine_poll_event(engine *e, media_event *event)
{
    if (event->struct_size != sizeof *event) return ERROR_INVALID_ARGUMENT;
    mtx_lock(&e->lock);
    int status = e->count ? OK : ERROR_EMPTY;
    if (status == OK) {
        *event = e->events[e->first];
        event->lost = e->lost;
        e->lost = 0;
        e->first = (e->first + 1) % EVENTS;
        e->count--;
    }
    mtx_unlock(&e->lock);
    return status;
}

int media_query_frame_telemetry(engine *e, media_frame_telemetry *telemetry)
{
    if (!(e->config.modules & MODULE_TELEMETRY)) return ERROR_UNSUPPORTED;
    if (telemetry->struct_size != sizeof *telemetry) return ERROR_INVALID_ARGUMENT;
    if (e->shown < 0) return ERROR_EMPTY;
    telemetry->flags = telemetry->object_count = 0;
    telemetry->pts = e->shown * FRAME_TIME;
    telemetry->sequence = e->sequence;
    return OK;
}

void media_tensor_request_init(media_tensor_request *request)
{
    *request = (media_tensor_request){ .struct_size = sizeof *request, .width = 224,
        .height = 224, .channels = 3, .format = TENSOR_F32, .normalize = 1,
        .region = TENSOR_FOVEA, .right = 1, .bottom = 1 };
}

size_t media_tensor_bytes(const media_tensor_request *request)
{
    return (size_t)request->width * request->height * request->channels * sizeof(float);
}

int media_export_foveated_tensor(engine *e, const media_tensor_request *request,
    float *tensor, size_t bytes, media_tensor_info *info)
{
    if (!(e->config.modules & MODULE_NEURAL)) return ERROR_UNSUPPORTED;
    if (bytes != media_tensor_bytes(request)) return ERROR_INVALID_ARGUMENT;
    if (e->shown < 0) return ERROR_EMPTY;
    for (uint32_t c = 0; c < 3 && c < request->channels; c++)
        for (uint32_t y = 0; y < request->height; y++)
            for (uint32_t x = 0; x < request->width; x++) {
                uint32_t pixel = y * SIDE / request->height * SIDE + x * SIDE / request->width;
                float value = e->pixels[pixel * 4 + c];
                *tensor++ = request->normalize ? value / 255 : value;
            }
    info->region = request->region;
    info->pts = e->shown * FRAME_TIME;
    info->bytes = bytes;
    return OK;
}

int media_engine_query_output_textures(engine *e, media_output_textures *textures)
{
    if (!(e->config.output_flags & OUTPUT_TEXTURE)) return ERROR_UNSUPPORTED;
    textures->count = SLOTS;
    textures->width = e->config.output_width;
    textures->height = e->config.output_height;
    textures->format = e->config.output_format;
    textures->generation = 1;
    for (int i = 0; i < SLOTS; i++)
        textures->texture[i] = &e->held[i]; /* handles: the slots' addresses */
    return OK;
}

int media_engine_acquire_output_frame(engine *e, media_output_frame *frame)
{
    if (!(e->config.output_flags & OUTPUT_TEXTURE)) return ERROR_UNSUPPORTED;
    uint32_t i = 0;
    while (i < SLOTS && e->held[i]) i++;
    if (!e->ready || i == SLOTS) return ERROR_EMPTY;
    e->held[i] = 1;
    e->ready = 0;
    frame->index = i;
    frame->pts = e->shown * FRAME_TIME;
    frame->sequence = e->sequence;
    frame->generation = 1;
    frame->fence_value = ++e->fence;
    return OK;
}

int media_engine_release_output_frame(engine *e, uint32_t index, uint64_t hostFenceValue)
{
    if (index >= SLOTS) return ERROR_INVALID_ARGUMENT;
    if (!e->held[index]) return ERROR_STATE;
    e->held[index] = 0;
    return OK;
}
