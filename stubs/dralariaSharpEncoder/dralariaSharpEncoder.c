/*
 * Stand-in for the native GPU video encoder library dralariaSharpEncoder (NVENC), so that the .NET side
 * (DralaRia.SharpEncoder.NvEncoder, DralaRia.SharpOptiX.Encoder7) runs and is tested on machines without a GPU.
 * It is no real codec: the output file holds the raw frames, one packet per encoded frame, each the
 * width * height pixels read from the frame buffer given at start. Codec options, fps, bitrate, IDR rate
 * and frames per file are accepted and not used.
 *
 * Build: gcc -shared -fPIC -O2 -o libdralariaSharpEncoder.so dralariaSharpEncoder.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERR_LEN 255 /* NvEncoder passes StringBuilder(256) */

typedef struct
{
    uint32_t buffer_format;
    uint32_t max_restart_attempts;
    uint32_t restart_wait_ms;
    FILE *file;
    const unsigned char *buffer; /* frame buffer of the renderer */
    unsigned char *frame;        /* copied frame, also the packet of the last encode */
    size_t frame_size;
    uint32_t packets;            /* packets made by the last encode */
} encoder;

static encoder **encoders = NULL; /* handle i is encoders[i - 1] */
static uint32_t n_encoders = 0;

static void set_err(char *err, const char *msg)
{
    if (err)
        snprintf(err, ERR_LEN, "%s", msg);
}

static encoder *get(uint32_t hcontext, char *err)
{
    if (hcontext == 0 || hcontext > n_encoders || !encoders[hcontext - 1])
    {
        set_err(err, "Invalid encoder handle.");
        return NULL;
    }
    return encoders[hcontext - 1];
}

/* the encoder of a handle whose output file is open, else NULL */
static encoder *started(uint32_t hcontext, char *err)
{
    encoder *e = get(hcontext, err);
    if (e && !e->file)
    {
        set_err(err, "Encoder not started.");
        return NULL;
    }
    return e;
}

/* Bytes of one frame in the NVENC buffer format. */
static size_t frame_bytes(uint32_t format, size_t width, size_t height)
{
    size_t n = width * height;
    switch (format)
    {
    case 0x00000001: /* NV12 */
    case 0x00000010: /* YV12 */
    case 0x00000100: /* IYUV */
        return n * 3 / 2;
    case 0x00001000: /* YUV444 */
    case 0x00010000: /* YUV420_10BIT */
        return n * 3;
    case 0x00100000: /* YUV444_10BIT */
        return n * 6;
    default: /* 32-bit packed: ARGB, ARGB10, AYUV, ABGR, ABGR10 */
        return n * 4;
    }
}

uint32_t CreateEncoder(uint32_t cuda_ordinal, uint32_t buffer_format)
{
    (void)cuda_ordinal;
    encoder **a = realloc(encoders, (n_encoders + 1) * sizeof(encoder *));
    encoder *e = calloc(1, sizeof(encoder));
    if (!a || !e)
    {
        free(e);
        return 0;
    }
    encoders = a;
    e->buffer_format = buffer_format;
    encoders[n_encoders++] = e;
    return n_encoders;
}

void DestroyEncoder(uint32_t hcontext)
{
    encoder *e = get(hcontext, NULL);
    if (!e)
        return;
    if (e->file)
        fclose(e->file);
    free(e->frame);
    free(e);
    encoders[hcontext - 1] = NULL;
}

int StartEncoderAndOutputStream(uint32_t hcontext,
    uint32_t width, uint32_t height, void *buffer_ptr,
    const char *file_name, uint32_t fps, uint32_t avg_bitrate, uint32_t idr_interval, uint32_t frames_per_file,
    const char *user_options,
    char *err)
{
    (void)fps; (void)avg_bitrate; (void)idr_interval; (void)frames_per_file; (void)user_options;
    encoder *e = get(hcontext, err);
    if (!e)
        return -1;
    if (e->file)
    {
        set_err(err, "Encoder already started.");
        return -1;
    }
    e->frame_size = frame_bytes(e->buffer_format, width, height);
    unsigned char *frame = realloc(e->frame, e->frame_size);
    if (!frame)
    {
        set_err(err, "Out of memory.");
        return -1;
    }
    e->frame = frame;
    e->file = fopen(file_name, "wb");
    if (!e->file)
    {
        set_err(err, "Cannot open the output file.");
        return -1;
    }
    e->buffer = buffer_ptr;
    e->packets = 0;
    return 0;
}

int StopEncoder(uint32_t hcontext, char *err)
{
    encoder *e = get(hcontext, err);
    if (!e)
        return -1;
    if (!e->file)
        return 0; /* NvEncoder stops after a failed start too */
    int ret = fclose(e->file);
    e->file = NULL;
    e->packets = 0; /* nothing is left to flush */
    if (ret != 0)
    {
        set_err(err, "Cannot close the output file.");
        return -1;
    }
    return 0;
}

int CopyFrame(uint32_t hcontext, char *err)
{
    encoder *e = started(hcontext, err);
    if (!e)
        return -1;
    memcpy(e->frame, e->buffer, e->frame_size);
    return 0;
}

int EncodeFrame(uint32_t hcontext, char *err)
{
    encoder *e = started(hcontext, err);
    if (!e)
        return -1;
    if (fwrite(e->frame, 1, e->frame_size, e->file) != e->frame_size)
    {
        set_err(err, "Cannot write the output file.");
        return -1;
    }
    e->packets = 1;
    return (int)e->packets;
}

int CopyEncodeFrame(uint32_t hcontext, char *err)
{
    int ret = CopyFrame(hcontext, err);
    return ret < 0 ? ret : EncodeFrame(hcontext, err);
}

int GetPacketData(uint32_t hcontext, uint32_t idx, unsigned char **data_ptr, uint32_t *data_len)
{
    encoder *e = get(hcontext, NULL);
    if (!e || idx >= e->packets)
        return -1;
    *data_ptr = e->frame;
    *data_len = (uint32_t)e->frame_size;
    return 0;
}

int SetMaxRestartAttempts(uint32_t hcontext, uint32_t n)
{
    encoder *e = get(hcontext, NULL);
    if (!e)
        return -1;
    e->max_restart_attempts = n;
    return 0;
}

int SetRestartWaitMs(uint32_t hcontext, uint32_t n)
{
    encoder *e = get(hcontext, NULL);
    if (!e)
        return -1;
    e->restart_wait_ms = n;
    return 0;
}
