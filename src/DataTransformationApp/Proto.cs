/*
 * Packs five control flags into one byte, reading and writing each one through ProtoManager bit
 * helpers given an offset and a width. The flags take bits 0–1, 2–4, 5, 6 and 7 (widths 2, 3, 1,
 * 1, 1), so together they fill exactly 8 bits with no overlap.
 */
using System.Runtime.InteropServices;

namespace RMClientAssist_MarkRecognition;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct CtrlSet
{
    private byte innerData;

    public byte Flght_Control
    {
        get { return ProtoManager.GetBitValue(innerData, 0, 2); }
        set { ProtoManager.SetBitValue(ref innerData, value, 0, 2); }
    }

    public byte Mpde_Sw
    {
        get { return ProtoManager.GetBitValue(innerData, 2, 3); }
        set { ProtoManager.SetBitValue(ref innerData, value, 2, 3); }
    }

    public byte Liveview_Reset
    {
        get { return ProtoManager.GetBitValue(innerData, 5, 1); }
        set { ProtoManager.SetBitValue(ref innerData, value, 5, 1); }
    }

    public byte Liveview_Channel_1_Reset
    {
        get { return ProtoManager.GetBitValue(innerData, 6, 1); }
        set { ProtoManager.SetBitValue(ref innerData, value, 6, 1); }
    }

    public byte Liveview_Channel_2_Reset
    {
        get { return ProtoManager.GetBitValue(innerData, 7, 1); }
        set { ProtoManager.SetBitValue(ref innerData, value, 7, 1); }
    }

}
