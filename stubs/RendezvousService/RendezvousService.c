/* Stand-in for the device's native service browser, RendezvousService.dll.
   There is no multicast network here, so the registry is a folder: one file per service at
   <folder>/<type>/<name> holding "host:port", the folder given by RENDEZVOUS_DIR (default
   /tmp/rendezvous). It registers the caller's own name, then browses the type's folder and calls
   the window (hwnd is a function pointer) with WM_USER_RESOLVE for each service that appears
   and WM_USER_SERVICE_REMOVE for each that goes. */
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define WM_USER_SERVICE_REMOVE 0x503
#define WM_USER_RESOLVE 0x504
#define MAX_SERVICES 256

typedef void (*window_call)(int msg, void *wparam, void *lparam);

typedef struct { int x; unsigned short *name; unsigned short *address; } CBrowserEntry;

typedef struct {
    window_call hwnd;
    char dir[1024];
    char *known[MAX_SERVICES];
} browser;

static unsigned short *utf16(const char *s)
{
    unsigned short *out = calloc(strlen(s) + 1, sizeof(unsigned short)), *o = out;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        unsigned int c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            *o++ = 0xD800 | (c >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        *o++ = (unsigned short)c;
    }
    return out;
}

typedef struct { window_call hwnd; int msg; CBrowserEntry *entry; } message;

static void *deliver(void *arg)
{
    message *m = arg;
    m->hwnd(m->msg, m->entry, NULL);
    return NULL;
}

/* Each message is delivered on a thread of its own that ends once the window has handled it,
   so the browsing thread never becomes one of the runtime's threads, which Mono waits for at exit. */
static void post(browser *b, int msg, const char *name, const char *address)
{
    CBrowserEntry e = { 0, utf16(name), utf16(address) };
    message m = { b->hwnd, msg, &e };
    pthread_t thread;
    pthread_create(&thread, NULL, deliver, &m);
    pthread_join(thread, NULL);
    free(e.name);
    free(e.address);
}

static int present(const char *dir, const char *name)
{
    char path[2048];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return access(path, F_OK) == 0;
}

static void *browse(void *arg)
{
    browser *b = arg;
    for (;;) {
        DIR *d = opendir(b->dir);
        struct dirent *ent;
        while (d && (ent = readdir(d))) {
            int i, free_slot = -1;
            char path[2048], address[256] = "";
            if (ent->d_name[0] == '.') continue;
            for (i = 0; i < MAX_SERVICES; i++) {
                if (b->known[i] && strcmp(b->known[i], ent->d_name) == 0) break;
                if (!b->known[i] && free_slot < 0) free_slot = i;
            }
            if (i < MAX_SERVICES || free_slot < 0) continue;
            snprintf(path, sizeof path, "%s/%s", b->dir, ent->d_name);
            FILE *f = fopen(path, "r");
            if (!f) continue;
            if (!fgets(address, sizeof address, f)) address[0] = 0;
            fclose(f);
            address[strcspn(address, "\r\n")] = 0;
            b->known[free_slot] = strdup(ent->d_name);
            post(b, WM_USER_RESOLVE, ent->d_name, address);
        }
        if (d) closedir(d);
        for (int i = 0; i < MAX_SERVICES; i++) {
            if (b->known[i] && !present(b->dir, b->known[i])) {
                post(b, WM_USER_SERVICE_REMOVE, b->known[i], "");
                free(b->known[i]);
                b->known[i] = NULL;
            }
        }
        usleep(200000);
    }
    return NULL;
}

void *CreateCRendezvousServiceApp(void *hwnd, const char *type, const char *name, int port)
{
    browser *b = calloc(1, sizeof *b);
    const char *root = getenv("RENDEZVOUS_DIR");
    char path[2048];
    pthread_t thread;
    b->hwnd = (window_call)hwnd;
    snprintf(b->dir, sizeof b->dir, "%s/%.*s", root ? root : "/tmp/rendezvous", 256, type);
    mkdir(root ? root : "/tmp/rendezvous", 0777);
    mkdir(b->dir, 0777);
    snprintf(path, sizeof path, "%s/%.*s", b->dir, 256, name);
    FILE *f = fopen(path, "w");
    if (f) {
        fprintf(f, "127.0.0.1:%d\n", port);
        fclose(f);
    }
    pthread_create(&thread, NULL, browse, b);
    pthread_detach(thread);
    return b;
}
