/* Working replacement for RMProtoOptimizer, the maker's redundancy codec for the custom-data link,
 * which cannot be had here. Written from RmType.cs and RedundancyThread, not from the maker's code.
 *
 * Frame: 1-byte sequence number, then packets, each behind a 2-byte little-endian length.
 * Encoder: packets queued by encode_in are packed by encode_out_priority into one frame of at most
 * RM_PROTO_OPTIM_PACKS_COMBINE_SIZE bytes (a larger packet goes alone); encode_out_normal sends the
 * last frame once more while it is younger than RM_PROTO_OPTIM_PACK_TIMEOUT_US (the redundancy).
 * Decoder: decode_in drops a frame whose sequence number equals the last one taken (a repeat), else
 * queues its packets; decode_out hands out one packet a call. Output never exceeds OUT_MAX bytes. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PACK_MAX_NUM 60       /* RM_PROTO_ENCODE_RDY_PACK_MAX_NUM, RM_PROTO_DECODE_RDY_PACK_MAX_NUM */
#define OUT_MAX 500           /* the buffers RedundancyThread passes */
#define COMBINE_SIZE 300      /* RM_PROTO_OPTIM_PACKS_COMBINE_SIZE */
#define PACK_TIMEOUT_US 500000 /* RM_PROTO_OPTIM_PACK_TIMEOUT_US */
#define LEN_SIZE 2

typedef void (*log_fn)(const char *log);

struct pack
{
    uint16_t len;
    uint8_t data[OUT_MAX];
};

struct pack_queue
{
    struct pack packs[PACK_MAX_NUM];
    int head, count;
};

struct rm_proto_optim
{
    struct pack_queue encode_queue;
    uint8_t encode_seq;
    uint8_t last_frame[OUT_MAX];
    int last_frame_len;
    uint64_t last_frame_time_us;
    int last_frame_repeated;

    struct pack_queue decode_queue;
    int decode_last_seq;
};

static log_fn log_output;

static void log_line(const char *format, int value)
{
    char line[128];
    if (!log_output)
        return;
    snprintf(line, sizeof line, format, value);
    log_output(line);
}

static void queue_push(struct pack_queue *q, const uint8_t *data, uint16_t len)
{
    if (len == 0 || len > OUT_MAX - 1 - LEN_SIZE)
    {
        log_line("rm_proto_optim: packet of %d bytes dropped, too large", len);
        return;
    }
    if (q->count == PACK_MAX_NUM)
    {
        log_line("rm_proto_optim: queue full, packet of %d bytes dropped", len);
        return;
    }
    struct pack *p = &q->packs[(q->head + q->count++) % PACK_MAX_NUM];
    p->len = len;
    memcpy(p->data, data, len);
}

static struct pack *queue_front(struct pack_queue *q)
{
    return q->count ? &q->packs[q->head] : NULL;
}

static void queue_pop(struct pack_queue *q)
{
    q->head = (q->head + 1) % PACK_MAX_NUM;
    q->count--;
}

void *rm_proto_optim_encode_init(void)
{
    struct rm_proto_optim *desc = calloc(1, sizeof *desc);
    desc->decode_last_seq = -1;
    return desc;
}

int get_malloc_size(void)
{
    return (int)sizeof(struct rm_proto_optim);
}

int Regist_Log_Outpu_INFO(log_fn callback)
{
    log_output = callback;
    return 0;
}

void rm_proto_optim_encode_in(struct rm_proto_optim *desc, const uint8_t *data, uint16_t len, uint64_t time_us)
{
    (void)time_us;
    queue_push(&desc->encode_queue, data, len);
}

int rm_proto_optim_encode_out_priority(struct rm_proto_optim *desc, uint8_t *buf, uint64_t time_us)
{
    struct pack *p = queue_front(&desc->encode_queue);
    if (!p)
        return 0;
    int len = 0;
    buf[len++] = ++desc->encode_seq;
    /* the first packet always goes, the others while the frame stays within COMBINE_SIZE */
    while (p && (len == 1 || len + LEN_SIZE + p->len <= COMBINE_SIZE))
    {
        buf[len++] = (uint8_t)(p->len & 0xFF);
        buf[len++] = (uint8_t)(p->len >> 8);
        memcpy(buf + len, p->data, p->len);
        len += p->len;
        queue_pop(&desc->encode_queue);
        p = queue_front(&desc->encode_queue);
    }
    memcpy(desc->last_frame, buf, len);
    desc->last_frame_len = len;
    desc->last_frame_time_us = time_us;
    desc->last_frame_repeated = 0;
    return len;
}

int rm_proto_optim_encode_out_normal(struct rm_proto_optim *desc, uint8_t *buf, uint64_t time_us)
{
    if (desc->last_frame_len == 0 || desc->last_frame_repeated ||
        time_us - desc->last_frame_time_us >= PACK_TIMEOUT_US)
        return 0;
    desc->last_frame_repeated = 1;
    memcpy(buf, desc->last_frame, desc->last_frame_len);
    return desc->last_frame_len;
}

void rm_proto_optim_decode_in(struct rm_proto_optim *desc, const uint8_t *data, uint16_t len)
{
    if (len < 1)
        return;
    if (data[0] == desc->decode_last_seq)
    {
        log_line("rm_proto_optim: frame %d dropped, a repeat", data[0]);
        return;
    }
    desc->decode_last_seq = data[0];
    int pos = 1;
    while (pos + LEN_SIZE <= len)
    {
        uint16_t pack_len = (uint16_t)(data[pos] | (data[pos + 1] << 8));
        pos += LEN_SIZE;
        if (pack_len == 0 || pos + pack_len > len)
        {
            log_line("rm_proto_optim: frame %d malformed, rest dropped", data[0]);
            return;
        }
        queue_push(&desc->decode_queue, data + pos, pack_len);
        pos += pack_len;
    }
}

int rm_proto_optim_decode_out(struct rm_proto_optim *desc, uint8_t *buf)
{
    struct pack *p = queue_front(&desc->decode_queue);
    if (!p)
        return 0;
    int len = p->len;
    memcpy(buf, p->data, len);
    queue_pop(&desc->decode_queue);
    return len;
}
