/* Stand-in for Windows' winmm sound device, which Linux lacks: PlaySound from memory. There is no
   sound device here, so a RIFF WAVE handed over with SND_MEMORY is written whole to the file that
   the environment variable WINMM_STUB_FILE names, when it is set. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SND_MEMORY 0x0004

/* Returns 1 when the sound was taken, 0 when it is no RIFF WAVE or can't be written. */
int PlaySound(const unsigned char *data, void *module, unsigned int flags)
{
    (void)module;
    if (!data || !(flags & SND_MEMORY) || memcmp(data, "RIFF", 4) != 0 || memcmp(data + 8, "WAVE", 4) != 0)
        return 0;
    uint32_t size;
    memcpy(&size, data + 4, 4);   /* little-endian, as the machine is */
    const char *path = getenv("WINMM_STUB_FILE");
    if (!path || !*path)
        return 1;
    FILE *f = fopen(path, "wb");
    if (!f)
        return 0;
    size_t n = fwrite(data, 1, (size_t)size + 8, f);
    return fclose(f) == 0 && n == (size_t)size + 8;
}
