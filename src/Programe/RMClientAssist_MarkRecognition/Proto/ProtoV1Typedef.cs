/*
 * Declares the packed layouts of the DJI v1 frame header used on the video serial link, and the
 * CRC routines that protect such frames. With Pack = 1 the header marshals to exactly 11 bytes: 3
 * for sof, then crc8, sender and receiver, 2 for seqnum, then cmd_type, and 2 for cmd_set_id.
 * Fields smaller than a byte live in private backing integers and are read and written through
 * ProtoManager's bit helpers, so the struct's bytes carry the wire bits. CRC8 covers the first 3
 * header bytes and CRC16 covers the whole frame before its last 2 bytes. The referee-link CRC16
 * reuses the same loop with another seed.
 */
using System;
using System.Runtime.InteropServices;

#region v1协议（图传串口）

// 帧头 11 字节：0x55、ver_len、crc8、sender、receiver、seqnum、cmd_type、cmd_set、cmd_id；随后数据段和整帧 crc16
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct T_V1_HEADER
{
    public T_V1_SOF_VERSION sof;
    public byte crc8;
    public BRIREREL_PRO_MOUDLE_T sender;
    public BRIREREL_PRO_MOUDLE_T receiver;
    public UInt16 seqnum;
    public BRIREREL_PRO_CMD_TYPE_T cmd_type;
    /// <summary>
    /// cmd_set and then cmd_id, one byte each, fill bytes 9 and 10 of the header.
    /// </summary>
    public BRIREREL_PRO_CMD_T cmd_set_id;
}

// 帧头中参与 crc8 计算的前 3 字节
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct T_V1_SOF_VERSION
{
    public byte flag;
    public BRIREREL_PRO_VER_LEN_T v1;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_VER_LEN_T
{
    /// <summary>
    /// Example: Length 300 with Version 1 gives 300 | 1 &lt;&lt; 10 = 0x052C, which marshals as 2C
    /// 05 on a little-endian host.
    /// </summary>
    private UInt16 innerData;

    // 帧长，低 10 位
    public UInt16 Length
    {
        get { return ProtoManager.GetBitValueFromUInt16(innerData, 0, 10); }
        set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 0, 10); }
    }

    // 协议版本，高 6 位
    public byte Version
    {
        get { return (byte)ProtoManager.GetBitValueFromUInt16(innerData, 10, 6); }
        set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 10, 6); }
    }
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_MOUDLE_T
{
    /// <summary>
    /// Moudle_Type takes bits 0–4 of this byte and Moudle_Id bits 5–7.
    /// </summary>
    private byte innerData;

    public byte Moudle_Type
    {
        get { return ProtoManager.GetBitValue(innerData, 0, 5); }
        set { ProtoManager.SetBitValue(ref innerData, value, 0, 5); }
    }

    public byte Moudle_Id
    {
        get { return ProtoManager.GetBitValue(innerData, 5, 3); }
        set { ProtoManager.SetBitValue(ref innerData, value, 5, 3); }
    }
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_CMD_TYPE_T
{
    /// <summary>
    /// Bits 0–2 hold Encrypt_Type, bits 5–6 Cmd_Ack and bit 7 Cmd_Type; bits 3–4 have no property
    /// and keep whatever was loaded.
    /// </summary>
    private byte innerData;

    public byte Encrypt_Type
    {
        get { return ProtoManager.GetBitValue(innerData, 0, 3); }
        set { ProtoManager.SetBitValue(ref innerData, value, 0, 3); }
    }

    public byte Cmd_Ack
    {
        get { return ProtoManager.GetBitValue(innerData, 5, 2); }
        set { ProtoManager.SetBitValue(ref innerData, value, 5, 2); }
    }

    public byte Cmd_Type
    {
        get { return ProtoManager.GetBitValue(innerData, 7, 1); }
        set { ProtoManager.SetBitValue(ref innerData, value, 7, 1); }
    }
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_CMD_T
{
    public byte Cmd_Set;
    private byte cmd_id;

    // 协议中为 1 字节
    public UInt16 Cmd_Id
    {
        get { return cmd_id; }
        // The setter keeps only the low 8 bits, so 0x162 would be stored as 0x62.
        set { cmd_id = (byte)value; }
    }
}

public enum BRIREREL_PRO_VERSION
{
    Version1 = 1,
}

public enum BRIREREL_PRO_CMD_TYPE
{
    PRO_NO_ACK = 0,
}

public enum BRIREREL_PRO_ACK_TYPE
{
    /// <summary>
    /// The value 2 fits the 2-bit Cmd_Ack field.
    /// </summary>
    PRO_ACK_UNREQUIRED = 2,
}

public enum BRIREREL_PRO_ENCRYPT_TYPE
{
    PRO_NO_ENCRPT = 0,
}

// 图传控制：CtrlSet 加一个校验字节
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct special_ctrl
{
    /// <summary>
    /// ctrl is a field, not a property, so the setters below change it in place rather than a copy;
    /// its bytes come before check_sum.
    /// </summary>
    private CtrlSet ctrl;
    public byte check_sum;

    public byte mpde_sw
    {
        get { return ctrl.Mpde_Sw; }
        set { ctrl.Mpde_Sw = value; }
    }

    public byte liveview_reset
    {
        get { return ctrl.Liveview_Reset; }
        set { ctrl.Liveview_Reset = value; }
    }
}

#endregion

// DJI v1 协议校验：CRC8（多项式 0x31 反射，初值 0x77），CRC16（多项式 0x1021 反射，初值 0x3692）
public static class CRCCheck_VideoSerialPort
{
    /// <summary>
    /// Processes the first len bytes bit by bit, lowest bit first; len must not exceed data.Length,
    /// and with len 0 the seed 0x77 comes back unchanged. Example: 55 0E 04 gives 0x66.
    /// </summary>
    public static byte GetCRC8(byte[] data, int len)
    {
        byte crc = 0x77;
        for (int i = 0; i < len; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (byte)((crc & 1) != 0 ? (crc >> 1) ^ 0x8C : crc >> 1);
        }
        return crc;
    }

    public static ushort GetCRC16(byte[] data, int len)
    {
        return GetCRC16(data, len, 0x3692);
    }

    /// <summary>
    /// The seed is the only thing that differs between the video and referee variants. Being
    /// internal, only the wrappers in this assembly choose seeds.
    /// </summary>
    internal static ushort GetCRC16(byte[] data, int len, ushort crc)
    {
        for (int i = 0; i < len; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
        }
        return crc;
    }
}

// 裁判系统（学生串口）CRC16：同一多项式，初值 0xFFFF
public static class CRCCheck_StudentSerialPort
{
    public static ushort GetCRC16(byte[] data, int len)
    {
        // On the ASCII bytes of "123456789" this returns 0x6F91.
        return CRCCheck_VideoSerialPort.GetCRC16(data, len, 0xFFFF);
    }
}
