/* Replacement for winmm.dll's multimedia timer (not the original library): timeSetEvent and
   timeKillEvent as BriveTix's NativeMethods call them, each timer on its own thread. */
#include <pthread.h>
#include <stdlib.h>
#include <time.h>

typedef void (*TimerCallback)(unsigned int id, unsigned int msg, unsigned int *userCtx, unsigned int rsv1, unsigned int rsv2);

#define MAX_TIMERS 256

typedef struct {
    volatile int active;
    unsigned int delay;
    TimerCallback callback;
    unsigned int *userCtx;
} Timer;

static Timer timers[MAX_TIMERS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void *run_timer(void *arg)
{
    unsigned int id = (unsigned int)(size_t)arg;
    Timer *t = &timers[id - 1];
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    while (t->active) {
        next.tv_nsec += (long)t->delay * 1000000L;
        next.tv_sec += next.tv_nsec / 1000000000L;
        next.tv_nsec %= 1000000000L;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        if (t->active)
            t->callback(id, 0, t->userCtx, 0, 0);
    }
    pthread_mutex_lock(&lock);
    t->callback = NULL;
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Only periodic timers are kept; returns 0 when no timer slot is free. */
unsigned int timeSetEvent(unsigned int msDelay, unsigned int msResolution, TimerCallback callback, unsigned int *userCtx, unsigned int eventType)
{
    pthread_mutex_lock(&lock);
    unsigned int id = 0;
    for (int i = 0; i < MAX_TIMERS && !id; i++) {
        if (!timers[i].active && !timers[i].callback) {
            timers[i].active = 1;
            timers[i].delay = msDelay ? msDelay : 1;
            timers[i].callback = callback;
            timers[i].userCtx = userCtx;
            id = i + 1;
        }
    }
    pthread_mutex_unlock(&lock);
    if (id) {
        pthread_t thread;
        pthread_attr_t attr;
        pthread_attr_init(&attr);
        pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
        pthread_create(&thread, &attr, run_timer, (void *)(size_t)id);
        pthread_attr_destroy(&attr);
    }
    return id;
}

/* Stops the timer's thread after its current callback; safe from inside that callback. The slot
   is handed out again once that thread has ended. */
int timeKillEvent(unsigned int id)
{
    if (id == 0 || id > MAX_TIMERS)
        return 1;
    timers[id - 1].active = 0;
    return 0;
}
