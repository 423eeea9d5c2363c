/* Plain stand-in for ClientVideoRecord.dll, the maker's screen recorder, which cannot be had here.
 * It records nothing: Start creates the output file and writes one line with the parameters,
 * Stop closes it and calls the stop callback. The global_* set does the same for its own file.
 * Every call reports a line through the log callback. Paths and codecs come as UTF-16. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef void (*log_fn)(const char *msg);
typedef void (*stop_fn)(void);

struct writer
{
    const char *name;
    int width, height, fps, bitrate_kbps;
    char path[1024];
    char codec[64];
    FILE *file;
    stop_fn on_stop;
};

static log_fn log_output;
static struct writer local_writer = { .name = "writer" };
static struct writer global_writer = { .name = "global writer" };

static void log_line(const struct writer *w, const char *what)
{
    char line[1200];
    if (!log_output)
        return;
    snprintf(line, sizeof line, "ClientVideoRecord stand-in: %s %s %s", w->name, what, w->path);
    log_output(line);
}

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

static int init(struct writer *w, int width, int height, const uint16_t *path, int fps, const uint16_t *codec, int bitrate_kbps)
{
    if (w->file)
    {
        log_line(w, "init refused while recording");
        return 0;
    }
    utf16_to_utf8(path, w->path, sizeof w->path);
    utf16_to_utf8(codec, w->codec, sizeof w->codec);
    w->width = width;
    w->height = height;
    w->fps = fps;
    w->bitrate_kbps = bitrate_kbps;
    if (!w->path[0])
    {
        log_line(w, "init refused: empty path");
        return 0;
    }
    log_line(w, "init");
    return 1;
}

static int start(struct writer *w)
{
    if (w->file || !w->path[0])
    {
        log_line(w, "start refused");
        return 0;
    }
    w->file = fopen(w->path, "w");
    if (!w->file)
    {
        log_line(w, "start failed to create");
        return 0;
    }
    fprintf(w->file, "ClientVideoRecord stand-in: %dx%d %d fps codec %s bitrate %d kbps\n",
            w->width, w->height, w->fps, w->codec, w->bitrate_kbps);
    fflush(w->file);
    log_line(w, "start");
    return 1;
}

static void stop(struct writer *w)
{
    if (!w->file)
    {
        log_line(w, "stop: not recording");
        return;
    }
    fclose(w->file);
    w->file = NULL;
    log_line(w, "stop");
    if (w->on_stop)
        w->on_stop();
}

void ffmpeg_writer_SetLogCallback(log_fn cb) { log_output = cb; }
void ffmpeg_writer_SetStopCallback(stop_fn cb) { local_writer.on_stop = cb; }
int ffmpeg_writer_InitW(int width, int height, const uint16_t *path, int fps, const uint16_t *codec)
{
    return init(&local_writer, width, height, path, fps, codec, 0);
}
int ffmpeg_writer_Start(void) { return start(&local_writer); }
void ffmpeg_writer_Stop(void) { stop(&local_writer); }
int ffmpeg_writer_IsRunning(void) { return local_writer.file != NULL; }

void ffmpeg_writer_global_SetStopCallback(stop_fn cb) { global_writer.on_stop = cb; }
int ffmpeg_writer_global_InitW(int width, int height, const uint16_t *path, int fps, const uint16_t *codec, int bitrate_kbps)
{
    return init(&global_writer, width, height, path, fps, codec, bitrate_kbps);
}
int ffmpeg_writer_global_Start(void) { return start(&global_writer); }
void ffmpeg_writer_global_Stop(void) { stop(&global_writer); }
int ffmpeg_writer_global_IsRunning(void) { return global_writer.file != NULL; }
