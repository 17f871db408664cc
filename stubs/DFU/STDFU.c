/*
 * Stand-in for STMicroelectronics' DfuSe driver STDFU.dll, which can't be had here: one device
 * in DFU mode (the one stubs/DFU/setupapi.c enumerates) with 512 KB of flash from 0x08000000
 * in 2 KB pages, following the DfuSe download protocol of shared/DEVICE.md. A zero-byte
 * download leaves DFU mode and writes what was programmed to dfu-flash.bin in the current
 * directory. It exports only the functions FirmwareUpdate declares.
 * The test build compiles it with gcc under the name STDFU.dll.
 */
#include <pthread.h>
#include <stdio.h>
#include <string.h>

#define STDFU_NOERROR 0x12340000u
#define STDFU_BADPARAMETER 0x12340002u
#define FLASH_BASE 0x08000000u
#define FLASH_SIZE (512u * 1024u)
#define PAGE_SIZE 2048u
#define TRANSFER_SIZE 2048u

enum { dfuIDLE = 2, dfuDNBUSY = 4, dfuDNLOAD_IDLE = 5, dfuMANIFEST = 7, dfuERROR = 10 };
enum { OK = 0, errCHECK_ERASED = 5, errADDRESS = 8, errSTALLEDPKT = 15 };

typedef struct {
    unsigned char bStatus;
    unsigned char bwPollTimeout[3];
    unsigned char bState;
    unsigned char iString;
} DFUSTATUS;

static const char device_path[] = "\\\\?\\usb#vid_0483&pid_df11#stub00001#{3fe809ab-fb91-4cb5-a643-69670d52366e}";
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int device;
static int is_open, state = dfuIDLE, status = OK, busy;
static unsigned int pointer;
static unsigned char flash[FLASH_SIZE];
static unsigned char written[FLASH_SIZE];
static unsigned char erased[FLASH_SIZE / PAGE_SIZE];

static int valid(void **handle)
{
    return is_open && handle && *handle == &device;
}

static void fail(int error)
{
    status = error;
    state = dfuERROR;
}

static void erase_page(unsigned int address)
{
    if (address < FLASH_BASE || address - FLASH_BASE >= FLASH_SIZE)
        return fail(errADDRESS);
    unsigned int page = (address - FLASH_BASE) / PAGE_SIZE;
    memset(flash + page * PAGE_SIZE, 0xFF, PAGE_SIZE);
    erased[page] = 1;
}

static void write_flash(const unsigned char *data, unsigned int length, unsigned int address)
{
    if (address < FLASH_BASE || address - FLASH_BASE > FLASH_SIZE - length)
        return fail(errADDRESS);
    unsigned int offset = address - FLASH_BASE;
    for (unsigned int i = 0; i < length; i++)
        if (!erased[(offset + i) / PAGE_SIZE])
            return fail(errCHECK_ERASED);
    memcpy(flash + offset, data, length);
    memset(written + offset, 1, length);
}

static void save_flash(void)
{
    unsigned int low = FLASH_SIZE, high = 0;
    for (unsigned int i = 0; i < FLASH_SIZE; i++)
        if (written[i]) {
            if (i < low)
                low = i;
            high = i + 1;
        }
    FILE *file = fopen("dfu-flash.bin", "wb");
    if (!file)
        return;
    for (unsigned int i = low; i < high; i++)
        fputc(written[i] ? flash[i] : 0xFF, file);
    fclose(file);
}

unsigned int STDFU_Open(const char *path, void **handle)
{
    pthread_mutex_lock(&lock);
    unsigned int result = STDFU_BADPARAMETER;
    if (path && handle && strcmp(path, device_path) == 0) {
        is_open = 1;
        state = dfuIDLE;
        status = OK;
        busy = 0;
        memset(erased, 0, sizeof erased);
        memset(written, 0, sizeof written);
        *handle = &device;
        result = STDFU_NOERROR;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

unsigned int STDFU_Close(void **handle)
{
    pthread_mutex_lock(&lock);
    unsigned int result = STDFU_BADPARAMETER;
    if (valid(handle)) {
        is_open = 0;
        *handle = NULL;
        result = STDFU_NOERROR;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

unsigned int STDFU_Dnload(void **handle, const unsigned char *buffer, unsigned int length, unsigned short block)
{
    pthread_mutex_lock(&lock);
    unsigned int result = STDFU_BADPARAMETER;
    if (valid(handle) && state != dfuERROR && state != dfuMANIFEST && length <= TRANSFER_SIZE) {
        result = STDFU_NOERROR;
        if (length == 0) {
            state = dfuMANIFEST;
            save_flash();
        } else {
            state = dfuDNLOAD_IDLE;
            busy = 1;
            if (block == 0 && length == 5 && buffer[0] == 0x21)
                pointer = buffer[1] | buffer[2] << 8 | buffer[3] << 16 | (unsigned int)buffer[4] << 24;
            else if (block == 0 && length == 5 && buffer[0] == 0x41)
                erase_page(buffer[1] | buffer[2] << 8 | buffer[3] << 16 | (unsigned int)buffer[4] << 24);
            else if (block == 0 && length == 1 && buffer[0] == 0x41)
                for (unsigned int address = FLASH_BASE; address < FLASH_BASE + FLASH_SIZE; address += PAGE_SIZE)
                    erase_page(address);
            else if (block >= 2)
                write_flash(buffer, length, pointer + (block - 2u) * TRANSFER_SIZE);
            else
                fail(errSTALLEDPKT);
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

unsigned int STDFU_Getstatus(void **handle, DFUSTATUS *dfu_status)
{
    pthread_mutex_lock(&lock);
    unsigned int result = STDFU_BADPARAMETER;
    if (valid(handle) && dfu_status) {
        memset(dfu_status, 0, sizeof *dfu_status);
        dfu_status->bStatus = status;
        /* the first status after a download says busy, with a 1 ms poll timeout */
        if (busy && state == dfuDNLOAD_IDLE) {
            dfu_status->bState = dfuDNBUSY;
            dfu_status->bwPollTimeout[0] = 1;
            busy = 0;
        } else
            dfu_status->bState = state;
        result = STDFU_NOERROR;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

unsigned int STDFU_Clrstatus(void **handle)
{
    pthread_mutex_lock(&lock);
    unsigned int result = STDFU_BADPARAMETER;
    if (valid(handle)) {
        state = dfuIDLE;
        status = OK;
        result = STDFU_NOERROR;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
