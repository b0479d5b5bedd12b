// Stands in for the Xns H.264 encoder: each handle is libavcodec's libx264 encoder.
public static unsafe partial class Module1
{
    private sealed class XnsEncoder
    {
        public void* Context, Packet;
        public long Pts;
    }

    private static readonly string[] XnsProfiles = { "baseline", "main", "high" };

    // bitRate in bit/s; profile 0 baseline, 1 main, 2 high; the look-ahead flags 1 used, 0 not used.
    public static void* XnsH264VideoEncoder_Create(int width, int height, int bitRate, int rcLookAheadUsedP,
        int frameRate, int gopSize, int profile, int rcLookAheadUsedI)
    {
        void* codec = FF.avcodec_find_encoder_by_name("libx264");
        if (codec == null || width <= 0 || height <= 0 || frameRate <= 0)
            return null;

        XnsEncoder encoder = new XnsEncoder { Context = FF.avcodec_alloc_context3(codec) };
        void* context = encoder.Context;
        FF.av_opt_set(context, "video_size", width + "x" + height, 0);
        FF.av_opt_set(context, "pixel_format", "yuv420p", 0);
        FF.av_opt_set(context, "b", bitRate.ToString(), 0);
        FF.av_opt_set(context, "g", gopSize.ToString(), 0);
        FF.av_opt_set(context, "bf", "0", 0);
        FF.av_opt_set(context, "time_base", "1/" + frameRate, 0);
        // libx264's own options live in priv_data.
        FF.av_opt_set(*FF.Ptr(context, 32), "profile", XnsProfiles[profile < 0 || profile > 2 ? 0 : profile], 0);
        if (rcLookAheadUsedP == 0 && rcLookAheadUsedI == 0)
            FF.av_opt_set(*FF.Ptr(context, 32), "rc-lookahead", "0", 0);
        if (FF.avcodec_open2(context, codec, null) < 0)
        {
            FF.avcodec_free_context(ref encoder.Context);
            return null;
        }
        encoder.Packet = FF.av_packet_alloc();
        return NewHandle(encoder);
    }

    // Encodes one picture (a yuv420p AVFrame of the encoder's size) into output. Returns the size
    // of the access unit written (Annex-B), 0 while the encoder still holds it back, or -1.
    public static int XnsH264VideoEncoder_Encode(void* handle, void* picture, byte* output, int outputSize)
    {
        XnsEncoder encoder = Target<XnsEncoder>(handle);
        *(long*)((byte*)picture + FF.FRAME_PTS) = encoder.Pts++;
        if (FF.avcodec_send_frame(encoder.Context, picture) < 0)
            return -1;

        int result = FF.avcodec_receive_packet(encoder.Context, encoder.Packet);
        if (result == FF.EAGAIN)
            return 0;
        if (result < 0)
            return -1;

        int size = *FF.Int(encoder.Packet, 32);
        if (size <= outputSize)
            System.Buffer.MemoryCopy(*FF.Ptr(encoder.Packet, 24), output, outputSize, size);
        FF.av_packet_unref(encoder.Packet);
        return size <= outputSize ? size : -1;
    }

    public static void XnsH264VideoEncoder_Release(void* handle)
    {
        if (handle == null)
            return;
        XnsEncoder encoder = Target<XnsEncoder>(handle);
        FF.avcodec_free_context(ref encoder.Context);
        FF.av_packet_free(ref encoder.Packet);
        FreeHandle(handle);
    }
}
