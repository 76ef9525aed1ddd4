/*
 * Stand-in for the native pdlib camera driver library (pdlib.dll), which can't be had.
 * It exports only the calls that src/pdlpc.cs makes and drives one camera model, "Pelco-D":
 * each command is one 7-byte Pelco-D frame (FF, address, cmd1, cmd2, data1, data2, checksum)
 * handed to the transmit callback. Its icons are blank placeholder bitmaps.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>

typedef void (*tx_fn)(int cbData, unsigned char *data, int len);
typedef void (*ui_fn)(int cbData, const char *name, const char *value);

typedef struct
{
	int cbData;
	int address;
	tx_fn tx;
	ui_fn ui;
	char caps[256];
	unsigned char icon[54 + 16 * 16 * 3];
} driver;

static const char *controls[] = { "AutoFocus", "AutoIris", "Patrol" };
static char *builtin[] = { "Pelco-D", NULL };
static char **files = NULL;
/* the header of a 16x16 24-bit BMP of 822 bytes */
static const unsigned char bmp[54] = { 'B', 'M', 0x36, 3, 0, 0, 0, 0, 0, 0, 54, 0, 0, 0, 40, 0, 0, 0, 16, 0, 0, 0, 16, 0, 0, 0, 1, 0, 24 };

char **pd_getModelList(const char *path)
{
	DIR *dir;
	struct dirent *e;
	int n = 0;

	if (path == NULL)
		return builtin;
	dir = opendir(path);
	if (dir == NULL)
		return NULL;
	for (n = 0; files != NULL && files[n] != NULL; n++)
		free(files[n]);
	files = realloc(files, sizeof(char *));
	n = 0;
	while ((e = readdir(dir)) != NULL)
	{
		if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0)
			continue;
		files = realloc(files, (n + 2) * sizeof(char *));
		files[n++] = strdup(e->d_name);
	}
	files[n] = NULL;
	closedir(dir);
	return files;
}

driver *pd_loadDriver(int cbData, const char *model, const char *config, tx_fn tx, ui_fn ui)
{
	driver *d;
	char *end;
	long address = 1;
	int i, n;

	if (strcmp(model, "Pelco-D") != 0)
		return NULL;
	if (config != NULL && *config != 0)
	{
		address = strtol(config, &end, 10);
		if (*end != 0 || address < 1 || address > 255)
			return NULL;
	}
	d = calloc(1, sizeof(driver));
	d->cbData = cbData;
	d->address = address;
	d->tx = tx;
	d->ui = ui;
	n = sprintf(d->caps, "<capabilities model=\"Pelco-D\" address=\"%ld\">", address);
	for (i = 0; i < 3; i++)
		n += sprintf(d->caps + n, "<control name=\"%s\" icon=\"%d\"/>", controls[i], i);
	strcpy(d->caps + n, "</capabilities>");
	memcpy(d->icon, bmp, sizeof(bmp));
	return d;
}

void pd_releaseDriver(driver *d)
{
	free(d);
}

const char *pd_getCapabilities(driver *d)
{
	return d->caps;
}

static int send(driver *d, int cmd1, int cmd2, int data1, int data2)
{
	unsigned char f[7];

	f[0] = 0xFF;
	f[1] = d->address;
	f[2] = cmd1;
	f[3] = cmd2;
	f[4] = data1;
	f[5] = data2;
	f[6] = f[1] + f[2] + f[3] + f[4] + f[5];
	d->tx(d->cbData, f, 7);
	return 0;
}

static int toggle(driver *d, int control, int cmd2, int data2, int on)
{
	send(d, 0, cmd2, 0, data2);
	d->ui(d->cbData, controls[control], on ? "1" : "0");
	return 0;
}

int pd_execute(driver *d, int tag, int value)
{
	char text[12];

	switch (tag)
	{
	case 3:
		return send(d, 0, 0x0F, 0, 0);
	case 19:
		return send(d, value < 0 ? 0x01 : 0, value > 0 ? 0x80 : 0, 0, 0);
	case 20:
		return send(d, value > 0 ? 0x02 : value < 0 ? 0x04 : 0, 0, 0, 0);
	case 32:
	case 33:
		return toggle(d, 0, 0x2B, tag == 32, tag == 33);
	case 34:
	case 35:
		return toggle(d, 1, 0x2D, tag == 34, tag == 35);
	case 36:
	case 37:
		return toggle(d, 2, tag == 37 ? 0x23 : 0, 0, tag == 37);
	case 101:
		if (value < 1 || value > 255)
			return 1;
		d->address = value;
		sprintf(text, "%d", value);
		d->ui(d->cbData, "Channel", text);
		return 0;
	case 102:
	case 103:
		if (value < 1 || value > 255)
			return 1;
		return send(d, 0, tag == 102 ? 0x07 : 0x03, 0, value);
	case 104:
		if (value >= 1 && value <= 8)
			return send(d, 0, 0x09, 0, value);
		if (value >= -8 && value <= -1)
			return send(d, 0, 0x0B, 0, -value);
		return 1;
	}
	return 1;
}

int pd_movePtz(driver *d, int pan, int tilt, int zoom)
{
	int cmd2 = 0;

	if (abs(pan) > 63 || abs(tilt) > 63 || abs(zoom) > 63)
		return 1;
	if (pan != 0)
		cmd2 |= pan > 0 ? 0x02 : 0x04;
	if (tilt != 0)
		cmd2 |= tilt > 0 ? 0x08 : 0x10;
	if (zoom != 0)
		cmd2 |= zoom > 0 ? 0x20 : 0x40;
	return send(d, 0, cmd2, abs(pan), abs(tilt));
}

unsigned char *pd_getIcon(driver *d, int index, int *length)
{
	if (index < 0 || index > 2)
	{
		*length = 0;
		return NULL;
	}
	*length = sizeof(d->icon);
	return d->icon;
}

void pd_handleEvent(driver *d, const char *name, const char *value)
{
	int i;

	for (i = 0; i < 3; i++)
		if (strcmp(name, controls[i]) == 0 && (strcmp(value, "1") == 0 || strcmp(value, "0") == 0))
			pd_execute(d, 32 + 2 * i + (value[0] == '1'), 0);
	if (strcmp(name, "Channel") == 0)
		pd_execute(d, 101, atoi(value));
}
