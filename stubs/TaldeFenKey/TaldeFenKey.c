/*
 * Stand-in for the maker's TaldeFenKey.dll, which can't be had. GetKey copies the key from
 * the TALDEFEN_KEY environment variable into the caller's buffer (at most 16 characters,
 * the room a default StringBuilder gives) and returns its length; with no key set it gives
 * an empty string and returns 0.
 */
#include <stdlib.h>
#include <string.h>

#define KEY_MAX 16

int GetKey(char *buffer)
{
    const char *key = getenv("TALDEFEN_KEY");
    size_t len = key ? strlen(key) : 0;
    if (len > KEY_MAX)
        len = KEY_MAX;
    if (len > 0)
        memcpy(buffer, key, len);
    buffer[len] = '\0';
    return (int)len;
}
