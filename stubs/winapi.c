/* Stand-in for the Windows calls in Game.cs (kernel32, User32), mapped for Mono in Game.exe.config. */
#include <dirent.h>
#include <poll.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <time.h>

short QueryPerformanceFrequency(long long *frequency) {
  *frequency = 1000000000;
  return 1;
}
short QueryPerformanceCounter(long long *count) {
  struct timespec t;
  clock_gettime(CLOCK_MONOTONIC, &t);
  *count = t.tv_sec * 1000000000LL + t.tv_nsec;
  return 1;
}
/* input waits when a socket of the process (the X server connection) is readable */
int PeekMessage(void *msg, void *window, unsigned min, unsigned max, unsigned flags) {
  DIR *dir = opendir("/proc/self/fd");
  struct dirent *entry;
  struct stat s;
  int waiting = 0;
  while (!waiting && (entry = readdir(dir))) {
    struct pollfd p = { atoi(entry->d_name), POLLIN, 0 };
    if (entry->d_name[0] != '.' && fstat(p.fd, &s) == 0 && S_ISSOCK(s.st_mode)) waiting = poll(&p, 1, 0) > 0;
  }
  closedir(dir);
  return waiting;
}
