/*
 * Two logging enums: a severity scale numbered from success (0) to error (3), and a separate set
 * of log entry categories.
 */
using System;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Common_Libs
{
    public enum LogLevel
    {
        SUCC = 0,
        LOG = 1,
        WARNING = 2,
        ERRORLOG = 3
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }
}
