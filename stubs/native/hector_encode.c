/* Replacement for hector_encode.dll (not the original library): the MJPEG encoding pipelines and
   colour conversions that BriveTix calls, written from its callers, JPEG through libjpeg. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <jpeglib.h>
#include "yuy2.h"

typedef void (*ProgressCallback)(int value);
typedef void (*FrameCallback)(void *frameData, int frameSize);

typedef struct {
    int width, height, quality, started;
    FrameCallback frameCallback;
} Pipeline;

static Pipeline *pipelines;
static int pipelineCount;

int Init(int numPipelines)
{
    free(pipelines);
    pipelines = calloc(numPipelines, sizeof(Pipeline));
    pipelineCount = numPipelines;
    return 0;
}

int Encode(const char *outputType, const char *destination, int pipelineIndex, ProgressCallback progressCallback,
           FrameCallback frameCallback, unsigned short quality, int h264, unsigned short frameWidth, unsigned short frameHeight)
{
    if (pipelineIndex < 0 || pipelineIndex >= pipelineCount)
        return -1;
    Pipeline *p = &pipelines[pipelineIndex];
    p->width = frameWidth;
    p->height = frameHeight;
    p->quality = quality;
    p->frameCallback = frameCallback;
    progressCallback(pipelineIndex);
    return 0;
}

int StartPipeline(int pipelineIndex)
{
    if (pipelineIndex < 0 || pipelineIndex >= pipelineCount)
        return -1;
    pipelines[pipelineIndex].started = 1;
    return 0;
}

void *GetSession(int pipelineIndex)
{
    if (pipelineIndex < 0 || pipelineIndex >= pipelineCount)
        return NULL;
    return &pipelines[pipelineIndex];
}

int ProcessNextFrameInMemory(int pipelineIndex, unsigned char *src, unsigned int size)
{
    if (pipelineIndex < 0 || pipelineIndex >= pipelineCount)
        return -1;
    Pipeline *p = &pipelines[pipelineIndex];
    if (!p->started || size < (unsigned int)(p->width * p->height * 2))
        return -1;

    struct jpeg_compress_struct cinfo;
    struct jpeg_error_mgr jerr;
    unsigned char *jpeg = NULL;
    unsigned long jpegSize = 0;
    unsigned char *row = malloc(p->width * 3);

    cinfo.err = jpeg_std_error(&jerr);
    jpeg_create_compress(&cinfo);
    jpeg_mem_dest(&cinfo, &jpeg, &jpegSize);
    cinfo.image_width = p->width;
    cinfo.image_height = p->height;
    cinfo.input_components = 3;
    cinfo.in_color_space = JCS_YCbCr;
    jpeg_set_defaults(&cinfo);
    jpeg_set_quality(&cinfo, p->quality, TRUE);
    jpeg_start_compress(&cinfo, TRUE);
    while (cinfo.next_scanline < cinfo.image_height) {
        const unsigned char *line = src + cinfo.next_scanline * p->width * 2;
        for (int x = 0; x < p->width; x++) {
            int y, u, v;
            unpack_pixel(line, x, p->width, &y, &u, &v);
            row[x * 3] = y;
            row[x * 3 + 1] = u;
            row[x * 3 + 2] = v;
        }
        JSAMPROW rows[1] = { row };
        jpeg_write_scanlines(&cinfo, rows, 1);
    }
    jpeg_finish_compress(&cinfo);
    jpeg_destroy_compress(&cinfo);
    free(row);

    p->frameCallback(jpeg, (int)jpegSize);
    free(jpeg);
    return 0;
}

static void to_yuy2(unsigned char *dest, const unsigned char *src, int width, int height, int bpp)
{
    for (int row = 0; row < height; row++) {
        const unsigned char *in = src + row * width * bpp;
        unsigned char *out = dest + row * width * 2;
        for (int x = 0; x < width; x += 2) {
            int x1 = x + 1 < width ? x + 1 : x;
            double y[2], u = 0, v = 0;
            for (int i = 0; i < 2; i++) {
                const unsigned char *px = in + (i ? x1 : x) * bpp;
                double b = px[0], g = px[1], r = px[2];
                y[i] = 0.299 * r + 0.587 * g + 0.114 * b;
                u += (-0.168736 * r - 0.331264 * g + 0.5 * b + 128) / 2;
                v += (0.5 * r - 0.418688 * g - 0.081312 * b + 128) / 2;
            }
            pack_pair(out, x, width, y[0], y[1], u, v);
        }
    }
}

static void from_yuy2(unsigned char *dest, const unsigned char *src, int width, int height, int bpp)
{
    for (int row = 0; row < height; row++) {
        const unsigned char *in = src + row * width * 2;
        unsigned char *out = dest + row * width * bpp;
        for (int x = 0; x < width; x++) {
            int y, u, v;
            unpack_pixel(in, x, width, &y, &u, &v);
            unsigned char *px = out + x * bpp;
            px[0] = clamp255(y + 1.772 * (u - 128));
            px[1] = clamp255(y - 0.344136 * (u - 128) - 0.714136 * (v - 128));
            px[2] = clamp255(y + 1.402 * (v - 128));
            if (bpp == 4)
                px[3] = 255;
        }
    }
}

int BGRtoYUY2(unsigned char *dest, const unsigned char *src, int width, int height)
{
    to_yuy2(dest, src, width, height, 3);
    return 0;
}

int BGRAtoYUY2(unsigned char *dest, const unsigned char *src, int width, int height)
{
    to_yuy2(dest, src, width, height, 4);
    return 0;
}

int YUY2toBGR(unsigned char *dest, const unsigned char *src, int width, int height)
{
    from_yuy2(dest, src, width, height, 3);
    return 0;
}

int YUY2toBGRA(unsigned char *dest, const unsigned char *src, int width, int height)
{
    from_yuy2(dest, src, width, height, 4);
    return 0;
}
