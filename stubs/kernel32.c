/*
 * Stand-in for the three kernel32.dll job object calls that WorkerJob makes, for Mono off Windows
 * (ZallenexLocal.exe.config maps kernel32.dll to this libkernel32.so). A job whose limit flags hold
 * kill-on-close keeps the processes assigned to it and, when the program ends, kills each of them
 * with its process group.
 */
#include <dirent.h>
#include <signal.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define JOB ((intptr_t)0x4a0b0000) /* not a small number: Mono closes the handle as a descriptor */
#define KILL_ON_CLOSE 8192

static int killOnClose;
static pid_t owned[256];
static int ownedCount;

intptr_t CreateJobObject(void *security, void *name) { return JOB; }

/* Limits starts with two 64-bit times, then the 32-bit limit flags. */
int SetInformationJobObject(intptr_t job, int kind, const unsigned char *info, unsigned size)
{
    if (job != JOB || kind != 9) return 0;
    killOnClose = (*(const unsigned *)(info + 16) & KILL_ON_CLOSE) != 0;
    return 1;
}

static int Owned(pid_t pid)
{
    for (int i = 0; i < ownedCount; i++) if (owned[i] == pid) return 1;
    return 0;
}

/* Mono hands over a handle, not a pid: the child of this process started last is the one. */
int AssignProcessToJobObject(intptr_t job, intptr_t process)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    pid_t newest = 0;
    unsigned long long newestStart = 0;
    if (job != JOB || proc == NULL || ownedCount == 256) return 0;
    while ((entry = readdir(proc)) != NULL)
    {
        char path[64], *name;
        int parent;
        unsigned long long started;
        pid_t pid = atoi(entry->d_name);
        FILE *stat;
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/stat", pid);
        if ((stat = fopen(path, "r")) == NULL) continue;
        char line[1024];
        size_t length = fread(line, 1, sizeof line - 1, stat);
        fclose(stat);
        line[length] = 0;
        /* The name in parentheses may hold spaces; the fields after it are counted from ')'. */
        if ((name = strrchr(line, ')')) == NULL ||
            sscanf(name + 2, "%*c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %*d %*d %llu",
                &parent, &started) != 2) continue;
        if (parent == getpid() && !Owned(pid) && started >= newestStart) { newest = pid; newestStart = started; }
    }
    closedir(proc);
    if (newest == 0) return 0;
    owned[ownedCount++] = newest;
    return 1;
}

__attribute__((destructor)) static void CloseJob(void)
{
    for (int i = 0; killOnClose && i < ownedCount; i++)
    {
        kill(-owned[i], SIGKILL);
        kill(owned[i], SIGKILL);
    }
}
