/*
 * Stand-in for the device's VirtualCOMwin32_rev_1_7.dll, which can't be had here: one BEAM
 * device on a virtual COM port, with its console (login, menu, MAC, PSN, DSN, version,
 * brightness, the tests, erase, DFU) and the receiving side of the image transfer protocol, as
 * shared/DEVICE.md describes. It exports only the functions SerialPort.cs calls. One write is one
 * input, answered at once into a queue of packets that ReadPort hands over one at a time.
 * One reply follows the project's code where the page would loop: 222 restarts the device
 * without keeping that brightness (a read echoes the brightness back, so a kept 222 would
 * restart the device on every read after a bond clear).
 * The test build compiles it with gcc under the name VirtualCOMwin32_rev_1_7.dll.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PACKET_SIZE 1024
#define QUEUE_SIZE 64
#define REGION_SIZE (1024 * 1024)
#define SEGMENT_DATA_SIZE 56

enum { LOGGED_OUT, MENU, MAC_ENTRY, MAC_CONFIRM, PSN_ENTRY, DSN_ENTRY, TEST_RUNNING, BRIGHTNESS_ENTRY };
enum { START_TRANSFER = 1, START_SEGMENT, END_SEGMENT, VERIFY_REGION, END_TRANSFER, TRANSFER_REQUEST };

static const char *menu =
    "1.Enter MAC Address\r\n2.Enter PSN\r\n3.Enter DSN\r\n4.LED Test\r\n5.Button 1 Test\r\n"
    "6.Button 2 Test\r\n7.Display MAC Address\r\n8.Show Version\r\n9.Set Brightness\r\n"
    "10.Erase User Images\r\n11.Enter DFU Mode\r\nSelect: ";

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int opened_port;
static unsigned char packets[QUEUE_SIZE][PACKET_SIZE];
static unsigned int packet_lengths[QUEUE_SIZE];
static int first_packet, packet_count;

static int state = LOGGED_OUT;
static unsigned int mac[6] = { 0x00, 0x80, 0xe1, 0x03, 0xa5, 0x07 };
static unsigned int new_mac[3];
static char psn[64] = "PSN0000000000001";
static char dsn[64] = "DSN0000000000001";
static int brightness = 180;

/* image transfer */
static int transfer_ready, transfer_started, images_expected, images_verified, images_stored;
static unsigned char region[REGION_SIZE];
static unsigned int region_length;

static void push(const void *data, unsigned int length)
{
    if (packet_count == QUEUE_SIZE)
        return;
    int slot = (first_packet + packet_count++) % QUEUE_SIZE;
    memcpy(packets[slot], data, length);
    packet_lengths[slot] = length;
}

static void reply(const char *format, ...)
{
    char text[PACKET_SIZE];
    va_list args;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    push(text, strlen(text));
}

static unsigned int crc32(const unsigned char *data, unsigned int length)
{
    unsigned int crc = 0xFFFFFFFF;
    for (unsigned int i = 0; i < length; i++) {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++)
            crc = (crc >> 1) ^ (0xEDB88320 & -(crc & 1));
    }
    return ~crc;
}

static unsigned int read_le(const unsigned char *data, int size)
{
    unsigned int value = 0;
    for (int i = size - 1; i >= 0; i--)
        value = value << 8 | data[i];
    return value;
}

static int is_number(const char *text)
{
    if (!*text)
        return 0;
    for (; *text; text++)
        if (!isdigit((unsigned char)*text))
            return 0;
    return 1;
}

