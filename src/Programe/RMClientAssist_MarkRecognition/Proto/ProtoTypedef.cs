/*
 * Declares two protocol frame headers with sequential Pack = 1 layout, so Marshal.SizeOf and the
 * ProtoManager struct copies match the wire bytes with no padding; ProtoClientHeader is 7 bytes.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public class ProtoClientHeader
{
    public byte prefix;
    public byte receiver_id;
    public byte sender_id;
    public UInt16 protoid;
    public UInt16 datalen;
}

#region v3协议

/// <summary>
///版本3协议帧头结构
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public class ProtoV3Header
{
    public byte flag;
    public UInt16 datalen;
    public UInt16 seqnum;
    public T_ROBOT robot;
    public T_MODULE receiver;
    public T_MODULE sender;
    public UInt16 protoid;
    public byte crc8;
}
#endregion
