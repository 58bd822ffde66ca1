/*
 * Stand-in for Windows GDI (gdi32/user32) under Mono on Linux.
 *
 * The library draws its screen captures through a handful of GDI calls on the device context
 * that Graphics.GetHdc() returns. Under Mono that handle is libgdiplus's GpGraphics, so each call
 * here draws through libgdiplus's flat API on it: the graphics is released from its "busy" DC
 * state for the drawing (GdipReleaseDC) and taken back afterwards (GdipGetDC). Fonts are the
 * GpFont handles that Font.ToHfont() returns under Mono.
 *
 * Only the entry points the library calls are here; the per-DC state (colors, background mode,
 * text alignment, selected font) is kept in a small table keyed by the DC handle. A lock guards
 * the object list and the table, since captures may run on several threads.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int GpStatus;
typedef void GpGraphics;
typedef void GpBrush;
typedef void GpImage;
typedef void GpFont;
typedef void GpStringFormat;
typedef struct { float X, Y, Width, Height; } RectF;

GpStatus GdipGetDC(GpGraphics *graphics, void **hdc);
GpStatus GdipReleaseDC(GpGraphics *graphics, void *hdc);
GpStatus GdipCreateSolidFill(uint32_t argb, GpBrush **brush);
GpStatus GdipDeleteBrush(GpBrush *brush);
GpStatus GdipFillRectangleI(GpGraphics *graphics, GpBrush *brush, int x, int y, int width, int height);
GpStatus GdipCreateBitmapFromScan0(int width, int height, int stride, int format, uint8_t *scan0, GpImage **bitmap);
GpStatus GdipDisposeImage(GpImage *image);
GpStatus GdipCreateTexture(GpImage *image, int wrapMode, GpBrush **texture);
GpStatus GdipCreateStringFormat(int flags, int language, GpStringFormat **format);
GpStatus GdipSetStringFormatAlign(GpStringFormat *format, int align);
GpStatus GdipDeleteStringFormat(GpStringFormat *format);
GpStatus GdipDrawString(GpGraphics *graphics, const uint16_t *text, int length, const GpFont *font,
	const RectF *layout, const GpStringFormat *format, const GpBrush *brush);
GpStatus GdipSetClipRectI(GpGraphics *graphics, int x, int y, int width, int height, int combineMode);
GpStatus GdipResetClip(GpGraphics *graphics);

#define PixelFormat32bppARGB 0x26200A
#define WrapModeTile 0
#define StringAlignmentNear 0
#define StringAlignmentCenter 1
#define StringAlignmentFar 2
#define StringFormatFlagsNoWrap 0x1000
#define CombineModeReplace 0

#define ETO_OPAQUE 2
#define ETO_CLIPPED 4
#define TA_CENTER 6
#define TA_RIGHT 2
#define OPAQUE 2

typedef struct { int32_t left, top, right, bottom; } RECT;

/* Objects made here; DeleteObject ignores any other handle (such as a font). */
enum { OBJ_SOLID = 1, OBJ_PATTERN, OBJ_BITMAP };
typedef struct Object {
	int kind;
	uint32_t color;        /* OBJ_SOLID: COLORREF */
	int width, height;     /* OBJ_PATTERN, OBJ_BITMAP */
	uint8_t *bits;         /* word-aligned rows of 1-bit pixels */
	struct Object *next;
} Object;

static Object *objects;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static Object *find_object(void *handle)
{
	Object *o;
	pthread_mutex_lock(&lock);
	for (o = objects; o && o != handle; o = o->next)
		;
	pthread_mutex_unlock(&lock);
	return o;
}

static Object *new_object(int kind)
{
	Object *o = calloc(1, sizeof(Object));
	o->kind = kind;
	pthread_mutex_lock(&lock);
	o->next = objects;
	objects = o;
	pthread_mutex_unlock(&lock);
	return o;
}

typedef struct {
	void *hdc;
	uint32_t text, back;
	int bk_mode, align;
	void *font;
} DcState;

#define MAX_DC 64
static DcState dcs[MAX_DC];

static DcState *dc_state(void *hdc)
{
	DcState *slot = NULL;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_DC; i++) {
		if (dcs[i].hdc == hdc) {
			pthread_mutex_unlock(&lock);
			return &dcs[i];
		}
		if (!dcs[i].hdc && !slot)
			slot = &dcs[i];
	}
	if (!slot)
		slot = &dcs[0];
	slot->hdc = hdc;
	slot->text = 0x000000;
	slot->back = 0xFFFFFF;
	slot->bk_mode = OPAQUE;
	slot->align = 0;
	slot->font = NULL;
	pthread_mutex_unlock(&lock);
	return slot;
}

static uint32_t argb(uint32_t colorref)
{
	return 0xFF000000u | ((colorref & 0xFF) << 16) | (colorref & 0xFF00) | ((colorref >> 16) & 0xFF);
}

static void fill_solid(void *hdc, int x, int y, int width, int height, uint32_t colorref)
{
	GpBrush *brush;
	if (GdipCreateSolidFill(argb(colorref), &brush) == 0) {
		GdipFillRectangleI(hdc, brush, x, y, width, height);
		GdipDeleteBrush(brush);
	}
}

