/* Stand-in for the Windows job object calls of kernel32 that ProcessJob P/Invokes; under Mono it is
 * loaded with LD_PRELOAD. A job keeps the pids assigned to it and ends them with their descendants. */
#include <dirent.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_PIDS 64
#define KILL_ON_CLOSE 0x2000
typedef struct job { unsigned flags; int count; pid_t pids[MAX_PIDS]; } job;
static job *jobs[256];

static int mine(void *h) { for (int i = 0; h && i < 256; i++) if (jobs[i] == h) return 1; return 0; }

/* Reads the parent pid and start time from /proc/PID/stat; returns 0 when the process is gone. */
static int stat_of(pid_t pid, pid_t *ppid, unsigned long long *start) {
    char path[64], buf[1024]; snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    FILE *f = fopen(path, "r"); if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f); fclose(f); buf[n] = 0;
    char *p = strrchr(buf, ')'); if (!p) return 0;
    int field = 2; int pp = 0; unsigned long long st = 0;
    for (char *t = strtok(p + 1, " "); t; t = strtok(NULL, " ")) {
        field++;
        if (field == 4) pp = atoi(t);
        if (field == 22) { st = strtoull(t, NULL, 10); break; }
    }
    *ppid = pp; *start = st; return 1;
}

/* Lists the children of PARENT with their start times; returns how many were found. */
static int children(pid_t parent, pid_t *found, unsigned long long *starts, int max) {
    int count = 0; pid_t pp; unsigned long long st;
    DIR *d = opendir("/proc"); if (!d) return 0;
    struct dirent *e;
    while ((e = readdir(d)) && count < max) {
        pid_t c = (pid_t)atoi(e->d_name);
        if (c > 0 && stat_of(c, &pp, &st) && pp == parent) { found[count] = c; starts[count++] = st; }
    }
    closedir(d); return count;
}

/* Stops PID, then each of its children in turn, so none can fork away before all are killed. */
static void stop_tree(pid_t pid, pid_t *all, int *count, int max) {
    if (*count >= max || kill(pid, SIGSTOP) != 0) return;
    all[(*count)++] = pid;
    pid_t kids[256]; unsigned long long starts[256];
    for (int i = 0, n = children(pid, kids, starts, 256); i < n; i++) stop_tree(kids[i], all, count, max);
}

static void end_job(job *j) {
    pid_t all[1024]; int count = 0;
    for (int i = 0; i < j->count; i++) stop_tree(j->pids[i], all, &count, 1024);
    for (int i = 0; i < count; i++) { kill(all[i], SIGKILL); kill(all[i], SIGCONT); }
    j->count = 0;
}

void *CreateJobObject(void *attributes, const void *name) {
    (void)attributes; (void)name;
    for (int i = 0; i < 256; i++) if (!jobs[i]) return jobs[i] = calloc(1, sizeof(job));
    return NULL;
}

/* Info class 9 is the extended limit information; its flags follow two 64-bit times. */
int SetInformationJobObject(void *h, int info, const void *data, unsigned length) {
    if (!mine(h) || info != 9 || length < 20) return 0;
    memcpy(&((job *)h)->flags, (const char *)data + 16, 4); return 1;
}

/* Mono's process handle is no pid, so the caller's newest child is the process just started. */
int AssignProcessToJobObject(void *h, void *process) {
    (void)process;
    if (!mine(h) || ((job *)h)->count >= MAX_PIDS) return 0;
    pid_t kids[256], best = 0; unsigned long long starts[256], newest = 0;
    for (int i = 0, n = children(getpid(), kids, starts, 256); i < n; i++)
        if (starts[i] > newest || (starts[i] == newest && kids[i] > best)) { newest = starts[i]; best = kids[i]; }
    if (!best) return 0;
    job *j = h; j->pids[j->count++] = best; return 1;
}

int TerminateJobObject(void *h, unsigned code) {
    (void)code;
    if (!mine(h)) return 0;
    end_job(h); return 1;
}

/* Handles that this file did not make are left alone. */
int CloseHandle(void *h) {
    if (!mine(h)) return 0;
    job *j = h;
    if (j->flags & KILL_ON_CLOSE) end_job(j);
    for (int i = 0; i < 256; i++) if (jobs[i] == j) jobs[i] = NULL;
    free(j); return 1;
}
