/*
 * Exposes the native SerialPortDll through static C# wrappers and routes the DLL's log messages
 * into Debuger. Open returns a native handle through its out parameter, and Close, IsOpen,
 * IsCommunicating, Read and Write each take that handle. Every wrapper passes its arguments
 * straight to the matching import and returns that import's result unchanged.
 * SerialPortLogRegister hands the DLL a delegate held in a static field, and the DLL then calls
 * logFunc with its log lines.
 */
using System;
using System.Runtime.InteropServices;
using RMClientAssist;

public class SerialPortWrapper
{
    public enum eLogType
    {
        LogType_Succ = 0,
        LogType_Info = 1,
        LogType_Warn = 2,
        LogType_Error = 3
    }
    public delegate int LogOutputDelegate(eLogType logtype , string log);

    [DllImport("SerialPortDll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int OpenPort(out IntPtr hSerial, string portName, int baudRate, int dataBits, int parity, int stopBits, int readTimeout, int writeTimeout);

    [DllImport("SerialPortDll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ClosePort(IntPtr hSerial);

    [DllImport("SerialPortDll", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool IsPortOpen(IntPtr hSerial);

    [DllImport("SerialPortDll", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool IsSerialPortCommunicating(IntPtr hSerial);

    [DllImport("SerialPortDll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ReadData(IntPtr hSerial, byte[] buffer, int bufferSize, out int bytesRead);

    [DllImport("SerialPortDll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int WriteData(IntPtr hSerial, byte[] buffer, int bufferSize, out int bytesWritten);

    /// <summary>
    /// Passes the delegate to native code as a function pointer. That pointer stays valid only
    /// while the delegate object is alive, which is why registration goes through the static field
    /// rather than a temporary delegate.
    /// </summary>
    [DllImport("SerialPortDll")]
    public static extern void RegisterLogOutput(LogOutputDelegate logFunc);

    // 交给 dll 的回调要一直被引用，防止被回收
    private static readonly LogOutputDelegate sm_logFunc = logFunc;

    public static void SerialPortLogRegister()
    {
        RegisterLogOutput(sm_logFunc);
    }

    /// <summary>
    /// Maps the DLL's log level onto Debuger under the GAMESERVICE category: Info goes to Log, Warn
    /// to Warning and Error to Error. Success messages and any other value are dropped, and 0 is
    /// returned in every case.
    /// </summary>
    public static int logFunc(SerialPortWrapper.eLogType logtype, string log)
    {
        {
            switch (logtype)
            {
                case SerialPortWrapper.eLogType.LogType_Succ:
                    break;
                case SerialPortWrapper.eLogType.LogType_Info:
                    Debuger.Log(DebugLogEnum.GAMESERVICE, log);
                    break;
                case SerialPortWrapper.eLogType.LogType_Warn:
                    Debuger.Warning(DebugLogEnum.GAMESERVICE, log);
                    break;
                case SerialPortWrapper.eLogType.LogType_Error:
                    Debuger.Error(DebugLogEnum.GAMESERVICE, log);
                    break;
                default:
                    break;
            }
        }
        return 0;
    }
    /// <summary>
    /// The handle written to hSerial is what Close, IsOpen, IsCommunicating, Read and Write expect,
    /// so keep it from this call until Close.
    /// </summary>
    public static int Open(out IntPtr hSerial, string portName, int baudRate, int dataBits, int parity, int stopBits, int readTimeout, int writeTimeout)
    {
        return OpenPort(out hSerial, portName, baudRate, dataBits, parity, stopBits, readTimeout, writeTimeout);
    }

    public static int Close(IntPtr hSerial)
    {
        return ClosePort(hSerial);
    }

    public static bool IsOpen(IntPtr hSerial)
    {
        return IsPortOpen(hSerial);
    }

    public static bool IsCommunicating(IntPtr hSerial)
    {
        return IsSerialPortCommunicating(hSerial);
    }

    public static int Read(IntPtr hSerial, byte[] buffer, int bufferSize, out int bytesRead)
    {
        return ReadData(hSerial, buffer, bufferSize, out bytesRead);
    }

    public static int Write(IntPtr hSerial, byte[] buffer, int bufferSize, out int bytesWritten)
    {
        return WriteData(hSerial, buffer, bufferSize, out bytesWritten);
    }
}
