/*
 * Stand-in for the native trace helper AgtTraceHelper.dll, which the instrument I/O libraries
 * install on a real machine and which can't be had here. The build compiles it with gcc into
 * libAgtTraceHelper.so, which Mono loads for DllImport("AgtTraceHelper.dll").
 *
 * Trace events reach it through a FIFO, one event a line, from any process:
 *     echo EVENT > "$AGT_TRACE_PIPE"
 * (agtTracePipe in the temp folder when AGT_TRACE_PIPE is unset). The switches hold the values set
 * in this process; a line read while GlobalEnabled or LogToIoMonitor is off, or while tracing is
 * paused, is dropped. Return codes are those of AgtTraceHelper.Status.
 */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

enum { NO_ERROR = 0, BUFFER_SIZE_ERROR = 1, TIMEOUT = 2, ABORTED = 3, CREATE_FAILED = 4, UNEXPECTED_ERROR = 5 };

#define INFINITE_TIMEOUT UINT_MAX

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t enabled_changed = PTHREAD_COND_INITIALIZER;
static int users;                       /* agtTraceInitialize calls not yet undone */
static int pipe_fd = -1;                /* the FIFO, open for reading and writing */
static int abort_fds[2] = { -1, -1 };   /* written once by agtTraceAbort; wakes every wait */
static volatile int aborted;
static char *pending;                   /* bytes read from the FIFO that are not yet handed out */
static size_t pending_len, pending_cap;
static char *batch;                     /* the line handed out, as UTF-16LE, until acknowledged */
static unsigned batch_size;
static int global_enabled, log_to_io_monitor, paused;
static unsigned param_buffer_size;

void agtTraceInitialize(void)
{
    const char *path = getenv("AGT_TRACE_PIPE");
    char default_path[PATH_MAX];

    if (path == NULL || *path == '\0')
    {
        const char *tmp = getenv("TMPDIR");
        snprintf(default_path, sizeof default_path, "%s/agtTracePipe", (tmp != NULL && *tmp != '\0') ? tmp : "/tmp");
        path = default_path;
    }
    pthread_mutex_lock(&lock);
    if (users++ == 0)
    {
        /* Opened for reading and writing, so writers never block and reads never see an end. */
        if (mkfifo(path, 0666) == 0 || errno == EEXIST)
            pipe_fd = open(path, O_RDWR | O_NONBLOCK);
    }
    if (abort_fds[0] < 0 && pipe(abort_fds) != 0)
        abort_fds[0] = abort_fds[1] = -1;
    pthread_mutex_unlock(&lock);
}

void agtTraceUninitialize(void)
{
    pthread_mutex_lock(&lock);
    if (users > 0 && --users == 0 && pipe_fd >= 0)
    {
        close(pipe_fd);
        pipe_fd = -1;
        pending_len = 0;
    }
    pthread_mutex_unlock(&lock);
}

/* outBuf arrives from a StringBuilder as a NUL-terminated UTF-8 buffer, whose bytes can outnumber
   the characters that outBufSize counts; it is written up to its NUL. */
int agtTraceWrite(const char *outBuf, unsigned outBufSize, unsigned *outActualSize)
{
    size_t len = strlen(outBuf);
    size_t done = 0;
    char *line;
    int fd;

    *outActualSize = 0;
    pthread_mutex_lock(&lock);
    fd = pipe_fd;
    pthread_mutex_unlock(&lock);
    if (fd < 0)
        return CREATE_FAILED;

    line = malloc(len + 1);
    if (line == NULL)
        return UNEXPECTED_ERROR;
    memcpy(line, outBuf, len);
    line[len] = '\n';
    while (done < len + 1)
    {
        ssize_t n = write(fd, line + done, len + 1 - done);
        if (n > 0)
            done += n;
        else if (errno == EAGAIN)
        {
            struct pollfd out = { fd, POLLOUT, 0 };
            poll(&out, 1, -1);
        }
        else if (errno != EINTR)
            break;
    }
    free(line);
    if (done < len + 1)
        return UNEXPECTED_ERROR;
    *outActualSize = len;
    return NO_ERROR;
}

/* Called with the lock held: makes the next whole line that tracing lets through the batch.
   Returns whether there is a batch. */
static int take_line(void)
{
    while (batch == NULL)
    {
        char *newline = memchr(pending, '\n', pending_len);
        size_t len, rest;
        iconv_t cd;

        if (newline == NULL)
            return 0;
        len = newline - pending;
        rest = pending_len - len - 1;
        if (len > 0 && pending[len - 1] == '\r')
            len--;
        if (len > 0 && global_enabled && log_to_io_monitor && !paused)
        {
            char *in = pending, *out;
            size_t in_left = len, out_left = 2 * len;

            batch = malloc(2 * len);
            out = batch;
            cd = iconv_open("UTF-16LE", "UTF-8");
            if (batch != NULL && cd != (iconv_t)-1 && iconv(cd, &in, &in_left, &out, &out_left) != (size_t)-1)
                batch_size = 2 * len - out_left;
            else
            {
                /* A line that is not UTF-8 is dropped. */
                free(batch);
                batch = NULL;
            }
            if (cd != (iconv_t)-1)
                iconv_close(cd);
        }
        memmove(pending, newline + 1, rest);
        pending_len = rest;
    }
    return 1;
}

