/*
 * Windows API stand-in, file locks: Windows locks a region of a file opened for reading only
 * (LockFile), while Mono's FileStream.Lock asks for a POSIX write lock, which a read-only descriptor
 * cannot take. Loaded with LD_PRELOAD, this retries such a lock as a read lock. Nothing else changes.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>

static int relock(int (*real)(int, int, ...), int fd, int cmd, void *arg, int result)
{
    if (result == -1 && errno == EBADF && (cmd == F_SETLK || cmd == F_SETLKW) && arg &&
        ((struct flock *)arg)->l_type == F_WRLCK && (real(fd, F_GETFL) & O_ACCMODE) == O_RDONLY) {
        struct flock shared = *(struct flock *)arg;
        shared.l_type = F_RDLCK;
        return real(fd, cmd, &shared);
    }
    return result;
}

#define INTERPOSE(name)                                                   \
    int name(int fd, int cmd, ...)                                        \
    {                                                                     \
        static int (*real)(int, int, ...);                                \
        va_list ap;                                                       \
        va_start(ap, cmd);                                                \
        void *arg = va_arg(ap, void *);                                   \
        va_end(ap);                                                       \
        if (!real)                                                        \
            real = (int (*)(int, int, ...))dlsym(RTLD_NEXT, #name);       \
        return relock(real, fd, cmd, arg, real(fd, cmd, arg));            \
    }

INTERPOSE(fcntl)
INTERPOSE(fcntl64)
