/*
 * Stand-in for FTDI's native D2XX driver (FTD2XX.dll) and for the FTDI devices it reaches, with
 * only the functions that CommFTDI calls. The devices plugged in are read from the environment
 * variable FTD2XX_DEVICES: comma-separated SERIAL:ID, the ID in hex (VID in the high 16 bits, PID
 * in the low). Each device is a loopback: what is written to it is queued to be read back.
 * Built by FTD2XX.targets into FTD2XX.dll.so, the name .NET on Linux loads for "FTD2XX.dll".
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* In the order of CommFTDI.FT_STATUS. */
enum { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR,
       FT_INSUFFICIENT_RESOURCES, FT_INVALID_PARAMETER };

#define MAX_DEVICES   16
#define SERIAL_MAX    63      /* within the 64-byte buffers that CommFTDI allocates */
#define QUEUE_SIZE    4096
#define OPEN_BY_SERIAL 1
#define FLAG_OPENED   1
#define PURGE_RX      1

typedef struct {
	char     serial[SERIAL_MAX + 1];
	uint32_t id;
	uint32_t handle;          /* 0 while closed */
	uint32_t queued;
	uint8_t  queue[QUEUE_SIZE];
} device;

static device   devices[MAX_DEVICES];
static uint32_t device_count;
static int      loaded;
static uint32_t last_handle;

/* The list is read from the environment once, so that open devices keep their state. */
static void load_devices(void)
{
	if (loaded)
		return;
	loaded = 1;
	const char *env = getenv("FTD2XX_DEVICES");
	char *list = strdup(env ? env : "");
	for (char *save, *item = strtok_r(list, ",", &save); item && device_count < MAX_DEVICES;
	     item = strtok_r(NULL, ",", &save)) {
		char *colon = strchr(item, ':');
		if (!colon)
			continue;
		*colon = '\0';
		device *d = &devices[device_count++];
		strncpy(d->serial, item, SERIAL_MAX);
		d->id = (uint32_t)strtoul(colon + 1, NULL, 16);
	}
	free(list);
}

static device *by_handle(uint32_t handle)
{
	load_devices();
	for (uint32_t i = 0; handle && i < device_count; i++)
		if (devices[i].handle == handle)
			return &devices[i];
	return NULL;
}

int FT_CreateDeviceInfoList(uint32_t *count)
{
	load_devices();
	*count = device_count;
	return FT_OK;
}

int FT_GetDeviceInfoDetail(uint32_t index, uint32_t *flags, uint32_t *type, uint32_t *id,
                           uint32_t *loc_id, char *serial, char *description, uint32_t *handle)
{
	load_devices();
	if (index >= device_count)
		return FT_DEVICE_NOT_FOUND;
	device *d = &devices[index];
	*flags = d->handle ? FLAG_OPENED : 0;
	*type = 0;
	*id = d->id;
	*loc_id = index + 1;
	strcpy(serial, d->serial);
	strcpy(description, "Loopback FT device");
	*handle = d->handle;
	return FT_OK;
}

int FT_OpenEx(const char *name, uint32_t flags, uint32_t *handle)
{
	load_devices();
	if (!(flags & OPEN_BY_SERIAL))
		return FT_INVALID_PARAMETER;
	for (uint32_t i = 0; i < device_count; i++) {
		device *d = &devices[i];
		if (strcmp(d->serial, name) != 0)
			continue;
		if (d->handle)
			return FT_DEVICE_NOT_OPENED;
		d->handle = *handle = ++last_handle;
		return FT_OK;
	}
	return FT_DEVICE_NOT_FOUND;
}

int FT_Close(uint32_t handle)
{
	device *d = by_handle(handle);
	if (!d)
		return FT_INVALID_HANDLE;
	d->handle = 0;
	return FT_OK;
}

int FT_SetTimeouts(uint32_t handle, uint32_t read_timeout, uint32_t write_timeout)
{
	return by_handle(handle) ? FT_OK : FT_INVALID_HANDLE;
}

int FT_SetUSBParameters(uint32_t handle, uint32_t in_size, uint32_t out_size)
{
	return by_handle(handle) ? FT_OK : FT_INVALID_HANDLE;
}

int FT_SetLatencyTimer(uint32_t handle, uint8_t latency)
{
	return by_handle(handle) ? FT_OK : FT_INVALID_HANDLE;
}

int FT_Purge(uint32_t handle, uint32_t mask)
{
	device *d = by_handle(handle);
	if (!d)
		return FT_INVALID_HANDLE;
	if (mask & PURGE_RX)
		d->queued = 0;
	return FT_OK;
}

int FT_GetStatus(uint32_t handle, uint32_t *rx_queued, uint32_t *tx_queued, uint32_t *events)
{
	device *d = by_handle(handle);
	if (!d)
		return FT_INVALID_HANDLE;
	*rx_queued = d->queued;
	*tx_queued = 0;
	*events = 0;
	return FT_OK;
}

/* What is written is appended to the receive queue, as far as it fits. */
int FT_Write(uint32_t handle, const uint8_t *buffer, uint32_t size, uint32_t *written)
{
	device *d = by_handle(handle);
	if (!d)
		return FT_INVALID_HANDLE;
	uint32_t room = QUEUE_SIZE - d->queued;
	*written = size < room ? size : room;
	memcpy(d->queue + d->queued, buffer, *written);
	d->queued += *written;
	return FT_OK;
}

int FT_Read(uint32_t handle, uint8_t *buffer, uint32_t size, uint32_t *count)
{
	device *d = by_handle(handle);
	if (!d)
		return FT_INVALID_HANDLE;
	*count = size < d->queued ? size : d->queued;
	memcpy(buffer, d->queue, *count);
	memmove(d->queue, d->queue + *count, d->queued - *count);
	d->queued -= *count;
	return FT_OK;
}
