using System;
using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke bindings for the native RMProtoOptimizer library. The constants are limits and timings
/// used with it, and names ending in _US are in microseconds.
/// </summary>
public class RmProtoOptimizer
{
    public const uint RM_PROTO_PACK_MAX_NBR = 350;

    public const uint RM_PROTO_ENCODE_RDY_PACK_MAX_NUM = 60;
    public const uint RM_PROTO_ENCODE_RDY_PACK_MAX_SIZE = 8192;

    public const uint RM_PROTO_DECODE_RDY_PACK_MAX_NUM = 60;
    public const uint RM_PROTO_DECODE_RDY_PACK_MAX_SIZE = 8192;

    //! \brief max proto frame number
    public const uint RM_PROTO_FRM_MAX_NBR = 500;

    //! \brief pack_time_tick, when greater than the value, the packet will be retransmitted
    public const uint RM_PROTO_OPTIM_PACK_TIMEOUT_US = 500000;

    //! \brief the captrue pack within pack_time_tick + PACK_WAIT_TIME, it will be combined in priority pack
    public const uint RM_PROTO_OPTIM_PACK_WAIT_TIME_US = 100000;

    //! \brief packs data total size less than PACKS_COMBINE_SIZE, can be combined, otherwise cannot be combined
    public const uint RM_PROTO_OPTIM_PACKS_COMBINE_SIZE = 300;

    //! \brief packs data total size less than PACKS_COMPRESS_SIZE, it can be compressed,  otherwise cannot be compressed
    public const uint RM_PROTO_OPTIM_PACKS_COMPRESS_SIZE = 150;


    /// <summary>
    /// Returns the descriptor handle that every other call takes. RedundancyThread uses this one
    /// handle for both encoding and decoding.
    /// </summary>
    [DllImport("RMProtoOptimizer", EntryPoint = "rm_proto_optim_encode_init")]
    public static extern IntPtr rm_proto_optim_encode_init();

    /// <summary>
    /// len is 16-bit, so one call carries at most 65535 bytes. time_us must use the same
    /// microsecond clock as the output calls.
    /// </summary>
    [DllImport("RMProtoOptimizer", EntryPoint = "rm_proto_optim_encode_in")]
    public static extern void rm_proto_optim_encode_in(IntPtr desc, Byte[] data, UInt16 len, UInt64 time_us);

    /// <summary>
    /// Writes into the caller's buffer and returns the length written. Callers treat 0 as nothing
    /// ready.
    /// </summary>
    [DllImport("RMProtoOptimizer", EntryPoint = "rm_proto_optim_encode_out_priority")]
    public static extern int rm_proto_optim_encode_out_priority(IntPtr desc, IntPtr buf, UInt64 time_us);

    [DllImport("RMProtoOptimizer", EntryPoint = "rm_proto_optim_encode_out_normal")]
    public static extern int rm_proto_optim_encode_out_normal(IntPtr desc, IntPtr buf, UInt64 time_us);

    [DllImport("RMProtoOptimizer", EntryPoint = "get_malloc_size")]
    public static extern int get_malloc_size();

    [DllImport("RMProtoOptimizer", EntryPoint = "rm_proto_optim_decode_in")]
    public static extern void rm_proto_optim_decode_in(IntPtr desc, Byte[] data, UInt16 len);

    [DllImport("RMProtoOptimizer", EntryPoint = "rm_proto_optim_decode_out")]
    public static extern int rm_proto_optim_decode_out(IntPtr desc, IntPtr buf);

    /// <summary>
    /// Native code calls back with a pointer to a log string. The delegate passed in must stay
    /// referenced for as long as the library may call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Output_INFO(IntPtr log);

    [DllImport("RMProtoOptimizer", EntryPoint = "Regist_Log_Outpu_INFO")]
    public static extern int Regist_Log_Outpu_INFO(Output_INFO callback);
}
