// Transcodes an H.264 Annex-B file the way the media gateway does: frame by frame through
// Wrapper.InputMedia, writing the H.264 frames that come back through the delegate.
// Usage: mono Example.exe in.h264 <width> <height> HIGH|MEDIUM|LOW out.h264
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using CommonLib;
using ConvertLib;
using DllTranscoderWrapper;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.Error.WriteLine("usage: Example.exe in.h264 <width> <height> HIGH|MEDIUM|LOW out.h264");
            return 2;
        }
        int width = int.Parse(args[1]), height = int.Parse(args[2]);
        TRANSCODER_PROFILE_TYPE quality = (TRANSCODER_PROFILE_TYPE)Enum.Parse(typeof(TRANSCODER_PROFILE_TYPE), args[3], true);
        int received = 0, iFrames = 0, pFrames = 0, outWidth = 0, outHeight = 0;

        using (FileStream output = File.Create(args[4]))
        using (Wrapper wrapper = new Wrapper())
        {
            wrapper.SetDeleOnMedia(media =>
            {
                VideoFrame frame = (VideoFrame)media.m_lstFrame[0];
                output.Write(frame.m_btFrame, 0, frame.nLength);
                iFrames += frame.m_eFrameType == FRAME_TYPE.FRAME_TYPE_I ? 1 : 0;
                pFrames += frame.m_eFrameType == FRAME_TYPE.FRAME_TYPE_P ? 1 : 0;
                outWidth = frame.m_nWidth;
                outHeight = frame.m_nHeight;
                ++received;
            });

            Guid uuid = Guid.NewGuid();
            foreach (byte[] data in SplitFrames(File.ReadAllBytes(args[0])))
            {
                MediaObj media = new MediaObj { m_Uuid = uuid };
                media.m_lstFrame.Add(new VideoFrame { m_nWidth = width, m_nHeight = height, m_nCodecType = CODEC_TYPE.CODEC_TYPE_H264, m_btFrame = data, nLength = data.Length });
                if (0 != wrapper.InputMedia(media, quality))
                {
                    Console.Error.WriteLine("InputMedia refused the input");
                    return 1;
                }
            }

            // Waits until no frame has come back for a second (up to 10 s for the first one).
            Stopwatch watch = Stopwatch.StartNew();
            int seen;
            do
            {
                seen = received;
                Thread.Sleep(1000);
            } while (received != seen || (received == 0 && watch.ElapsedMilliseconds < 10000));
            wrapper.Destroy();
        }

        Console.WriteLine("{0} frames back ({1} I, {2} P) at {3}x{4}", received, iFrames, pFrames, outWidth, outHeight);
        return received > 0 ? 0 : 1;
    }

    /// <summary>
    /// Cuts an elementary stream into frames at start codes: a frame ends with its picture unit,
    /// an H.264 VCL NAL (types 1-5) or an MPEG-4 part 2 VOP (0xB6).
    /// </summary>
    public static List<byte[]> SplitFrames(byte[] stream)
    {
        List<byte[]> frames = new List<byte[]>();
        int start = 0;
        bool picture = false;
        for (int i = 0; i + 3 < stream.Length; ++i)
        {
            if (stream[i] != 0 || stream[i + 1] != 0 || stream[i + 2] != 1)
                continue;
            if (picture)
            {
                frames.Add(Slice(stream, start, i));
                start = i;
            }
            int type = stream[i + 3];
            picture = ((type & 0x1f) >= 1 && (type & 0x1f) <= 5) || type == 0xB6;
            i += 2;
        }
        if (start < stream.Length)
            frames.Add(Slice(stream, start, stream.Length));
        return frames;
    }

    private static byte[] Slice(byte[] stream, int start, int end)
    {
        byte[] slice = new byte[end - start];
        Array.Copy(stream, start, slice, 0, slice.Length);
        return slice;
    }
}
