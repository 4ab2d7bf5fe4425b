/*
 * Stand-in for Windows gdi32.dll (and kernel32's GetLastError) for the HTML to PDF converter's
 * GDI32API (EvnoLix/src/EvnoLix/Convertor/PDF/GDI32API.cs) under Mono, which has no GDI:
 * Mono maps gdi32 to libgdiplus, which lacks these functions. Here no font can be selected into
 * a device context, so there are no outline metrics, widths or font data; the calls fail as
 * gdi32 fails for a font it cannot measure, and PDFDocument falls back to its standard font.
 * scripts/build.sh builds it into the site's bin/ as libgdi32stub.so; EvnoLix.dll.config maps
 * the library names to it.
 */
#include <stdint.h>
#include <stddef.h>

#define ERROR_INVALID_HANDLE 6
#define GDI_ERROR 0xFFFFFFFFu

static __thread int64_t last_error;

static void *fail(void)
{
	last_error = ERROR_INVALID_HANDLE;
	return NULL;
}

/* No GDI object can be selected: returns NULL, the failure value. */
void *SelectObject(void *hdc, void *obj)
{
	return fail();
}

/* The selected font has no outline metrics: 0 bytes. */
uint32_t GetOutlineTextMetrics(void *hdc, uint32_t cb, void *otm)
{
	fail();
	return 0;
}

uint32_t GetOutlineTextMetricsA(void *hdc, uint32_t cb, void *otm)
{
	return GetOutlineTextMetrics(hdc, cb, otm);
}

int GetTextMetricsA(void *hdc, void *tm)
{
	fail();
	return 0;
}

int GetCharWidthFloat(void *hdc, int first, int last, float *widths)
{
	fail();
	return 0;
}

int GetCharWidthFloatA(void *hdc, int first, int last, float *widths)
{
	return GetCharWidthFloat(hdc, first, last, widths);
}

uint32_t GetFontData(void *hdc, uint32_t table, uint32_t offset, void *buffer, uint32_t size)
{
	fail();
	return GDI_ERROR;
}

int GetCharABCWidths(void *hdc, uint32_t first, uint32_t last, void *abc)
{
	fail();
	return 0;
}

int GetCharABCWidthsA(void *hdc, uint32_t first, uint32_t last, void *abc)
{
	return GetCharABCWidths(hdc, first, last, abc);
}

/* The error code of the last failed call on this thread (GDI32API declares it 64-bit). */
int64_t GetLastError(void)
{
	return last_error;
}
