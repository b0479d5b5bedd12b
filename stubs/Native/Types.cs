// Stand-in for the headers of the native transcoder side (STX channel, DEC decoder library,
// Xns H.264 encoder): the structs and enums that the wrapper hands across, in the global namespace.

public enum CHANNEL_TYPE
{
    CHANNEL_BASIC_DUPLEX = 1,
}

public enum DEC_TYPE
{
    DEC_TYPE_NONE,
    DEC_TYPE_MPEG2,
    DEC_TYPE_MPEG4,
    DEC_TYPE_H264,
    DEC_TYPE_H265,
}

public enum CodecType
{
    VIDEO_CODEC_TYPE_H264 = 0,
    VIDEO_CODEC_TYPE_MPEG2 = 1,
    VIDEO_CODEC_TYPE_H265 = 2,
    VIDEO_CODEC_TYPE_MPEG4 = 3,
}

public enum TRANSCODER_PROFILE
{
    BASELINE,
    MAIN,
    PROFILE_HIGH,
    PROFILE_HIGH_10,
    PROFILE_HIGH_422,
    PROFILE_HIGH_444,
}

public enum BITRATE_TYPE
{
    AVERAGE,
    CBR,
}

public enum ENTROPY_CODING
{
    CAVLC,
    CABAC,
}

public struct _InputConfigure_
{
    public CodecType src_codec;
    public int src_width;
    public int src_height;
    public int src_bitrate;
    public int src_channels;
    public int src_samplingrate;
}

public struct _OutputConfigure_
{
    public int nWidth;
    public int nHeight;
    public int nBitRate;     // kbit/s
    public int nFrameRate;
    public int nGopSize;
    public TRANSCODER_PROFILE eH264Profile;
    public int bRCLookAheadUsedI;
    public int bRCLookAheadUsedP;
}
