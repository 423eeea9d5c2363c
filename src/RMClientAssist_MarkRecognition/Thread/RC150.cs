/*
 * Declares the cdecl exports of the native RC150.dll. They cover library setup and the two decode
 * setups (RC150DecodeInit and RC150SoftDecodeInit), starting and ending the decode thread, feeding
 * stream bytes, freeing a native buffer, release, callback registration for logging and for
 * requesting or cancelling an I-frame, and setting the UDP target IP. Delegates handed to the
 * Register functions must stay referenced from managed code while the native side may call them,
 * or the garbage collector can collect them.
 */
using System;
using System.Runtime.InteropServices;

public class RC150
{
    // 定义日志回调函数委托
    public delegate int LogOutputDelegate(LogLevel logLevel, string log);
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RC150Init")]
    public static extern int RC150Init();

    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RC150DecodeInit")]
    public static extern int RC150DecodeInit();

    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RC150SoftDecodeInit")]
    public static extern int RC150SoftDecodeInit();

    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "StartDecodeThread")]
    public static extern int StartDecodeThread();

    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EndDecodeThread")]
    public static extern int EndDecodeThread();

    /// <summary>
    /// The byte array is only pinned for the duration of the call, so the native side may use
    /// inputLength bytes from it only until it returns.
    /// </summary>
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "OnRecvVideoStream")]
    public static extern int OnRecvVideoStream(byte[] inputData, int inputLength);

    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FreeMemory")]
    public static extern void FreeMemory(IntPtr bufferPtr);

    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RC150Release")]
    public static extern int RC150Release();

    //日志相关
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RegisterLogOutput")]
    public static extern void RegisterLogOutput(LogOutputDelegate logFunc);
    //视频传输主动请求相关，I帧
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RegisterRequestIFrame")]
    public static extern void RegisterRequestIFrame(RequestIFrameDelegate requestFunc);
    //视频传输主动请求相关，撤销请求I帧
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RegisterRequestCancelIFrame")]
    public static extern void RegisterRequestCancelIFrame(RequestCancelIFrameDelegate requestFunc);
    //监听视频传输主动请求，目标服务器IP
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetUdpTarget")]
    public static extern void SetUdpTarget(string ip);

    // 定义请求I帧回调函数委托
    public delegate void RequestIFrameDelegate();

    // 定义撤销请求I帧回调函数委托
    public delegate void RequestCancelIFrameDelegate();
}
