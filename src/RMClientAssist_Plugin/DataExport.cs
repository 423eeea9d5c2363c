/*
 * Lays out one marker detection result in two packed, sequential forms. MarkDetectResult is 97
 * bytes (7 floats, a 16-float matrix, a byte and two ushorts). MarkDetectResultDll is 104 bytes,
 * with uint fields placed before the matrix, so one cannot be marshalled in place of the other.
 */
using System;
using System.Runtime.InteropServices;

namespace RMClientAssist_MarkRecognition;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public class MarkDetectResult
{
    public float x;
    public float y;
    public float w;
    public float h;
    public float pitch;
    public float yaw;
    public float roll;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] 
    public float[] T44_c2m;
    public byte color;
    public UInt16 marker_id;
    public UInt16 distance;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public class MarkDetectResultDll
{
    public float x;
    public float y;
    public float w;
    public float h;
    public float pitch;
    public float yaw;
    public float roll;

    public uint color;
    public uint marker_id;
    public uint distance;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public float[] T44_c2m;
}
