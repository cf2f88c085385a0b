/* Stand-in for Windows GDI (gdi32.dll, user32.dll) as ImageConverter.ConvertPixelFormat uses it:
   under Mono an HBITMAP is a libgdiplus GpBitmap, and BitBlt into a 1 or 8 bpp DIB section maps
   each source pixel to the nearest entry of the section's palette. */
#include <stdlib.h>
#include <stdint.h>

typedef struct { int x, y, w, h; } Rect;
typedef struct { unsigned w, h; int stride, format; unsigned char *scan0; uintptr_t reserved; char gdiplus[64]; } Data;
typedef struct { unsigned flags, count, argb[256]; } Palette;
typedef struct { uint32_t size; int32_t width, height; int16_t planes, bits; uint32_t compression, sizeImage;
    int32_t xppm, yppm; uint32_t clrUsed, clrImportant, colors[256]; } BitmapInfo;
typedef struct { void *bitmap; } Dc;

int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, void **bitmap);
int GdipSetImagePalette(void *image, const Palette *palette);
int GdipGetImagePaletteSize(void *image, int *size);
int GdipGetImagePalette(void *image, Palette *palette, int size);
int GdipGetImagePixelFormat(void *image, int *format);
int GdipBitmapLockBits(void *bitmap, const Rect *rect, unsigned mode, int format, Data *data);
int GdipBitmapUnlockBits(void *bitmap, Data *data);
int GdipDisposeImage(void *image);

#define ARGB32 0x26200A
#define INDEXED1 0x30101
#define INDEXED8 0x30803

static Dc screen;

int DeleteObject(void *object) { return GdipDisposeImage(object) == 0; }
int InvalidateRect(void *hwnd, void *rect, int erase) { return 1; }
void *GetDC(void *hwnd) { return &screen; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(Dc)); }
int ReleaseDC(void *hwnd, void *dc) { return 1; }
int DeleteDC(void *dc) { free(dc); return 1; }

void *SelectObject(void *dc, void *object)
{
    void *old = ((Dc *)dc)->bitmap;
    ((Dc *)dc)->bitmap = object;
    return old;
}

void *CreateDIBSection(void *dc, const BitmapInfo *bmi, unsigned usage, void **bits, void *section, unsigned offset)
{
    void *bitmap = NULL;
    Palette palette = { 0, bmi->clrUsed ? bmi->clrUsed : 1u << bmi->bits };
    Rect all = { 0, 0, bmi->width, abs(bmi->height) };
    Data data;
    if ((bmi->bits != 1 && bmi->bits != 8) ||
        GdipCreateBitmapFromScan0(all.w, all.h, 0, bmi->bits == 1 ? INDEXED1 : INDEXED8, NULL, &bitmap))
        return NULL;
    for (unsigned i = 0; i < palette.count; i++)
        palette.argb[i] = 0xFF000000u | bmi->colors[i];
    GdipSetImagePalette(bitmap, &palette);
    *bits = NULL;
    if (!GdipBitmapLockBits(bitmap, &all, 1, bmi->bits == 1 ? INDEXED1 : INDEXED8, &data))
    {
        *bits = data.scan0;
        GdipBitmapUnlockBits(bitmap, &data);
    }
    return bitmap;
}

int BitBlt(void *dst, int xd, int yd, int w, int h, void *src, int xs, int ys, int rop)
{
    void *to = ((Dc *)dst)->bitmap, *from = ((Dc *)src)->bitmap;
    Rect rs = { xs, ys, w, h }, rd = { xd, yd, w, h };
    Palette palette;
    Data in, out;
    int format, size;
    if (GdipGetImagePixelFormat(to, &format) || (format != INDEXED1 && format != INDEXED8) ||
        GdipGetImagePaletteSize(to, &size) || GdipGetImagePalette(to, &palette, size) ||
        GdipBitmapLockBits(from, &rs, 1, ARGB32, &in))
        return 0;
    if (GdipBitmapLockBits(to, &rd, 2, format, &out))
    {
        GdipBitmapUnlockBits(from, &in);
        return 0;
    }
    for (int y = 0; y < h; y++)
    {
        uint32_t *px = (uint32_t *)(in.scan0 + y * in.stride);
        unsigned char *row = out.scan0 + y * out.stride;
        for (int x = 0; x < w; x++)
        {
            unsigned best = 0, bestDistance = ~0u;
            for (unsigned i = 0; i < palette.count; i++)
            {
                int r = (int)(px[x] >> 16 & 255) - (int)(palette.argb[i] >> 16 & 255);
                int g = (int)(px[x] >> 8 & 255) - (int)(palette.argb[i] >> 8 & 255);
                int b = (int)(px[x] & 255) - (int)(palette.argb[i] & 255);
                unsigned distance = r * r + g * g + b * b;
                if (distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            if (format == INDEXED8)
                row[x] = best;
            else if (best)
                row[x >> 3] |= 0x80 >> (x & 7);
            else
                row[x >> 3] &= ~(0x80 >> (x & 7));
        }
    }
    GdipBitmapUnlockBits(from, &in);
    GdipBitmapUnlockBits(to, &out);
    return 1;
}