int agtTraceReadWait(unsigned *actualCount, unsigned timeoutMsec)
{
    struct timespec start, now;

    *actualCount = 0;
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;)
    {
        struct pollfd fds[2];
        int have_batch, wait_msec, n;

        pthread_mutex_lock(&lock);
        have_batch = take_line();
        fds[0].fd = pipe_fd;
        pthread_mutex_unlock(&lock);
        if (aborted)
            return ABORTED;
        if (have_batch)
        {
            *actualCount = batch_size;
            return NO_ERROR;
        }
        if (fds[0].fd < 0)
            return CREATE_FAILED;

        wait_msec = -1;
        if (timeoutMsec != INFINITE_TIMEOUT)
        {
            long long elapsed;
            clock_gettime(CLOCK_MONOTONIC, &now);
            elapsed = (now.tv_sec - start.tv_sec) * 1000LL + (now.tv_nsec - start.tv_nsec) / 1000000;
            wait_msec = (elapsed >= timeoutMsec) ? 0 : (int)(timeoutMsec - elapsed);
        }
        fds[0].events = POLLIN;
        fds[1].fd = abort_fds[0];
        fds[1].events = POLLIN;
        n = poll(fds, 2, wait_msec);
        if (n == 0)
            return TIMEOUT;
        if (n < 0 && errno != EINTR)
            return UNEXPECTED_ERROR;
        if (n > 0 && fds[0].revents != 0)
        {
            ssize_t got = -1;

            pthread_mutex_lock(&lock);
            if (pending_cap - pending_len < 65536)
            {
                char *grown = realloc(pending, pending_cap + 65536);
                if (grown != NULL)
                {
                    pending = grown;
                    pending_cap += 65536;
                }
            }
            if (pipe_fd >= 0 && pending_cap - pending_len > 0)
                got = read(pipe_fd, pending + pending_len, pending_cap - pending_len);
            if (got > 0)
                pending_len += got;
            pthread_mutex_unlock(&lock);
            if (got == 0 || (got < 0 && errno != EAGAIN && errno != EINTR))
                return UNEXPECTED_ERROR;
        }
    }
}

int agtTraceReadBuf(unsigned char *readBuf, unsigned actualCount)
{
    int status = NO_ERROR;

    pthread_mutex_lock(&lock);
    if (batch == NULL)
        status = UNEXPECTED_ERROR;
    else if (actualCount != batch_size)
        status = BUFFER_SIZE_ERROR;
    else
        memcpy(readBuf, batch, batch_size);
    pthread_mutex_unlock(&lock);
    return status;
}

void agtTraceReadAcknowledge(void)
{
    pthread_mutex_lock(&lock);
    free(batch);
    batch = NULL;
    batch_size = 0;
    pthread_mutex_unlock(&lock);
}

void agtTraceAbort(void)
{
    aborted = 1;
    if (abort_fds[1] >= 0 && write(abort_fds[1], "x", 1) < 0)
        perror("agtTraceAbort");
}

unsigned char agtTraceGetGlobalEnabledState(void)
{
    return (unsigned char)global_enabled;
}

void agtTraceSetGlobalEnabledState(int state)
{
    pthread_mutex_lock(&lock);
    global_enabled = (state != 0);
    pthread_cond_broadcast(&enabled_changed);
    pthread_mutex_unlock(&lock);
}

unsigned agtTraceGetParamBufferSize(void)
{
    return param_buffer_size;
}

void agtTraceSetParamBufferSize(unsigned maxBufSize)
{
    param_buffer_size = maxBufSize;
}

unsigned char agtTraceGetLogToIoMonitorState(void)
{
    return (unsigned char)log_to_io_monitor;
}

void agtTraceSetLogToIoMonitorState(int state)
{
    log_to_io_monitor = (state != 0);
}

/* The switches that only hold their value. */
#define SWITCH(Name, var) \
    static int var; \
    unsigned char agtTraceGet##Name##State(void) { return (unsigned char)var; } \
    void agtTraceSet##Name##State(int state) { var = (state != 0); }

SWITCH(LogToFile, log_to_file)
SWITCH(SfpEnabled, sfp_enabled)
SWITCH(IviNetDriverEnabled, ivi_net_driver_enabled)
SWITCH(IviComDriverEnabled, ivi_com_driver_enabled)
SWITCH(IviCDriverEnabled, ivi_c_driver_enabled)
SWITCH(GDriverEnabled, g_driver_enabled)
SWITCH(OtherDriverEnabled, other_driver_enabled)
SWITCH(VisaComEnabled, visa_com_enabled)
SWITCH(VisaEnabled, visa_enabled)
SWITCH(SiclEnabled, sicl_enabled)
SWITCH(SiclDetailEnabled, sicl_detail_enabled)

static int wait_for_global_enabled(int wanted, unsigned timeoutMilliseconds)
{
    struct timespec deadline;
    int status = NO_ERROR;

    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += timeoutMilliseconds / 1000;
    deadline.tv_nsec += (timeoutMilliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L)
    {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }
    pthread_mutex_lock(&lock);
    while (global_enabled != wanted && status == NO_ERROR)
    {
        if (timeoutMilliseconds == INFINITE_TIMEOUT)
            pthread_cond_wait(&enabled_changed, &lock);
        else if (pthread_cond_timedwait(&enabled_changed, &lock, &deadline) == ETIMEDOUT && global_enabled != wanted)
            status = TIMEOUT;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

int agtTraceWaitForTracingEnabled(unsigned timeoutMilliseconds)
{
    return wait_for_global_enabled(1, timeoutMilliseconds);
}

int agtTraceWaitForTracingNotEnabled(unsigned timeoutMilliseconds)
{
    return wait_for_global_enabled(0, timeoutMilliseconds);
}

void agtTracingPause(void)
{
    paused = 1;
}

void agtTracingContinue(void)
{
    paused = 0;
}
