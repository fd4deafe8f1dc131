/*
 * Stand-in for the Windows kernel32 export GetVolumeInformation, for Mono on other systems only:
 * V2iFile reads the volume label and serial number of a mounted image through it. The root path
 * less its trailing '\' or '/' stands for the volume; the folder's name is the label and its inode
 * number the serial number. Returns 0 when the path cannot be read.
 */
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>

long GetVolumeInformation(const char *rootPath, char *volumeNameBuffer, uint32_t volumeNameSize,
                          uint32_t *volumeSerialNumber, uint32_t *maximumComponentLength,
                          uint32_t *fileSystemFlags, char *fileSystemNameBuffer,
                          uint32_t fileSystemNameSize)
{
    char path[4096];
    struct stat info;
    size_t length = strlen(rootPath);
    const char *name;

    if (length >= sizeof(path))
    {
        return 0;
    }

    memcpy(path, rootPath, length + 1);
    if (length > 0 && (path[length - 1] == '\\' || path[length - 1] == '/'))
    {
        path[length - 1] = '\0';
    }

    if (stat(path, &info) != 0)
    {
        return 0;
    }

    name = strrchr(path, '/');
    name = (name != NULL) ? name + 1 : path;
    if (volumeNameSize > 0)
    {
        strncpy(volumeNameBuffer, name, volumeNameSize - 1);
        volumeNameBuffer[volumeNameSize - 1] = '\0';
    }

    *volumeSerialNumber = (uint32_t)info.st_ino;
    return 1;
}
