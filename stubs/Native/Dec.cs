// Stands in for the DEC decoder library: each handle is one of libavcodec's decoders.
public static unsafe partial class Module1
{
    private sealed class DECDecoder
    {
        public void* Context, Packet, Picture;
    }

    public static void* DEC_CreateVideo(DEC_TYPE decType, int width, int height, int fourCC, byte* extraData, int extraDataSize)
    {
        int codecId = decType == DEC_TYPE.DEC_TYPE_H264 ? 27 : decType == DEC_TYPE.DEC_TYPE_H265 ? 173
            : decType == DEC_TYPE.DEC_TYPE_MPEG4 ? 12 : decType == DEC_TYPE.DEC_TYPE_MPEG2 ? 2 : 0;
        void* codec = FF.avcodec_find_decoder(codecId);
        if (codec == null)
            return null;

        DECDecoder decoder = new DECDecoder { Context = FF.avcodec_alloc_context3(codec) };
        if (extraDataSize > 0)
        {
            // extradata and extradata_size; libavcodec wants 64 zeroed bytes of padding after it.
            byte* copy = (byte*)FF.av_mallocz((ulong)extraDataSize + 64);
            System.Buffer.MemoryCopy(extraData, copy, extraDataSize, extraDataSize);
            *FF.Ptr(decoder.Context, 88) = copy;
            *FF.Int(decoder.Context, 96) = extraDataSize;
        }
        if (FF.avcodec_open2(decoder.Context, codec, null) < 0)
        {
            FF.avcodec_free_context(ref decoder.Context);
            return null;
        }
        decoder.Packet = FF.av_packet_alloc();
        decoder.Picture = FF.av_frame_alloc();
        return NewHandle(decoder);
    }

    // Hands one compressed frame to the decoder; 0 on success, a negative error otherwise.
    public static int DEC_DecodeVideo(void* handle, byte* data, int size)
    {
        DECDecoder decoder = Target<DECDecoder>(handle);
        *FF.Ptr(decoder.Packet, 24) = data;
        *FF.Int(decoder.Packet, 32) = size;
        int result = FF.avcodec_send_packet(decoder.Context, decoder.Packet);
        *FF.Ptr(decoder.Packet, 24) = null;
        *FF.Int(decoder.Packet, 32) = 0;
        return result < 0 ? result : 0;
    }

    // The next decoded picture (an AVFrame that the decoder keeps), or null when none is ready.
    public static void* DEC_GetVideo(void* handle)
    {
        DECDecoder decoder = Target<DECDecoder>(handle);
        return FF.avcodec_receive_frame(decoder.Context, decoder.Picture) == 0 ? decoder.Picture : null;
    }

    public static void DEC_Release(void* handle)
    {
        if (handle == null)
            return;
        DECDecoder decoder = Target<DECDecoder>(handle);
        FF.avcodec_free_context(ref decoder.Context);
        FF.av_packet_free(ref decoder.Packet);
        FF.av_frame_free(ref decoder.Picture);
        FreeHandle(handle);
    }
}
