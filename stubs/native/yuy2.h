/* Shared by the hector_encode and hector_decode replacements: packed YUY2 (Y0 U Y1 V) and
   BGR/BGRA pixels, full-range BT.601 as JPEG stores them. */
#ifndef YUY2_H
#define YUY2_H

static inline unsigned char clamp255(double v)
{
    return v < 0 ? 0 : v > 255 ? 255 : (unsigned char)(v + 0.5);
}

/* Packs the pixel pair x, x+1 (when x+1 < width) of one row into YUY2. */
static inline void pack_pair(unsigned char *yuy2, int x, int width, double y0, double y1, double u, double v)
{
    yuy2[x * 2] = clamp255(y0);
    yuy2[x * 2 + 1] = clamp255(u);
    if (x + 1 < width) {
        yuy2[x * 2 + 2] = clamp255(y1);
        yuy2[x * 2 + 3] = clamp255(v);
    }
}

/* Reads pixel x of a YUY2 row as Y, Cb, Cr; a last odd pixel has no Cr and gets neutral 128. */
static inline void unpack_pixel(const unsigned char *yuy2, int x, int width, int *y, int *u, int *v)
{
    int pair = x & ~1;
    *y = yuy2[x * 2];
    *u = yuy2[pair * 2 + 1];
    *v = pair + 1 < width ? yuy2[pair * 2 + 3] : 128;
}
#endif
