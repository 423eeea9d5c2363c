/* Plain stand-in for RC150.dll, the transmitter maker's video decoder and renderer, which cannot
 * be had here. It decodes and shows nothing: the init calls succeed, a decoder start asks for an
 * I-frame through the registered callback, and once the stream then holds an H.264 IDR unit the
 * request is cancelled through the other callback. SetUdpTarget reports its target in the log. */
#include <stdio.h>

typedef int (*log_output_fn)(int level, const char *log);
typedef void (*request_fn)(void);

enum { LOG_SUCC = 0, LOG_LOG = 1, LOG_WARNING = 2, LOG_ERROR = 3 };

static log_output_fn log_output;
static request_fn request_iframe;
static request_fn request_cancel_iframe;
static volatile int waiting_for_iframe;

static void log_line(const char *text)
{
    if (log_output)
        log_output(LOG_LOG, text);
}

int RC150Init(void)
{
    log_line("RC150 stand-in: init");
    return 1;
}

int RC150DecodeInit(void)
{
    log_line("RC150 stand-in: decoder init");
    return 1;
}

int RC150SoftDecodeInit(void)
{
    log_line("RC150 stand-in: soft decoder init");
    return 1;
}

int StartDecodeThread(void)
{
    waiting_for_iframe = 1;
    if (request_iframe)
        request_iframe();
    return 1;
}

int EndDecodeThread(void)
{
    waiting_for_iframe = 0;
    return 1;
}

/* An H.264 start code (00 00 01) followed by a NAL unit of type 5 (IDR). */
static int holds_idr(const unsigned char *data, int length)
{
    for (int i = 0; i + 3 < length; i++)
    {
        if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1 && (data[i + 3] & 0x1F) == 5)
            return 1;
    }
    return 0;
}

int OnRecvVideoStream(const unsigned char *data, int length)
{
    if (waiting_for_iframe && holds_idr(data, length))
    {
        waiting_for_iframe = 0;
        if (request_cancel_iframe)
            request_cancel_iframe();
    }
    return length;
}

void FreeMemory(void *buffer)
{
    (void)buffer;
}

int RC150Release(void)
{
    return 1;
}

void RegisterLogOutput(log_output_fn fn)
{
    log_output = fn;
}

void RegisterRequestIFrame(request_fn fn)
{
    request_iframe = fn;
}

void RegisterRequestCancelIFrame(request_fn fn)
{
    request_cancel_iframe = fn;
}

void SetUdpTarget(const char *ip)
{
    char line[128];
    snprintf(line, sizeof line, "RC150 stand-in: SetUdpTarget '%s'", ip ? ip : "");
    log_line(line);
}
