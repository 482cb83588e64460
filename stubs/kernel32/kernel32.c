/*
 * Stand-in for Windows' Kernel32 away from Windows, built as libKernel32.so beside ipolink.
 * It exports only SetConsoleCtrlHandler: the handler is recorded, and each SIGINT (Ctrl+C)
 * calls it with CTRL_C_EVENT (0) from a thread of its own. The signal handler only writes a
 * byte to a pipe that this thread reads. Where no handler takes the signal (none is recorded,
 * or it returns false), the default handling ends the process, here by SIGINT's own action.
 */
#include <pthread.h>
#include <signal.h>
#include <string.h>
#include <unistd.h>

typedef int (*handler_routine)(unsigned int ctrl_type);

static handler_routine handler;
static int signal_pipe[2] = { -1, -1 };

static void on_sigint(int sig)
{
    char byte = (char)sig;
    if (write(signal_pipe[1], &byte, 1) < 0) {
        /* nothing can be done inside a signal handler */
    }
}

static void *dispatch(void *unused)
{
    char byte;
    while (read(signal_pipe[0], &byte, 1) == 1) {
        if (handler == NULL || !handler(0)) {
            signal(SIGINT, SIG_DFL);
            raise(SIGINT);
        }
    }
    return unused;
}

int SetConsoleCtrlHandler(handler_routine routine, int add)
{
    handler = add ? routine : NULL;
    if (signal_pipe[0] < 0) {
        pthread_t thread;
        struct sigaction action;
        if (pipe(signal_pipe) != 0 || pthread_create(&thread, NULL, dispatch, NULL) != 0) {
            return 0;
        }
        pthread_detach(thread);
        memset(&action, 0, sizeof action);
        action.sa_handler = on_sigint;
        action.sa_flags = SA_RESTART;
        sigemptyset(&action.sa_mask);
        sigaction(SIGINT, &action, NULL);
    }
    return 1;
}
