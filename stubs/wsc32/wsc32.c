/* Stand-in for the native serial library wsc32.dll that WSC4CSerialCOM calls: the Sio* calls it
 * makes, on real ttys. Port n is the entry named "... (COMn+1)" of the folder named by
 * SERIAL_PORTS_DIR, each entry a link to a tty. SioKeyCode accepts no key. Built as libwsc32.so
 * beside SyroVik.dll, where Mono finds it for [DllImport("wsc32.dll")]. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define WSC_EXPIRED (-104)
#define WSC_IE_BADID (-1)
#define WSC_IE_OPEN (-2)
#define WSC_IE_NOPEN (-3)
#define WSC_IE_HARDWARE (-10)
#define WSC_IO_ERROR (-13)
#define MAX_PORTS 256

static int ports[MAX_PORTS];

static int port_fd(int port)
{
    if (port < 0 || port >= MAX_PORTS)
        return WSC_IE_BADID;
    return ports[port] > 0 ? ports[port] : WSC_IE_NOPEN;
}

int SioKeyCode(int64_t keyCode)
{
    (void)keyCode;
    return WSC_EXPIRED;
}

int SioReset(int port, int inQueue, int outQueue)
{
    char suffix[32], path[4096];
    const char *folder = getenv("SERIAL_PORTS_DIR");
    struct dirent *entry;
    struct termios tio;
    DIR *dir;
    int fd = -1;
    size_t len;

    (void)inQueue;
    (void)outQueue;
    if (port < 0 || port >= MAX_PORTS)
        return WSC_IE_BADID;
    if (ports[port] > 0)
        return WSC_IE_OPEN;
    if (folder == NULL || (dir = opendir(folder)) == NULL)
        return WSC_IE_HARDWARE;
    snprintf(suffix, sizeof suffix, "(COM%d)", port + 1);
    while ((entry = readdir(dir)) != NULL) {
        len = strlen(entry->d_name);
        if (len >= strlen(suffix) && strcmp(entry->d_name + len - strlen(suffix), suffix) == 0) {
            snprintf(path, sizeof path, "%s/%s", folder, entry->d_name);
            fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
            break;
        }
    }
    closedir(dir);
    if (fd < 0)
        return WSC_IE_HARDWARE;
    if (tcgetattr(fd, &tio) == 0) {
        cfmakeraw(&tio);
        cfsetspeed(&tio, B9600);
        tcsetattr(fd, TCSANOW, &tio);
    }
    ports[port] = fd;
    return 0;
}

int SioDone(int port)
{
    int fd = port_fd(port);
    if (fd < 0)
        return fd;
    close(fd);
    ports[port] = 0;
    return 0;
}

int SioPuts(int port, const unsigned char *buffer, int size)
{
    int fd = port_fd(port);
    int done = 0;
    ssize_t n;
    if (fd < 0)
        return fd;
    while (done < size) {
        n = write(fd, buffer + done, (size_t)(size - done));
        if (n < 0 && errno == EAGAIN) {
            usleep(1000);
            continue;
        }
        if (n < 0)
            return WSC_IO_ERROR;
        done += n;
    }
    return (int)done;
}

int SioGets(int port, unsigned char *buffer, int size)
{
    int fd = port_fd(port);
    ssize_t n;
    if (fd < 0)
        return fd;
    n = read(fd, buffer, (size_t)size);
    if (n < 0)
        return errno == EAGAIN ? 0 : WSC_IO_ERROR;
    return (int)n;
}

int SioRxQue(int port)
{
    int fd = port_fd(port);
    int count = 0;
    if (fd < 0)
        return fd;
    if (ioctl(fd, FIONREAD, &count) < 0)
        return WSC_IO_ERROR;
    return count;
}
