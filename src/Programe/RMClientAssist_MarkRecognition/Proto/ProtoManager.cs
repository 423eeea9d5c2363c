/*
 * Converts between marshalled structs and byte arrays, gives the packed sizes of the two protocol
 * headers, and reads or writes bit fields inside byte, UInt16 and UInt32 values. Struct copies go
 * through a temporary unmanaged block of Marshal.SizeOf bytes, which is freed before the method
 * returns. All helpers are static; the singleton holds no state.
 */
using System;
using System.Runtime.InteropServices;

public class ProtoManager
{
    private static ProtoManager m_instance;

    public static ProtoManager Instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new ProtoManager();
            }

            return m_instance;
        }
    }

    private ProtoManager()
    {
       
    }
  
    public static byte[] StructToBytes(object structObj)
    {
        if(structObj == null)
        {
            return null;
        }

        int size = Marshal.SizeOf(structObj);
        byte[] bytes = new byte[size];
        IntPtr structPtr = Marshal.AllocHGlobal(size);
        Marshal.StructureToPtr(structObj, structPtr, false);
        Marshal.Copy(structPtr, bytes, 0, size);
        Marshal.FreeHGlobal(structPtr);
        return bytes;
    }

    public static object BytesToStruct(byte[] bytes, int startIndex, Type type)
    {
        //得到结构体的大小
        int size = Marshal.SizeOf(type);

        // When fewer bytes remain after startIndex than the struct needs, the rest is zero: a
        // 7-byte ProtoClientHeader read from 5 remaining bytes gets datalen, bytes 5–6, as 0.
        if (size > bytes.Length - startIndex)
        {
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            // AllocHGlobal memory is not initialised, so it is cleared before the partial copy;
            // otherwise the fields past the available bytes would hold leftover memory.
            Marshal.Copy(new byte[size], 0, structPtr, size);
            Marshal.Copy(bytes, startIndex, structPtr, bytes.Length - startIndex);
            object objPacket = Marshal.PtrToStructure(structPtr, type);
            Marshal.FreeHGlobal(structPtr);
            return objPacket;
        }


        IntPtr structPtr1 = Marshal.AllocHGlobal(size);
        Marshal.Copy(bytes, startIndex, structPtr1, size);
        object objPacket1 = Marshal.PtrToStructure(structPtr1, type);
        Marshal.FreeHGlobal(structPtr1);
        return objPacket1;
    }

    public static int GetPCHeaderLen()
    {
        // Pack = 1 makes this 1+1+1+2+2 = 7 bytes.
        return Marshal.SizeOf(typeof(ProtoClientHeader));
    }

    public static int GetV3HeaderLen()
    {
        return Marshal.SizeOf(typeof(ProtoV3Header));
    }

    /// <summary>
    /// Builds a mask of bitLen ones, then shifts and masks: 180 (10110100b) with bitIndex 2 and
    /// bitLen 3 gives 101101b &amp; 111b = 5. A bitLen of 0 acts like 1.
    /// </summary>
    public static byte GetBitValue(byte srcValue, byte bitIndex, byte bitLen)
    {
        byte setValue = 1;
        for (int i = 0; i < bitLen - 1; i++)
        {
            setValue = (byte)((setValue << 1) + 1);
        }

        return (byte)((srcValue >> bitIndex) & setValue);
    }

    /// <summary>
    /// Clears the field, then ORs in setValue without masking it, so setValue must fit in bitLen
    /// bits: 255 with setValue 2, bitIndex 4 and bitLen 2 becomes 11101111b = 239.
    /// </summary>
    public static void SetBitValue(ref byte srcValue, byte setValue, byte bitIndex, byte bitLen)
    {
        byte tempSetValue = 1;
        for (int i = 0; i < bitLen - 1; i++)
        {
            tempSetValue = (byte)((tempSetValue << 1) + 1);
        }

        tempSetValue = (byte)(~(tempSetValue << bitIndex));

        srcValue = (byte)((srcValue & tempSetValue) | (setValue << bitIndex));
    }

    public static UInt16 GetBitValueFromUInt16(UInt16 srcValue, byte bitIndex, byte bitLen)
    {
        if (bitIndex + bitLen > 16)
        {
            throw new Exception("GetBitValueFromUInt16: Error");
        }

        UInt16 src = srcValue;
        if (bitIndex + bitLen > 16)
        {
            return 0;
        }
        // Shifting left by left drops the bits above the field, and since the shift runs in int, &
        // 0xFFFF removes them; the right shifts then bring the field to bit 0: 0xABCD with
        // bitIndex 4 and bitLen 8 goes 0xBCD0, 0xBCD, then 0xBC.
        int left = 16 - (bitIndex + bitLen);
        return Convert.ToUInt16(((((src << left) & 0xFFFF) >> left) >> bitIndex));
    }

    public static void SetBitValueFromUInt16(ref UInt16 srcValue, UInt16 setValue, byte bitIndex, byte bitLen)
    {
        UInt16 tempSetValue = 1;
        for (int i = 0; i < bitLen - 1; i++)
        {
            tempSetValue = (UInt16)((tempSetValue << 1) + 1);
        }

        tempSetValue = (UInt16)(~(tempSetValue << bitIndex));

        srcValue = (UInt16)((srcValue & tempSetValue) | (setValue << bitIndex));
    }

    public static UInt32 GetBitValueFromUInt32(UInt32 srcValue, byte bitIndex, byte bitLen)
    {
        if (bitIndex + bitLen > 32)
        {
            throw new Exception("GetBitValueFromUInt32: Error");
        }

        UInt32 src = srcValue;
        if (bitIndex + bitLen > 32)
        {
            return 0;
        }
        // Same steps on 32 bits: 0x12345678 with bitIndex 8 and bitLen 8 goes 0x56780000, 0x5678,
        // then 0x56.
        int left = 32 - (bitIndex + bitLen);
        return Convert.ToUInt32(((((src << left) & 0xFFFFFFFF) >> left) >> bitIndex));
    }

    public static void SetBitValueFromUInt32(ref UInt32 srcValue, UInt32 setValue, byte bitIndex, byte bitLen)
    {
        UInt32 tempSetValue = 1;
        for (int i = 0; i < bitLen - 1; i++)
        {
            tempSetValue = (UInt32)((tempSetValue << 1) + 1);
        }

        tempSetValue = (UInt32)(~(tempSetValue << bitIndex));

        srcValue = (UInt32)((srcValue & tempSetValue) | (setValue << bitIndex));
    }
}
