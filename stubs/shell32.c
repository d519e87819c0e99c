/*
 * Stand-in for the four functions of Windows that FileIconGetter calls: ExtractIcon and
 * ExtractIconEx of Shell32.dll, GetModuleHandle of Kernel32.dll, DestroyIcon of User32.dll.
 * Built as libShell32.so, libKernel32.so and libUser32.so, where Mono looks for those DLLs.
 *
 * The icons are blank placeholders, 32 by 32 (large) or 16 by 16 (small), made with
 * libgdiplus: under Mono on Linux a GDI+ bitmap is an icon's handle. ExtractIconEx finds
 * icons in any file that it can open, and none in one that it can't.
 */
#include <stddef.h>
#include <stdio.h>

typedef struct {
	unsigned int GdiplusVersion;
	void *DebugEventCallback;
	int SuppressBackgroundThread;
	int SuppressExternalCodecs;
} GdiplusStartupInput;

int GdiplusStartup(unsigned long *token, const GdiplusStartupInput *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipDisposeImage(void *image);

#define PixelFormat32bppARGB 0x26200A

static void *BlankIcon(int size)
{
	static unsigned long token = 0;
	GdiplusStartupInput input = { 1, NULL, 0, 0 };
	void *bitmap = NULL;

	if (token == 0)
		GdiplusStartup(&token, &input, NULL);
	GdipCreateBitmapFromScan0(size, size, 0, PixelFormat32bppARGB, NULL, &bitmap);
	return bitmap;
}

void *ExtractIcon(int instance, const char *fileName, int iconIndex)
{
	return BlankIcon(32);
}

int ExtractIconEx(const char *fileName, int iconIndex, void **largeIcons, void **smallIcons, int icons)
{
	int i;
	FILE *file = fopen(fileName, "rb");

	if (file == NULL)
		return 0;
	fclose(file);
	for (i = 0; i < icons; i++) {
		if (largeIcons != NULL)
			largeIcons[i] = BlankIcon(32);
		if (smallIcons != NULL)
			smallIcons[i] = BlankIcon(16);
	}
	return icons;
}

int GetModuleHandle(const char *moduleName)
{
	return 0;
}

int DestroyIcon(void *icon)
{
	return icon != NULL && GdipDisposeImage(icon) == 0;
}