/* A pattern is tiled from the DC's origin: 0 bits take the text color, 1 bits the background. */
static void fill_pattern(void *hdc, const RECT *rc, const Object *pattern, const DcState *state)
{
	int w = pattern->width, h = pattern->height, stride = ((w + 15) / 16) * 2;
	uint32_t *pixels = malloc((size_t)w * h * 4);
	for (int y = 0; y < h; y++)
		for (int x = 0; x < w; x++) {
			int bit = (pattern->bits[y * stride + x / 8] >> (7 - x % 8)) & 1;
			pixels[y * w + x] = argb(bit ? state->back : state->text);
		}
	GpImage *bitmap;
	GpBrush *texture;
	if (GdipCreateBitmapFromScan0(w, h, w * 4, PixelFormat32bppARGB, (uint8_t *)pixels, &bitmap) == 0) {
		if (GdipCreateTexture(bitmap, WrapModeTile, &texture) == 0) {
			GdipFillRectangleI(hdc, texture, rc->left, rc->top, rc->right - rc->left, rc->bottom - rc->top);
			GdipDeleteBrush(texture);
		}
		GdipDisposeImage(bitmap);
	}
	free(pixels);
}

uint32_t SetTextColor(void *hdc, uint32_t color)
{
	DcState *s = dc_state(hdc);
	uint32_t old = s->text;
	s->text = color;
	return old;
}

uint32_t SetBkColor(void *hdc, uint32_t color)
{
	DcState *s = dc_state(hdc);
	uint32_t old = s->back;
	s->back = color;
	return old;
}

int SetBkMode(void *hdc, int mode)
{
	DcState *s = dc_state(hdc);
	int old = s->bk_mode;
	s->bk_mode = mode;
	return old;
}

unsigned SetTextAlign(void *hdc, unsigned align)
{
	DcState *s = dc_state(hdc);
	unsigned old = (unsigned)s->align;
	s->align = (int)align;
	return old;
}

void *SelectObject(void *hdc, void *obj)
{
	DcState *s = dc_state(hdc);
	void *old = s->font;
	s->font = obj;
	return old;
}

void *CreateSolidBrush(uint32_t color)
{
	Object *o = new_object(OBJ_SOLID);
	o->color = color;
	return o;
}

void *CreateBitmap(int width, int height, unsigned planes, unsigned bitsPerPixel, const void *bits)
{
	if (planes != 1 || bitsPerPixel != 1 || width <= 0 || height <= 0)
		return NULL;
	Object *o = new_object(OBJ_BITMAP);
	size_t size = (size_t)((width + 15) / 16) * 2 * height;
	o->width = width;
	o->height = height;
	o->bits = calloc(1, size);
	if (bits)
		memcpy(o->bits, bits, size);
	return o;
}

void *CreatePatternBrush(void *bitmap)
{
	Object *b = find_object(bitmap);
	if (!b || b->kind != OBJ_BITMAP)
		return NULL;
	Object *o = new_object(OBJ_PATTERN);
	size_t size = (size_t)((b->width + 15) / 16) * 2 * b->height;
	o->width = b->width;
	o->height = b->height;
	o->bits = malloc(size);
	memcpy(o->bits, b->bits, size);
	return o;
}

int DeleteObject(void *obj)
{
	Object *o = NULL;
	pthread_mutex_lock(&lock);
	for (Object **p = &objects; *p; p = &(*p)->next) {
		if (*p == obj) {
			o = *p;
			*p = o->next;
			break;
		}
	}
	pthread_mutex_unlock(&lock);
	if (!o)
		return 0;
	free(o->bits);
	free(o);
	return 1;
}

int FillRect(void *hdc, const RECT *rc, void *brush)
{
	Object *o = find_object(brush);
	if (!o || !rc || rc->right <= rc->left || rc->bottom <= rc->top)
		return 0;
	GdipReleaseDC(hdc, hdc);
	if (o->kind == OBJ_SOLID)
		fill_solid(hdc, rc->left, rc->top, rc->right - rc->left, rc->bottom - rc->top, o->color);
	else if (o->kind == OBJ_PATTERN)
		fill_pattern(hdc, rc, o, dc_state(hdc));
	void *again;
	GdipGetDC(hdc, &again);
	return o->kind != OBJ_BITMAP;
}

int ExtTextOutW(void *hdc, int x, int y, unsigned options, const RECT *rc, const uint16_t *text, unsigned count, const int *dx)
{
	(void)dx;
	DcState *s = dc_state(hdc);
	GdipReleaseDC(hdc, hdc);
	if (rc && (options & ETO_OPAQUE))
		fill_solid(hdc, rc->left, rc->top, rc->right - rc->left, rc->bottom - rc->top, s->back);
	if (rc && (options & ETO_CLIPPED))
		GdipSetClipRectI(hdc, rc->left, rc->top, rc->right - rc->left, rc->bottom - rc->top, CombineModeReplace);
	if (s->font && count > 0) {
		/* The layout box is wide around x, so near, centred and far alignment all put the text
		 * where GDI's TA_LEFT, TA_CENTER and TA_RIGHT would. */
		const float wide = 4096.0f;
		RectF layout = { (float)x, (float)y, wide, wide };
		int align = StringAlignmentNear;
		if ((s->align & TA_CENTER) == TA_CENTER) {
			layout.X = x - wide / 2;
			align = StringAlignmentCenter;
		} else if (s->align & TA_RIGHT) {
			layout.X = x - wide;
			align = StringAlignmentFar;
		}
		GpStringFormat *format;
		GpBrush *brush;
		if (GdipCreateStringFormat(StringFormatFlagsNoWrap, 0, &format) == 0) {
			GdipSetStringFormatAlign(format, align);
			if (GdipCreateSolidFill(argb(s->text), &brush) == 0) {
				GdipDrawString(hdc, text, (int)count, s->font, &layout, format, brush);
				GdipDeleteBrush(brush);
			}
			GdipDeleteStringFormat(format);
		}
	}
	if (rc && (options & ETO_CLIPPED))
		GdipResetClip(hdc);
	void *again;
	GdipGetDC(hdc, &again);
	return 1;
}
