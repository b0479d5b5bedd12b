/*
 * Exercises the transcoding wrapper end to end: ffmpeg renders a short test clip,
 * Program.SplitFrames yields its byte chunks, each chunk is wrapped in a MediaObj and pushed
 * through InputMedia, and a callback collects the VideoFrames the wrapper hands back. Tests poll
 * that shared list until enough frames arrive, then check sizes, frame types, sequence numbers
 * and, through ffprobe, that the output decodes. Every wrapper built is recorded so Dispose can
 * destroy and dispose it, then delete the temporary folder. Admission limits, error returns,
 * repeated Destroy and log output are checked in their own tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using CommonLib;
using ConvertLib;
using DllTranscoderWrapper;
using Xunit;

// The wrapper's channel count, CPU timer and averages are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WrapperTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per test instance keeps clips and outputs of different tests apart.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "wrapper-tests-" + Guid.NewGuid());
    /// <summary>
    /// Filled by NewWrapper, so wrappers are cleaned up even when an assertion fails midway.
    /// </summary>
    private readonly List<Wrapper> wrappers = new List<Wrapper>();

    public WrapperTests()
    {
        Directory.CreateDirectory(folder);
        // TxOutputConfig.xml is read from the working directory, as beside the gateway.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
    }

    public void Dispose()
    {
        // Every wrapper is destroyed in one pass before any of them is disposed.
        foreach (Wrapper wrapper in wrappers)
            wrapper.Destroy();
        foreach (Wrapper wrapper in wrappers)
            wrapper.Dispose();
        // Recursive delete removes the generated input clip and any output file with the folder.
        Directory.Delete(folder, true);
    }

    private byte[] MakeVideo(string size, string encoder)
    {
        string file = Path.Combine(folder, "in");
        // The clip is 20 frames of testsrc at 10 fps in yuv420p, written to a file named "in" with
        // no extension, so the caller's encoder arguments must include -f to choose the container.
        Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            "-loglevel error -y -f lavfi -i testsrc=size=" + size + ":rate=10 -frames:v 20 -pix_fmt yuv420p " + encoder + " " + file) { UseShellExecute = false });
        ffmpeg.WaitForExit();
        // A failed encode stops the test here instead of feeding an empty or partial stream.
        Assert.Equal(0, ffmpeg.ExitCode);
        return File.ReadAllBytes(file);
    }

    private Wrapper NewWrapper(List<VideoFrame> received)
    {
        Wrapper wrapper = new Wrapper();
        wrappers.Add(wrapper);
        // The callback runs on the wrapper's threads, so adds are locked against the test's reads;
        // only the first frame of each MediaObj is kept.
        wrapper.SetDeleOnMedia(media => { lock (received) received.Add((VideoFrame)media.m_lstFrame[0]); });
        return wrapper;
    }

    private static void Feed(Wrapper wrapper, byte[] stream, int width, int height, CODEC_TYPE codec, Guid uuid)
    {
        // Each chunk goes in as its own MediaObj under the same uuid, carrying the declared size
        // and codec, and each InputMedia call must return 0.
        foreach (byte[] data in Program.SplitFrames(stream))
        {
            MediaObj media = new MediaObj { m_Uuid = uuid };
            media.m_lstFrame.Add(new VideoFrame { m_nWidth = width, m_nHeight = height, m_nCodecType = codec, m_btFrame = data, nLength = data.Length });
            Assert.Equal(0, wrapper.InputMedia(media, TRANSCODER_PROFILE_TYPE.LOW));
        }
    }

    // Reads a native pointer field of the wrapper; Mono's reflection gives such fields as null.
    private static IntPtr NativeField(Wrapper wrapper, string name)
    {
        // Owning the method by Wrapper and skipping visibility lets the emitted IL load a private
        // instance field directly.
        DynamicMethod read = new DynamicMethod("read", typeof(IntPtr), new[] { typeof(Wrapper) }, typeof(Wrapper), true);
        ILGenerator il = read.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, typeof(Wrapper).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance));
        il.Emit(OpCodes.Ret);
        return (IntPtr)read.Invoke(null, new object[] { wrapper });
    }

    private static void WaitFor(List<VideoFrame> received, int count)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Polls every 50 ms for up to 20 seconds; the assertion message reports how many frames
        // actually came back.
        while (received.Count < count && watch.ElapsedMilliseconds < 20000)
            Thread.Sleep(50);
        Assert.True(received.Count >= count, received.Count + " frames back");
    }

    [Fact]
    public void TranscodesH264ToTheConfiguredSize()
    {
        List<VideoFrame> received = new List<VideoFrame>();
        Feed(NewWrapper(received), MakeVideo("640x480", "-c:v libx264 -f h264"), 640, 480, CODEC_TYPE.CODEC_TYPE_H264, Guid.NewGuid());
        WaitFor(received, 10);

        VideoFrame[] frames;
        lock (received)
            frames = received.ToArray();
        // The first frame out must be a keyframe and every later one a P-frame.
        Assert.Equal(FRAME_TYPE.FRAME_TYPE_I, frames[0].m_eFrameType);
        Assert.All(frames.Skip(1), frame => Assert.Equal(FRAME_TYPE.FRAME_TYPE_P, frame.m_eFrameType));
        // A 640x480 input must come back as 320x240 on every frame.
        Assert.All(frames, frame => Assert.Equal((320, 240), (frame.m_nWidth, frame.m_nHeight)));
        // Sequence numbers must be consecutive from the first: if the first frame carries 7, the
        // frames must carry 7, 8, 9 and so on, giving offsets 0, 1, 2.
        Assert.Equal(Enumerable.Range(0, frames.Length).Select(n => (int)frames[n].m_nSequence - frames[0].m_nSequence), Enumerable.Range(0, frames.Length));

        string output = Path.Combine(folder, "out.h264");
        // Only the first nLength bytes of each buffer are joined into one raw stream.
        File.WriteAllBytes(output, frames.SelectMany(frame => frame.m_btFrame.Take(frame.nLength)).ToArray());
        // -count_frames makes ffprobe decode the stream, and csv=p=0 prints just
        // "width,height,count" for comparison.
        Process ffprobe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -count_frames -show_entries stream=width,height,nb_read_frames -of csv=p=0 " + output)
            { UseShellExecute = false, RedirectStandardOutput = true });
        Assert.Equal("320,240," + frames.Length, ffprobe.StandardOutput.ReadToEnd().Trim());
    }

    [Fact]
    public void PortraitInputGetsTheSwappedSize()
    {
        List<VideoFrame> received = new List<VideoFrame>();
        // A 144x176 portrait input must come out as 240x320, the configured 320x240 with its sides
        // swapped.
        Feed(NewWrapper(received), MakeVideo("144x176", "-c:v libx264 -f h264"), 144, 176, CODEC_TYPE.CODEC_TYPE_H264, Guid.NewGuid());
        WaitFor(received, 1);
        Assert.Equal((240, 320), (received[0].m_nWidth, received[0].m_nHeight));
    }

    [Fact]
    public void Mpeg4Part2InputIsDecoded()
    {
        List<VideoFrame> received = new List<VideoFrame>();
        Feed(NewWrapper(received), MakeVideo("176x144", "-c:v mpeg4 -f m4v"), 176, 144, CODEC_TYPE.CODEC_TYPE_MPEG4P2_S, Guid.NewGuid());
        WaitFor(received, 10);
    }

    [Fact]
    public void NullFirstFrameIsRefused()
    {
        Wrapper wrapper = NewWrapper(new List<VideoFrame>());
        MediaObj media = new MediaObj();
        media.m_lstFrame.Add(null);
        // A null first frame is rejected with -1 rather than an exception.
        Assert.Equal(-1, wrapper.InputMedia(media, TRANSCODER_PROFILE_TYPE.LOW));

        // An empty MediaObj throws inside Create, which still lets go of its lock.
        Assert.Throws<ArgumentOutOfRangeException>(() => wrapper.InputMedia(new MediaObj(), TRANSCODER_PROFILE_TYPE.LOW));
        // Destroy runs on a background thread so a lock left held fails the five-second Join
        // instead of hanging the run.
        Thread destroy = new Thread(() => wrapper.Destroy()) { IsBackground = true };
        destroy.Start();
        Assert.True(destroy.Join(5000), "Destroy waits for the lock");
    }

    [Fact]
    public void AdmissionFollowsTheLimits()
    {
        Wrapper wrapper = NewWrapper(new List<VideoFrame>());
        // Generous limits admit the channel and leave the skip flag clear.
        Assert.True(wrapper.IsAvailable(1000, 1000));
        Assert.False(wrapper.IsSkipTranscoding());
        // A zero first limit refuses admission and sets the skip flag; a zero second limit refuses
        // too.
        Assert.False(wrapper.IsAvailable(0, 1000));
        Assert.True(wrapper.IsSkipTranscoding());
        Assert.False(wrapper.IsAvailable(1000, 0));
    }

    [Fact]
    public void AdmissionAveragesOverTwoLiveChannels()
    {
        byte[] video = MakeVideo("176x144", "-c:v libx264 -f h264");
        List<VideoFrame> first = new List<VideoFrame>(), second = new List<VideoFrame>();
        Wrapper wrapper = NewWrapper(first);
        Feed(wrapper, video, 176, 144, CODEC_TYPE.CODEC_TYPE_H264, Guid.NewGuid());
        Feed(NewWrapper(second), video, 176, 144, CODEC_TYPE.CODEC_TYPE_H264, Guid.NewGuid());
        WaitFor(first, 1);
        WaitFor(second, 1);

        // CPU and its average are each at most 100 percent.
        Assert.True(wrapper.IsAvailable(201, 1000));
        Assert.False(wrapper.IsAvailable(1000, 0));
    }

    [Fact]
    public void DestroyThenInputMediaOpensANewChannel()
    {
        byte[] video = MakeVideo("176x144", "-c:v libx264 -f h264");
        List<VideoFrame> received = new List<VideoFrame>();
        Wrapper wrapper = NewWrapper(received);
        Feed(wrapper, video, 176, 144, CODEC_TYPE.CODEC_TYPE_H264, Guid.NewGuid());
        WaitFor(received, 1);

        // The threads leave their loops, so Destroy joins them without waiting out Join(1000).
        Stopwatch watch = Stopwatch.StartNew();
        // Destroy returns 0 and, called a second time, still returns 0.
        Assert.Equal(0, wrapper.Destroy());
        Assert.True(watch.ElapsedMilliseconds < 1000, watch.ElapsedMilliseconds + " ms");
        Assert.Equal(0, wrapper.Destroy());

        // Clearing the list and feeding under a new uuid shows the same wrapper opens a fresh
        // channel whose first output is again a keyframe.
        lock (received)
            received.Clear();
        Feed(wrapper, video, 176, 144, CODEC_TYPE.CODEC_TYPE_H264, Guid.NewGuid());
        WaitFor(received, 1);
        Assert.Equal(FRAME_TYPE.FRAME_TYPE_I, received[0].m_eFrameType);

        // A wrapper disposed while this channel lives still frees its own native configurations.
        Wrapper idle = new Wrapper();
        idle.Dispose();
        // Both native configuration pointers must read zero once Dispose has run.
        Assert.Equal(IntPtr.Zero, NativeField(idle, "m_inputConfiguration"));
        Assert.Equal(IntPtr.Zero, NativeField(idle, "m_outputConfiguration"));
    }

    [Fact]
    public void ChannelLogLinesCarryTheUid()
    {
        Guid uuid = Guid.NewGuid();
        // The real console is kept and restored in finally, and the buffer is synchronized because
        // the wrapper's threads may write to it concurrently.
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(log));
        try
        {
            Feed(NewWrapper(new List<VideoFrame>()), MakeVideo("176x144", "-c:v libx264 -f h264"), 176, 144, CODEC_TYPE.CODEC_TYPE_H264, uuid);
        }
        finally
        {
            Console.SetOut(console);
        }
        // The check runs straight after feeding with no wait for output frames, so the started
        // line must already be logged by then.
        Assert.Contains("[STX][UID:" + uuid + "] started", log.ToString());
    }
}