/* One frame of the image transfer protocol; the answer is "D", the command and 0 or 1. */
static void transfer_frame(const unsigned char *frame, unsigned int length)
{
    unsigned char command = frame[1];
    int accepted = 0;
    switch (command) {
    case TRANSFER_REQUEST:
        transfer_ready = accepted = length == 2;
        break;
    case START_TRANSFER:
        if (transfer_ready && length == 14 && frame[2] >= 1 && frame[2] <= 3 && frame[3] >= 1) {
            transfer_started = accepted = 1;
            images_expected = frame[3];
            images_verified = 0;
            region_length = 0;
        }
        break;
    case START_SEGMENT:
        if (transfer_started && length >= 5 && frame[2] >= 1 && frame[2] <= SEGMENT_DATA_SIZE
            && length == frame[2] + 4u && frame[length - 1] == END_SEGMENT
            && region_length + frame[2] <= REGION_SIZE) {
            memcpy(region + region_length, frame + 3, frame[2]);
            region_length += frame[2];
            accepted = 1;
        }
        break;
    case VERIFY_REGION:
        if (transfer_started && length == 18 && read_le(frame + 10, 4) == region_length
            && read_le(frame + 14, 4) == crc32(region, region_length)) {
            images_verified++;
            region_length = 0;
            accepted = 1;
        }
        break;
    case END_TRANSFER:
        if (transfer_started && length == 2 && images_verified == images_expected) {
            images_stored = images_verified;
            transfer_started = transfer_ready = 0;
            accepted = 1;
        }
        break;
    }
    unsigned char answer[3] = { 'D', command, accepted ? 0 : 1 };
    push(answer, 3);
}

static int parse_mac(const char *text)
{
    if (strlen(text) != 8 || text[2] != ':' || text[5] != ':')
        return 0;
    for (int i = 0; i < 8; i++)
        if (i % 3 != 2 && !isxdigit((unsigned char)text[i]))
            return 0;
    return sscanf(text, "%2x:%2x:%2x", &new_mac[0], &new_mac[1], &new_mac[2]) == 3;
}

static void serial_number_entry(char *number, const char *text, const char *name)
{
    state = MENU;
    if (!*text)
        reply("%s", menu);
    else if (strlen(text) == 16) {
        strcpy(number, text);
        reply("%s Serial Number saved\r\n", name);
    } else
        reply("Internal Error: serial number must have 16 characters\r\n");
}

