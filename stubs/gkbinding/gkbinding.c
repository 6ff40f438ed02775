/* Stands in for the game's native Android library libgkbinding.so. LoadImage reads the size of a
 * JPEG or PNG file from its header and keeps it under an index; LoadTextureIntoGL hands that size
 * back as (width << 16) | height and frees the index. No pixels are decoded: nothing is drawn. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

static char assets[4096];
static int *sizes, count, cap; /* size of each loaded image, -1 for a free index */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Called by the Java plugin stand-in with the folder of the packaged files. */
void SetAssetsPath(const char *path) {
	snprintf(assets, sizeof assets, "%s", path);
}

void AttachThread(void) {
}

void DetachThread(void) {
}

static int be16(const unsigned char *b) {
	return b[0] << 8 | b[1];
}

static int ImageSize(FILE *f, int *w, int *h) {
	unsigned char b[24];
	int m;
	if (fread(b, 1, 24, f) < 24) return 0;
	if (!memcmp(b, "\x89PNG\r\n\x1a\n", 8) && !memcmp(b + 12, "IHDR", 4)) {
		*w = be16(b + 18);
		*h = be16(b + 22);
		return 1;
	}
	if (b[0] != 0xFF || b[1] != 0xD8) return 0;
	fseek(f, 2, SEEK_SET);
	for (;;) {
		if (getc(f) != 0xFF) return 0;
		while ((m = getc(f)) == 0xFF);
		if (m == EOF || m == 0xD9 || m == 0xDA) return 0;
		if (m == 0x01 || (m >= 0xD0 && m <= 0xD7)) continue;
		if (fread(b, 1, 7, f) < 7) return 0;
		/* Start of frame: length, precision, height, width. */
		if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) {
			*h = be16(b + 3);
			*w = be16(b + 5);
			return 1;
		}
		fseek(f, be16(b) - 7, SEEK_CUR);
	}
}

/* inAssets != 0: path is relative to the packaged files. Answers -1 for a missing or unreadable file. */
int LoadImage(int inAssets, const char *path, int mipmaps) {
	char full[8192];
	int w, h, i, ok;
	FILE *f;
	snprintf(full, sizeof full, "%s%s%s", inAssets ? assets : "", inAssets ? "/" : "", path);
	if (!(f = fopen(full, "rb"))) return -1;
	ok = ImageSize(f, &w, &h);
	fclose(f);
	if (!ok) return -1;
	pthread_mutex_lock(&lock);
	for (i = 0; i < count && sizes[i] >= 0; i++);
	if (i == count) {
		if (count == cap) sizes = realloc(sizes, (cap = cap * 2 + 16) * sizeof *sizes);
		count++;
	}
	sizes[i] = w << 16 | h;
	pthread_mutex_unlock(&lock);
	return i;
}

int LoadTextureIntoGL(int index, int textureId, int mipmaps) {
	int v = 0;
	pthread_mutex_lock(&lock);
	if (index >= 0 && index < count && sizes[index] >= 0) {
		v = sizes[index];
		sizes[index] = -1;
	}
	pthread_mutex_unlock(&lock);
	return v;
}
