/*
 * Stand-in for nvt_windows_tun.dll, notVPN's native firewall and adapter library
 * (on Windows it installs the WFP filters that guard the tunnel). This is not that
 * library: it is built with gcc as libnvt_windows_tun.so beside the assemblies
 * where the programs run under Mono, so that ConnectionGuard and Broker can run.
 * It installs no filter; a guard only records the slot, interfaces and paths it got.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

struct guard {
    uint32_t slot;
    uint64_t tun, split;
    uint32_t length;
    uint16_t *paths;
};

static int hex(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

bool nvt_split_profile(uint8_t *network)
{
    char text[32];
    FILE *file = fopen("/etc/machine-id", "r");
    if (!file) return false;
    size_t read = fread(text, 1, sizeof text, file);
    fclose(file);
    if (read != sizeof text) return false;
    for (int i = 0; i < 16; i++) {
        int high = hex(text[2 * i]), low = hex(text[2 * i + 1]);
        if (high < 0 || low < 0) return false;
        network[i] = (uint8_t)(high << 4 | low);
    }
    return true;
}

/* Whether the UTF-16 path of count units names an existing file. */
static bool exists(const uint16_t *path, uint32_t count)
{
    char *name = malloc((size_t)count * 3 + 1);
    size_t out = 0;
    if (!name) return false;
    for (uint32_t i = 0; i < count; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) {
            name[out++] = (char)c;
        } else if (c < 0x800) {
            name[out++] = (char)(0xC0 | c >> 6);
            name[out++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            name[out++] = (char)(0xE0 | c >> 12);
            name[out++] = (char)(0x80 | (c >> 6 & 0x3F));
            name[out++] = (char)(0x80 | (c & 0x3F));
        } else {
            name[out++] = (char)(0xF0 | c >> 18);
            name[out++] = (char)(0x80 | (c >> 12 & 0x3F));
            name[out++] = (char)(0x80 | (c >> 6 & 0x3F));
            name[out++] = (char)(0x80 | (c & 0x3F));
        }
    }
    name[out] = '\0';
    bool found = out > 0 && access(name, F_OK) == 0;
    free(name);
    return found;
}

/* paths holds length UTF-16 units: the excluded programs, separated by '\n'. */
uint32_t nvt_guard_install_v3(uint32_t slot, uint64_t tun, uint64_t split,
                              const uint16_t *paths, uint32_t length,
                              struct guard **next, uint32_t *failed_stage, uint32_t *excluded_index)
{
    *next = NULL;
    *failed_stage = 0;
    *excluded_index = 0;
    uint32_t start = 0, index = 0;
    for (uint32_t i = 0; length > 0 && i <= length; i++) {
        if (i < length && paths[i] != '\n') continue;
        if (!exists(paths + start, i - start)) {
            *failed_stage = 7; /* excludedAppId */
            *excluded_index = index;
            return 2; /* ERROR_FILE_NOT_FOUND */
        }
        start = i + 1;
        index++;
    }
    struct guard *guard = malloc(sizeof *guard);
    uint16_t *copy = malloc(((size_t)length + 1) * sizeof *copy);
    if (!guard || !copy) {
        free(guard);
        free(copy);
        return 8; /* ERROR_NOT_ENOUGH_MEMORY, at stage input */
    }
    memcpy(copy, paths, (size_t)length * sizeof *copy);
    copy[length] = 0;
    guard->slot = slot;
    guard->tun = tun;
    guard->split = split;
    guard->length = length;
    guard->paths = copy;
    *next = guard;
    return 0;
}

void nvt_guard_close(struct guard *guard)
{
    if (!guard) return;
    free(guard->paths);
    free(guard);
}