static void menu_choice(int choice)
{
    switch (choice) {
    case 1:
        reply("Currently assigned MAC address is %x:%x:%x:%x:%x:%x\r\nEnter last 3 MAC bytes (xx:xx:xx): ",
              mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
        state = MAC_ENTRY;
        break;
    case 2:
        reply("Current Plant Serial Number is %s\r\nEnter Plant Serial number: ", psn);
        state = PSN_ENTRY;
        break;
    case 3:
        reply("Current Device Serial Number is %s\r\nEnter Device Serial number: ", dsn);
        state = DSN_ENTRY;
        break;
    case 4:
        reply("LED Test: all LEDs on\r");
        state = TEST_RUNNING;
        break;
    case 5:
    case 6:
        reply("Button %d NOT PRESSED\r", choice - 4);
        state = TEST_RUNNING;
        break;
    case 7:
        reply("MAC %02X-%02X-%02X-%02X-%02X-%02X BEAM__%02X%02X%02X\r",
              mac[0], mac[1], mac[2], mac[3], mac[4], mac[5], mac[3], mac[4], mac[5]);
        state = TEST_RUNNING;
        break;
    case 8:
        reply("board ID = 3\r\nFirmware version 1.3.26.0-1017\r\n");
        break;
    case 9:
        reply("Current Brightness: %d\n\rEnter brightness (0-255): ", brightness);
        state = BRIGHTNESS_ENTRY;
        break;
    case 10: {
        reply("Clearing out queue\r\n");
        char text[PACKET_SIZE] = "";
        for (int slot = 16; slot <= 127; slot++) {
            sprintf(text + strlen(text), "Slot %d erased\r\n", slot);
            if ((slot - 15) % 8 == 0) {
                push(text, strlen(text));
                text[0] = 0;
            }
        }
        images_stored = 0;
        break;
    }
    case 11:
        reply("Entering DFU mode\r\n");
        state = LOGGED_OUT;
        break;
    default:
        reply("%s", menu);
        break;
    }
}

/* One console input, its ending "\r" taken off. */
static void console_input(const char *text)
{
    switch (state) {
    case LOGGED_OUT:
        if (!*text)
            reply("BEAM 0451 password: ");
        else if (strlen(text) >= 5 && strcmp(text + strlen(text) - 5, "_0451") == 0) {
            state = MENU;
            reply("%s", menu);
        } else
            reply("Invalid password\r\n");
        break;
    case MENU:
        menu_choice(is_number(text) ? atoi(text) : 0);
        break;
    case MAC_ENTRY:
        if (!*text) {
            state = MENU;
            reply("%s", menu);
        } else if (parse_mac(text)) {
            state = MAC_CONFIRM;
            reply("New MAC address is %02x:%02x:%02x:%02x:%02x:%02x. Save it? (Y/N)\r\n",
                  mac[0], mac[1], mac[2], new_mac[0], new_mac[1], new_mac[2]);
        } else {
            state = MENU;
            reply("Invalid MAC Address\r\n");
        }
        break;
    case MAC_CONFIRM:
        state = MENU;
        if (strcmp(text, "Y") == 0) {
            memcpy(mac + 3, new_mac, sizeof new_mac);
            reply("MAC address saved\r\n");
        } else
            reply("MAC address not changed\r\n");
        break;
    case PSN_ENTRY:
        serial_number_entry(psn, text, "Plant");
        break;
    case DSN_ENTRY:
        serial_number_entry(dsn, text, "Device");
        break;
    case TEST_RUNNING:
        if (!*text) {
            state = MENU;
            reply("%s", menu);
        }
        break;
    case BRIGHTNESS_ENTRY:
        state = MENU;
        if (!*text)
            reply("%s", menu);
        else if (is_number(text) && strlen(text) <= 3 && atoi(text) <= 255) {
            reply("Brightness set to %d\r\n", atoi(text));
            /* 222 deletes the bonds and restarts the device; the brightness stays as it was */
            if (atoi(text) == 222) {
                reply("Bonds deleted, restarting\r\n");
                state = LOGGED_OUT;
            } else
                brightness = atoi(text);
        } else
            reply("Invalid brightness value\r\n");
        break;
    }
}

int OpenPort(int port)
{
    pthread_mutex_lock(&lock);
    opened_port = port;
    packet_count = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

int ClosePort(int port)
{
    pthread_mutex_lock(&lock);
    int closed = port != 0 && port == opened_port;
    if (closed) {
        opened_port = 0;
        packet_count = 0;
    }
    pthread_mutex_unlock(&lock);
    return closed;
}

int IsPortOpen(void)
{
    pthread_mutex_lock(&lock);
    int open = opened_port != 0;
    pthread_mutex_unlock(&lock);
    return open;
}

int GetOpenedPort(void)
{
    pthread_mutex_lock(&lock);
    int port = opened_port;
    pthread_mutex_unlock(&lock);
    return port;
}

void WritePort(const unsigned char *buffer, int length)
{
    pthread_mutex_lock(&lock);
    if (opened_port != 0 && length > 0) {
        if (state == MENU && length >= 2 && buffer[0] == 'D' && buffer[1] >= START_TRANSFER && buffer[1] <= TRANSFER_REQUEST)
            transfer_frame(buffer, length);
        else {
            char text[PACKET_SIZE];
            int size = length < PACKET_SIZE ? length : PACKET_SIZE - 1;
            memcpy(text, buffer, size);
            text[size] = 0;
            char *end = strchr(text, '\r');
            if (end)
                *end = 0;
            console_input(text);
        }
    }
    pthread_mutex_unlock(&lock);
}

int IsDataReceived(void)
{
    pthread_mutex_lock(&lock);
    int received = packet_count > 0;
    pthread_mutex_unlock(&lock);
    return received;
}

void ReadPort(unsigned char *buffer, unsigned int *length)
{
    pthread_mutex_lock(&lock);
    *length = 0;
    if (packet_count > 0) {
        *length = packet_lengths[first_packet];
        memcpy(buffer, packets[first_packet], *length);
        first_packet = (first_packet + 1) % QUEUE_SIZE;
        packet_count--;
    }
    pthread_mutex_unlock(&lock);
}
