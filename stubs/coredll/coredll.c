/* Stands in for the device's coredll.dll: the functions the Viewer calls through DllImport. */
#include <errno.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

#define IOCTL_HAL_GET_DEVICEID 16842836u
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INSUFFICIENT_BUFFER 122

static void put32(unsigned char *p, unsigned v)
{
	p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24;
}

/* Device ID: header (size, device ID offset and length, platform ID offset and length), then the
   16 bytes of this machine's /etc/machine-id; there is no platform ID. */
int KernelIoControl(unsigned code, unsigned in, unsigned in_size, unsigned char *out, unsigned out_size, unsigned *ret)
{
	unsigned char id[16];
	unsigned need = 20 + sizeof id, i, b;
	FILE *f;

	(void)in; (void)in_size;
	*ret = 0;
	if (code != IOCTL_HAL_GET_DEVICEID || !(f = fopen("/etc/machine-id", "r"))) {
		errno = ERROR_NOT_SUPPORTED;
		return 0;
	}
	for (i = 0; i < sizeof id && fscanf(f, "%2x", &b) == 1; i++)
		id[i] = b;
	fclose(f);
	if (i < sizeof id) {
		errno = ERROR_NOT_SUPPORTED;
		return 0;
	}
	if (out_size < need) {
		if (out_size >= 4)
			put32(out, need);
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	put32(out, need);
	put32(out + 4, 20);
	put32(out + 8, sizeof id);
	put32(out + 12, need);
	put32(out + 16, 0);
	memcpy(out + 20, id, sizeof id);
	*ret = need;
	return 1;
}

/* The stand-in browser has no text fields, so no caret. */
int GetCaretPos(void *pos)
{
	(void)pos;
	return 0;
}

/* No sound device: reports the size of the in-memory wav file (its RIFF header gives it). */
int PlaySound(const unsigned char *buf, void *hmod, int flags)
{
	(void)hmod; (void)flags;
	if (!buf || memcmp(buf, "RIFF", 4) != 0)
		return 0;
	fprintf(stderr, "PlaySound %u bytes\n", (buf[4] | buf[5] << 8 | buf[6] << 16 | (unsigned)buf[7] << 24) + 8);
	return 1;
}

/* CSIDL_PERSONAL is the device's My Documents, which the device always has: made when missing. */
int SHGetSpecialFolderPath(int owner, char *path, int folder, int create)
{
	(void)owner; (void)create;
	if (folder != 5)
		return 0;
	strcpy(path, "/My Documents");
	mkdir(path, 0755);
	return 1;
}
