/* NOTES : Stand-in for the Windows kernel32 file-mapping calls that ShareMem makes, for Linux under
 * Mono. Not Windows itself: a named region is a POSIX shared memory object, so every instance and
 * every process that names it shares it. A region lives while a handle to it is open anywhere: each
 * handle holds a read lock on byte 0 of the object, and once no handle holds one (closed, or its
 * process ended) the name starts afresh at its next CreateFileMapping. Byte 1 is locked while a
 * handle is made or closed, so that those steps never overlap. The locks are open-file-description
 * locks, which the system frees with the process, and which threads of one process contend for too.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183

struct mapping { int fd; char name[]; };
struct view { void *address; size_t size; struct view *next; };

static __thread int last_error;
static struct view *views;
static pthread_mutex_t views_lock = PTHREAD_MUTEX_INITIALIZER;

static int lock(int fd, short type, off_t start, int cmd)
{
    struct flock fl = { .l_type = type, .l_whence = SEEK_SET, .l_start = start, .l_len = 1 };
    return fcntl(fd, cmd, &fl);
}

/* Opens the object of that name with byte 1 locked; a name unlinked meanwhile is opened again. */
static struct mapping *open_region(const char *name, int flags)
{
    struct mapping *map = malloc(sizeof *map + strlen(name) + 2);
    struct stat st;
    map->name[0] = '/';
    strcpy(map->name + 1, name);
    for (;;) {
        map->fd = shm_open(map->name, flags, 0600);
        if (map->fd < 0) {
            last_error = errno;
            free(map);
            return NULL;
        }
        lock(map->fd, F_WRLCK, 1, F_OFD_SETLKW);
        fstat(map->fd, &st);
        if (st.st_nlink > 0)
            return map;
        close(map->fd);
    }
}

void *CreateFileMapping(int hFile, void *lpAttributes, unsigned int flProtect, unsigned int dwMaxSizeHi, unsigned int dwMaxSizeLow, const char *lpName)
{
    struct mapping *map = open_region(lpName, O_RDWR | O_CREAT);
    if (map == NULL)
        return NULL;
    if (lock(map->fd, F_WRLCK, 0, F_OFD_SETLK) == 0) {
        /* No handle holds this name: it starts afresh with zero bytes. */
        ftruncate(map->fd, 0);
        ftruncate(map->fd, dwMaxSizeLow);
        last_error = 0;
    } else {
        last_error = ERROR_ALREADY_EXISTS;
    }
    lock(map->fd, F_RDLCK, 0, F_OFD_SETLK);
    lock(map->fd, F_UNLCK, 1, F_OFD_SETLK);
    return map;
}

void *OpenFileMapping(int dwDesiredAccess, int bInheritHandle, const char *lpName)
{
    struct mapping *map = open_region(lpName, O_RDWR);
    if (map == NULL)
        return NULL;
    lock(map->fd, F_RDLCK, 0, F_OFD_SETLK);
    lock(map->fd, F_UNLCK, 1, F_OFD_SETLK);
    return map;
}

void *MapViewOfFile(struct mapping *hFileMapping, unsigned int dwDesiredAccess, unsigned int dwFileOffsetHigh, unsigned int dwFileOffsetLow, unsigned int dwNumberOfBytesToMap)
{
    struct stat st;
    struct view *view;
    void *address;
    fstat(hFileMapping->fd, &st);
    if (dwNumberOfBytesToMap > st.st_size) {
        last_error = EINVAL;
        return NULL;
    }
    address = mmap(NULL, dwNumberOfBytesToMap, PROT_READ | PROT_WRITE, MAP_SHARED, hFileMapping->fd, 0);
    if (address == MAP_FAILED) {
        last_error = errno;
        return NULL;
    }
    view = malloc(sizeof *view);
    view->address = address;
    view->size = dwNumberOfBytesToMap;
    pthread_mutex_lock(&views_lock);
    view->next = views;
    views = view;
    pthread_mutex_unlock(&views_lock);
    return address;
}

int UnmapViewOfFile(void *pvBaseAddress)
{
    struct view **link, *view = NULL;
    pthread_mutex_lock(&views_lock);
    for (link = &views; *link != NULL; link = &(*link)->next) {
        if ((*link)->address == pvBaseAddress) {
            view = *link;
            *link = view->next;
            break;
        }
    }
    pthread_mutex_unlock(&views_lock);
    if (view == NULL)
        return 0;
    munmap(view->address, view->size);
    free(view);
    return 1;
}

int CloseHandle(struct mapping *handle)
{
    lock(handle->fd, F_WRLCK, 1, F_OFD_SETLKW);
    /* The last handle of a name takes the name away; the next one makes it anew. */
    if (lock(handle->fd, F_WRLCK, 0, F_OFD_SETLK) == 0)
        shm_unlink(handle->name);
    close(handle->fd);
    free(handle);
    return 1;
}

int GetLastError(void)
{
    return last_error;
}
