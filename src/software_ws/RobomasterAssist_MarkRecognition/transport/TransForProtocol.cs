/*
 * Declares packed message layouts for a framed protocol: a header, a checksum tail, and small
 * request and acknowledgement payloads. Pack = 1 removes all padding between fields, so each
 * struct's marshalled size equals the sum of its field sizes.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System;
using System.IO.Ports;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace TransForProtocol
{
    /// <summary>
    /// Fourteen bytes with Pack = 1: flag 1, length 2, seq_num 2, robot 2, receiver 2, sender 2,
    /// cmd_Id 2, crc8 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct T_HEADER
    {
        public byte flag;
        public ushort length;
        public ushort seq_num;
        /// <summary>
        /// Nested structs are laid out inline, so robot, receiver and sender each take two
        /// consecutive header bytes.
        /// </summary>
        public T_ROBOT robot;
        public T_MODULE receiver;
        public T_MODULE sender;
        public ushort cmd_Id;
        public byte crc8;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct T_ROBOT
    {
        public byte type;
        public byte id;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct T_MODULE
    {
        public byte type;
        public byte id;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct T_TAIL
    {
        public ushort checkSum;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RESTART_REQ
    {
        public ushort data;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RESTART_ACK
    {
        public byte result;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DUSS_MB_CMD_HDVT_RACING_PUSH_CHANNEL_INFO
    {
        public byte
            configuration_id;
    }
    /// <summary>
    /// Six bytes with Pack = 1, with freq_id at offset 1 and freq at offset 4. Default packing
    /// would move both to even offsets and make the struct eight bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DUSS_MB_CMD_HDVT_SET_CONFIG__INFO
    {
        public byte
            configuration_id;
        public UInt16
            freq_id;
        public byte
            camp_freq;
        public UInt16 freq;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SET_FREEQ_ID_ACK
    {
        public byte result;
    }

    /// <summary>
    /// Three bytes, with custom_data directly after configuration_id at offset 1 and no alignment
    /// gap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DUSS_MB_CMD_HDVT_SET_CONFIG__INFO_CUSTOM_DATA
    {
        public byte
            configuration_id;
        public UInt16
            custom_data;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SET_RC_PAIRING_ACK
    {
        public byte result;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CustomData
    {
        public byte
            data1;
        public byte
            data2;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SET_COUNTRY_CODE_REQ
    {
        public byte
            code;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SET_COUNTRY_CODE_ACK
    {
        public byte result;
    }

    /// <summary>
    /// Two bytes, result first and country_code second; reordering the fields changes which byte
    /// each one reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct COUNTRY_CODE_ACK
    {
        public byte
            result;
        public byte
            country_code;
    }
}
