/* Stand-in for the Windows service control manager (advapi32.dll), a host that is not rebuilt here.
 * Mono resolves the tray's DllImport "advapi32.dll" to libadvapi32.so on LD_LIBRARY_PATH.
 * The DradeZa.Agent service state comes from the file named by DRADEZA_SERVICE_STATE: "running",
 * "stopped", or any other word for a pending state. No file means no such service.
 * Build: gcc -shared -fPIC -o libadvapi32.so advapi32.c */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define SERVICE_STOPPED 1
#define SERVICE_START_PENDING 2
#define SERVICE_RUNNING 4

/* Reads the state word; returns 0 when there is no service. */
static int read_state(char *word, size_t size) {
    const char *path = getenv("DRADEZA_SERVICE_STATE");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file) return 0;
    if (!fgets(word, (int)size, file)) word[0] = 0;
    fclose(file);
    word[strcspn(word, " \r\n")] = 0;
    return 1;
}

void *OpenSCManager(const uint16_t *machine, const uint16_t *database, uint32_t access) {
    return (void *)1;
}

void *OpenService(void *manager, const uint16_t *name, uint32_t access) {
    const char *expected = "DradeZa.Agent";
    char word[64];
    size_t i;
    for (i = 0; expected[i] && name[i] == (uint16_t)expected[i]; i++) {}
    if (expected[i] || name[i] || !read_state(word, sizeof word)) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    return (void *)2;
}

/* Fills CurrentState, the second field of SERVICE_STATUS_PROCESS. */
int QueryServiceStatusEx(void *service, int level, uint32_t *buffer, int size, int *needed) {
    char word[64];
    *needed = 36;
    if (size < 36 || !read_state(word, sizeof word)) return 0;
    memset(buffer, 0, 36);
    buffer[1] = strcmp(word, "running") == 0 ? SERVICE_RUNNING
        : strcmp(word, "stopped") == 0 ? SERVICE_STOPPED : SERVICE_START_PENDING;
    return 1;
}

int CloseServiceHandle(void *handle) {
    return 1;
}
