/* Working replacement for SerialPortDll, the maker's native serial-port library (Windows), over
 * termios: the calls SerialPortWrapper declares. A port is a tty path, or a COM<n> link to one in
 * the working directory. A rate termios has no constant for (961200) is set as a custom rate. */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>
#include <sys/ioctl.h>

enum { LOG_SUCC = 0, LOG_INFO = 1, LOG_WARN = 2, LOG_ERROR = 3 };
typedef int (*log_output_fn)(int type, const char *log);

/* Linux struct termios2 (asm-generic and x86 alike), for a custom rate with BOTHER. */
struct termios2_linux
{
    tcflag_t c_iflag, c_oflag, c_cflag, c_lflag;
    cc_t c_line;
    cc_t c_cc[19];
    speed_t c_ispeed, c_ospeed;
};
#define TCGETS2_LINUX _IOR('T', 0x2A, struct termios2_linux)
#define TCSETS2_LINUX _IOW('T', 0x2B, struct termios2_linux)
#define BOTHER_LINUX 0010000

struct serial_port
{
    int fd;
    int read_timeout, write_timeout;
    char name[256];
    struct timespec last_io;
};

static log_output_fn log_output;

static void log_line(int type, const char *format, const char *name)
{
    char line[512];
    if (!log_output)
        return;
    snprintf(line, sizeof line, format, name, strerror(errno));
    log_output(type, line);
}

static speed_t speed_constant(int rate)
{
    static const struct { int rate; speed_t speed; } speeds[] = {
        { 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 },
        { 38400, B38400 }, { 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 },
        { 460800, B460800 }, { 921600, B921600 }, { 1000000, B1000000 }, { 2000000, B2000000 },
    };
    for (size_t i = 0; i < sizeof speeds / sizeof speeds[0]; i++)
        if (speeds[i].rate == rate)
            return speeds[i].speed;
    return 0;
}

static int set_custom_rate(int fd, int rate)
{
    struct termios2_linux tio;
    if (ioctl(fd, TCGETS2_LINUX, &tio) != 0)
        return -1;
    tio.c_cflag = (tio.c_cflag & ~CBAUD) | BOTHER_LINUX;
    tio.c_ispeed = tio.c_ospeed = (speed_t)rate;
    return ioctl(fd, TCSETS2_LINUX, &tio);
}

/* parity: 0 none, 1 odd, 2 even; stopBits: 2 is two stop bits, anything else one. */
int OpenPort(struct serial_port **handle, const char *portName, int baudRate, int dataBits, int parity,
             int stopBits, int readTimeout, int writeTimeout)
{
    static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 };
    struct termios tio;
    speed_t speed = speed_constant(baudRate);
    *handle = NULL;
    int fd = open(portName, O_RDWR | O_NOCTTY);
    if (fd < 0)
    {
        log_line(LOG_ERROR, "SerialPortDll: open %s failed: %s", portName);
        return -1;
    }
    if (tcgetattr(fd, &tio) != 0)
        goto fail;
    cfmakeraw(&tio);
    tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB);
    tio.c_cflag |= CLOCAL | CREAD | sizes[(dataBits >= 5 && dataBits <= 8) ? dataBits - 5 : 3];
    if (parity == 1)
        tio.c_cflag |= PARENB | PARODD;
    else if (parity == 2)
        tio.c_cflag |= PARENB;
    if (stopBits == 2)
        tio.c_cflag |= CSTOPB;
    tio.c_cc[VMIN] = 0;
    tio.c_cc[VTIME] = 0;
    if (speed)
        cfsetspeed(&tio, speed);
    if (tcsetattr(fd, TCSANOW, &tio) != 0 || (!speed && set_custom_rate(fd, baudRate) != 0))
        goto fail;

    struct serial_port *port = calloc(1, sizeof *port);
    port->fd = fd;
    port->read_timeout = readTimeout;
    port->write_timeout = writeTimeout;
    snprintf(port->name, sizeof port->name, "%s", portName);
    *handle = port;
    log_line(LOG_INFO, "SerialPortDll: opened %s", portName);
    return 0;

fail:
    log_line(LOG_ERROR, "SerialPortDll: configuring %s failed: %s", portName);
    close(fd);
    return -1;
}

int ClosePort(struct serial_port *port)
{
    if (!port)
        return -1;
    close(port->fd);
    log_line(LOG_INFO, "SerialPortDll: closed %s", port->name);
    free(port);
    return 0;
}

int IsPortOpen(struct serial_port *port)
{
    return port && fcntl(port->fd, F_GETFD) != -1;
}

int IsSerialPortCommunicating(struct serial_port *port)
{
    struct timespec now;
    if (!port || port->last_io.tv_sec == 0)
        return 0;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (now.tv_sec - port->last_io.tv_sec) * 1000 + (now.tv_nsec - port->last_io.tv_nsec) / 1000000 <= 1000;
}

/* Waits up to the read timeout for bytes; silence is 0 bytes and success. */
int ReadData(struct serial_port *port, unsigned char *buffer, int size, int *bytesRead)
{
    *bytesRead = 0;
    if (!port)
        return -1;
    struct pollfd p = { .fd = port->fd, .events = POLLIN };
    int ready = poll(&p, 1, port->read_timeout);
    if (ready == 0)
        return 0;
    ssize_t n = (ready > 0 && (p.revents & POLLIN)) ? read(port->fd, buffer, size) : -1;
    if (n < 0)
    {
        log_line(LOG_ERROR, "SerialPortDll: read %s failed: %s", port->name);
        return -1;
    }
    *bytesRead = (int)n;
    if (n > 0)
        clock_gettime(CLOCK_MONOTONIC, &port->last_io);
    return 0;
}

/* Writes all bytes, each wait for room bounded by the write timeout. */
int WriteData(struct serial_port *port, const unsigned char *buffer, int size, int *bytesWritten)
{
    *bytesWritten = 0;
    if (!port)
        return -1;
    while (*bytesWritten < size)
    {
        struct pollfd p = { .fd = port->fd, .events = POLLOUT };
        ssize_t n = poll(&p, 1, port->write_timeout) > 0 ? write(port->fd, buffer + *bytesWritten, size - *bytesWritten) : -1;
        if (n <= 0)
        {
            log_line(LOG_ERROR, "SerialPortDll: write %s failed: %s", port->name);
            return -1;
        }
        *bytesWritten += (int)n;
        clock_gettime(CLOCK_MONOTONIC, &port->last_io);
    }
    return 0;
}

void RegisterLogOutput(log_output_fn fn)
{
    log_output = fn;
}
