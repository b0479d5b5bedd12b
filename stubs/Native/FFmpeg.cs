// Calls into Debian's FFmpeg 5.1 (libavcodec 59, libavutil 57, libswscale 6) for the native
// stand-ins. Head fields of AVFrame, AVPacket and AVCodecContext are read by their offsets in
// these versions (LP64).
using System.Runtime.InteropServices;

internal static unsafe class FF
{
    private const string Codec = "libavcodec.so.59", Util = "libavutil.so.57", Scale = "libswscale.so.6";

    public const int EAGAIN = -11, PIX_FMT_YUV420P = 0, SWS_BILINEAR = 2;

    // AVFrame: data[8] at 0, linesize[8] at 64; AVPacket: data at 24, size at 32;
    // AVCodecContext: priv_data at 32, extradata at 88.
    public const int FRAME_WIDTH = 104, FRAME_HEIGHT = 108, FRAME_FORMAT = 116, FRAME_PTS = 136;

    public static int* Int(void* p, int offset) => (int*)((byte*)p + offset);
    public static void** Ptr(void* p, int offset) => (void**)((byte*)p + offset);

    [DllImport(Codec)] public static extern void* avcodec_find_decoder(int id);
    [DllImport(Codec)] public static extern void* avcodec_find_encoder_by_name(string name);
    [DllImport(Codec)] public static extern void* avcodec_alloc_context3(void* codec);
    [DllImport(Codec)] public static extern int avcodec_open2(void* context, void* codec, void* options);
    [DllImport(Codec)] public static extern void avcodec_free_context(ref void* context);
    [DllImport(Codec)] public static extern int avcodec_send_packet(void* context, void* packet);
    [DllImport(Codec)] public static extern int avcodec_receive_frame(void* context, void* frame);
    [DllImport(Codec)] public static extern int avcodec_send_frame(void* context, void* frame);
    [DllImport(Codec)] public static extern int avcodec_receive_packet(void* context, void* packet);
    [DllImport(Codec)] public static extern void* av_packet_alloc();
    [DllImport(Codec)] public static extern void av_packet_free(ref void* packet);
    [DllImport(Codec)] public static extern void av_packet_unref(void* packet);

    [DllImport(Util)] public static extern void* av_frame_alloc();
    [DllImport(Util)] public static extern void av_frame_free(ref void* frame);
    [DllImport(Util)] public static extern int av_frame_get_buffer(void* frame, int align);
    [DllImport(Util)] public static extern void* av_mallocz(ulong size);
    [DllImport(Util)] public static extern int av_opt_set(void* target, string name, string value, int flags);

    [DllImport(Scale)] public static extern void* sws_getCachedContext(void* context, int srcW, int srcH, int srcFormat,
        int dstW, int dstH, int dstFormat, int flags, void* srcFilter, void* dstFilter, double* param);
    [DllImport(Scale)] public static extern int sws_scale(void* context, void* srcSlice, void* srcStride, int srcSliceY,
        int srcSliceH, void* dst, void* dstStride);
    [DllImport(Scale)] public static extern void sws_freeContext(void* context);
}
