/* Stand-in for Win32 GetFinalPathNameByHandleW under Mono on Linux (see stubs/LanleNia.exe.config).
   Under Mono a FileStream's handle is its file descriptor, so the final path is the target of
   /proc/self/fd/N, written as UTF-16 the way the Win32 call writes it. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

uint32_t GetFinalPathNameByHandle(intptr_t handle, uint16_t *path, uint32_t length, uint32_t flags) {
  char link[64], target[4096];
  snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
  ssize_t size = readlink(link, target, sizeof target);
  if (size <= 0 || size == sizeof target) return 0;
  uint32_t count = 0;
  for (ssize_t i = 0; i < size;) {
    unsigned char c = target[i];
    int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    uint32_t point = extra ? c & (0x3F >> extra) : c;
    for (i++; extra > 0 && i < size; extra--, i++) point = point << 6 | (target[i] & 0x3F);
    if (point > 0xFFFF) {
      if (count + 2 < length) { path[count] = 0xD800 | ((point - 0x10000) >> 10); path[count + 1] = 0xDC00 | (point & 0x3FF); }
      count += 2;
    } else {
      if (count + 1 < length) path[count] = point;
      count++;
    }
  }
  /* Like the Win32 call: the length without the terminator, or the size needed when too small. */
  if (count >= length) return count + 1;
  path[count] = 0;
  return count;
}
