// Stands in for the STX transcoder channel library. A channel holds its input and output
// parameters, scales each decoded picture to the output size with libswscale, queues the scaled
// pictures between the decoding thread and the output thread, and reports its events to the log
// callback that the caller registers.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public static unsafe partial class Module1
{
    private const uint STX_LOG_INFO = 0, STX_LOG_ERROR = 1;

    private sealed class STXChannel
    {
        public _InputConfigure_ Input;
        public _OutputConfigure_ Output;
        public delegate* unmanaged[Cdecl]<uint, sbyte*, sbyte*, void> Log;
        public void* Scaler;
        public bool Started;
        public readonly Queue<IntPtr> Pictures = new Queue<IntPtr>();

        public int Report(uint level, string message)
        {
            if (Log != null)
            {
                IntPtr module = Marshal.StringToHGlobalAnsi("[STX]"), text = Marshal.StringToHGlobalAnsi(message);
                Log(level, (sbyte*)module, (sbyte*)text);
                Marshal.FreeHGlobal(module);
                Marshal.FreeHGlobal(text);
            }
            return level == STX_LOG_ERROR ? 1 : 0;
        }
    }

    public static void* STXCreateChannel(CHANNEL_TYPE channelType)
    {
        return NewHandle(new STXChannel());
    }

    public static void STXSetLogCallback(void* handle, void* callback)
    {
        Target<STXChannel>(handle).Log = (delegate* unmanaged[Cdecl]<uint, sbyte*, sbyte*, void>)callback;
    }

    // Like every call below, 0 on success and a positive error otherwise.
    public static int STXSetInputParameter(void* handle, _InputConfigure_* configuration)
    {
        STXChannel channel = Target<STXChannel>(handle);
        channel.Input = *configuration;
        if (configuration->src_width <= 0 || configuration->src_height <= 0)
            return channel.Report(STX_LOG_ERROR, "input parameter refused: " + configuration->src_width + "x" + configuration->src_height);
        return channel.Report(STX_LOG_INFO, "input parameter set: codec " + configuration->src_codec + " "
            + configuration->src_width + "x" + configuration->src_height);
    }

    public static int STXSetOutputParameter(void* handle, _OutputConfigure_* configuration)
    {
        STXChannel channel = Target<STXChannel>(handle);
        channel.Output = *configuration;
        if (configuration->nWidth <= 0 || configuration->nHeight <= 0)
            return channel.Report(STX_LOG_ERROR, "output parameter refused: " + configuration->nWidth + "x" + configuration->nHeight);
        return channel.Report(STX_LOG_INFO, "output parameter set: " + configuration->nWidth + "x" + configuration->nHeight
            + " " + configuration->nBitRate + " kbit/s " + configuration->nFrameRate + " fps gop " + configuration->nGopSize);
    }

    public static int STXInit(void* handle)
    {
        STXChannel channel = Target<STXChannel>(handle);
        channel.Scaler = FF.sws_getCachedContext(channel.Scaler, channel.Input.src_width, channel.Input.src_height, FF.PIX_FMT_YUV420P,
            channel.Output.nWidth, channel.Output.nHeight, FF.PIX_FMT_YUV420P, FF.SWS_BILINEAR, null, null, null);
        if (channel.Scaler == null)
            return channel.Report(STX_LOG_ERROR, "init failed: no scaler");
        return channel.Report(STX_LOG_INFO, "init: scaler " + channel.Input.src_width + "x" + channel.Input.src_height
            + " -> " + channel.Output.nWidth + "x" + channel.Output.nHeight);
    }

    public static int STXStart(void* handle)
    {
        STXChannel channel = Target<STXChannel>(handle);
        if (channel.Scaler == null)
            return channel.Report(STX_LOG_ERROR, "start refused: not initialised");
        channel.Started = true;
        return channel.Report(STX_LOG_INFO, "started");
    }

    // Scales a decoded picture (an AVFrame) to the output size and queues the copy.
    public static int STXPutVideo(void* handle, void* picture)
    {
        STXChannel channel = Target<STXChannel>(handle);
        if (!channel.Started)
            return channel.Report(STX_LOG_ERROR, "picture refused: channel not started");

        channel.Scaler = FF.sws_getCachedContext(channel.Scaler, *FF.Int(picture, FF.FRAME_WIDTH), *FF.Int(picture, FF.FRAME_HEIGHT),
            *FF.Int(picture, FF.FRAME_FORMAT), channel.Output.nWidth, channel.Output.nHeight, FF.PIX_FMT_YUV420P, FF.SWS_BILINEAR, null, null, null);
        void* scaled = FF.av_frame_alloc();
        *FF.Int(scaled, FF.FRAME_WIDTH) = channel.Output.nWidth;
        *FF.Int(scaled, FF.FRAME_HEIGHT) = channel.Output.nHeight;
        *FF.Int(scaled, FF.FRAME_FORMAT) = FF.PIX_FMT_YUV420P;
        if (channel.Scaler == null || FF.av_frame_get_buffer(scaled, 0) < 0
            || FF.sws_scale(channel.Scaler, picture, FF.Ptr(picture, 64), 0, *FF.Int(picture, FF.FRAME_HEIGHT), scaled, FF.Ptr(scaled, 64)) <= 0)
        {
            FF.av_frame_free(ref scaled);
            return channel.Report(STX_LOG_ERROR, "scaling failed");
        }
        lock (channel.Pictures)
            channel.Pictures.Enqueue((IntPtr)scaled);
        return 0;
    }

    // The oldest scaled picture, or null when none is queued; the caller frees it with STXReleaseVideo.
    public static void* STXGetVideo(void* handle)
    {
        STXChannel channel = Target<STXChannel>(handle);
        lock (channel.Pictures)
            return channel.Pictures.Count > 0 ? (void*)channel.Pictures.Dequeue() : null;
    }

    public static void STXReleaseVideo(void* picture)
    {
        FF.av_frame_free(ref picture);
    }

    public static int STXDestroyChannel(void* handle)
    {
        STXChannel channel = Target<STXChannel>(handle);
        int dropped = channel.Pictures.Count;
        while (channel.Pictures.Count > 0)
            STXReleaseVideo((void*)channel.Pictures.Dequeue());
        FF.sws_freeContext(channel.Scaler);
        channel.Report(STX_LOG_INFO, "destroyed, " + dropped + " queued pictures dropped");
        FreeHandle(handle);
        return 0;
    }
}
