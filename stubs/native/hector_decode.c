/* Replacement for hector_decode.dll (not the original library): the MJPEG decoding pipelines that
   BriveTix calls, written from its callers, JPEG through libjpeg, frames handed back as YUY2. */
#include <stdio.h>
#include <stdlib.h>
#include <jpeglib.h>
#include "yuy2.h"

typedef void (*ProgressCallback)(int value);
typedef void (*FrameCallback)(int pipelineIndex, void *frameData, int frameSize);

typedef struct {
    int width, height, started;
    FrameCallback frameCallback;
} Pipeline;

static Pipeline *pipelines;
static int pipelineCount;

int InitDecoder(int numPipelines)
{
    free(pipelines);
    pipelines = calloc(numPipelines, sizeof(Pipeline));
    pipelineCount = numPipelines;
    return 0;
}

int Decode(int pipelineIndex, int frameWidth, int frameHeight, ProgressCallback progressCallback, FrameCallback frameCallback)
{
    if (pipelineIndex < 0 || pipelineIndex >= pipelineCount)
        return -1;
    Pipeline *p = &pipelines[pipelineIndex];
    p->width = frameWidth;
    p->height = frameHeight;
    p->frameCallback = frameCallback;
    progressCallback(pipelineIndex);
    return 0;
}

int StartDecoder(int pipelineIndex)
{
    if (pipelineIndex < 0 || pipelineIndex >= pipelineCount)
        return -1;
    pipelines[pipelineIndex].started = 1;
    return 0;
}

/* Decodes synchronously, so every frame has been handed back when DecodeFrame returns. */
int Sync(int pipelineIndex)
{
    return 0;
}

int DecodeFrame(int pipelineIndex, unsigned char *src, unsigned long size)
{
    if (pipelineIndex < 0 || pipelineIndex >= pipelineCount || !pipelines[pipelineIndex].started)
        return -1;
    Pipeline *p = &pipelines[pipelineIndex];

    struct jpeg_decompress_struct cinfo;
    struct jpeg_error_mgr jerr;
    cinfo.err = jpeg_std_error(&jerr);
    jpeg_create_decompress(&cinfo);
    jpeg_mem_src(&cinfo, src, size);
    jpeg_read_header(&cinfo, TRUE);
    cinfo.out_color_space = JCS_YCbCr;
    jpeg_start_decompress(&cinfo);
    if ((int)cinfo.output_width != p->width || (int)cinfo.output_height != p->height || cinfo.output_components != 3) {
        jpeg_destroy_decompress(&cinfo);
        return -1;
    }

    int frameSize = p->width * p->height * 2;
    unsigned char *yuy2 = malloc(frameSize);
    unsigned char *row = malloc(p->width * 3);
    while (cinfo.output_scanline < cinfo.output_height) {
        unsigned char *out = yuy2 + cinfo.output_scanline * p->width * 2;
        JSAMPROW rows[1] = { row };
        jpeg_read_scanlines(&cinfo, rows, 1);
        for (int x = 0; x < p->width; x += 2) {
            int x1 = x + 1 < p->width ? x + 1 : x;
            pack_pair(out, x, p->width, row[x * 3], row[x1 * 3],
                      (row[x * 3 + 1] + row[x1 * 3 + 1]) / 2.0, (row[x * 3 + 2] + row[x1 * 3 + 2]) / 2.0);
        }
    }
    jpeg_finish_decompress(&cinfo);
    jpeg_destroy_decompress(&cinfo);
    free(row);

    p->frameCallback(pipelineIndex, yuy2, frameSize);
    free(yuy2);
    return 0;
}
