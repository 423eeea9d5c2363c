/*
 * Lists pixel formats, with zero reserved for an unknown format.
 */
namespace LibFFmpeg
{
    public enum FFMPEG_PixFormat
    {
        FORMATE_UNKNOE = 0,
        FORMATE_BGR,
        FORMATE_UYVY,
        FORMATE_YUV420,
        FORMATE_BGRA,
        FORMATE_BGRA_FLIP
    }
}
