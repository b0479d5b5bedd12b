/*
 * Wraps one native transcoding channel together with a native video decoder and an H.264 encoder,
 * and decides whether new work should be accepted from process CPU and memory usage. Create,
 * holding the per-instance STXLock, opens the channel, builds the decoder and encoder from the
 * first frame of a MediaObj, sets input and output parameters, initializes and starts the
 * transcoder, and then starts a decoding thread. Destroy stops both threads, releases the native
 * handles and decrements a static channel count shared by every instance. ReleaseResources,
 * reached through Dispose, frees the shared CPU timer and counter only when that count is zero. A
 * static timer keeps a ten-sample CPU average that IsAvailable combines with the current memory
 * percentage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using CommonLib;
using LogLib;
using ConvertLib;
using System.Threading;

using System.Runtime.InteropServices;

using System.Diagnostics;
using System.Management;
using System.Timers;
using System.Linq.Expressions;

namespace DllTranscoderWrapper
{
    public partial class Wrapper : IDisposable
    {

        protected Dele_OnTCLog OnLogSink;
        /// <summary>
        /// Set at most once by SetDeleOnMedia; while it is non-null, later registrations are
        /// ignored.
        /// </summary>
        private CommonLib.IManager.DeleOnMediaTranscoder D_OnMedia;

        //for output media data
        private byte[] m_btMakeFrame;
        private int m_nMakeFrameSize;
        private Double m_oldRecvVideoFrameTime = 0.0;
        private Double m_recvVideoFrameTime = 0.0;
        private Double m_videoFrameRecvTimeElapsed = 0.0;
        private int m_videoFrameCount = 0;
        private UInt16 m_inputVideoFPS = 0;

        private Double m_oldOutputVideoFrameTime = 0.0;
        private Double m_outputVideoFrameTime = 0.0;
        private Double m_videoFrameOutputTimeElapsed = 0.0;
        private int m_outputVideoFrameCount = 0;
        private UInt16 m_outputVideoFPS = 0;

        /// <summary>
        /// Read by OnLog to tag native log lines with the stream's UID.
        /// </summary>
        private MediaObj m_MediaObj;
        private UInt16 m_nSequence = 0;
        /// <summary>
        /// Per-instance lock held for the whole of Create and Destroy(), so setup and teardown of
        /// one instance never overlap.
        /// </summary>
        private Object STXLock = new Object();
        /// <summary>
        /// Create opens a new channel only while this is true and clears it when it finishes;
        /// Destroy sets it again.
        /// </summary>
        private bool IsDestroyed = false;

        /// <summary>
        /// Native configuration blocks filled by SetInputVideoParams and LoadOutputParams;
        /// ReleaseResources frees them only after the video channel handle is null.
        /// </summary>
        private unsafe _InputConfigure_* m_inputConfiguration;
        private unsafe _OutputConfigure_* m_outputConfiguration;
        private unsafe void* m_TxVideoHandle;

        /// <summary>
        /// Destroy stops both threads by clearing their flags, then joins each for up to 1000 ms
        /// before aborting it.
        /// </summary>
        private Thread OutVideoThread;
        private Thread VideoResizeThread;
        private TRANSCODER_PROFILE_TYPE m_VideoQuality;

        /// <summary>
        /// Created once in Create and reused until Destroy releases them and sets them to null.
        /// </summary>
        private unsafe void* m_VideoDecoderHandle;
        private unsafe void* m_VideoEncoderHandle;
        private Queue<MediaObj> m_qInputMedia;
        private Object m_hDecoderLock;
        /// <summary>
        /// Passed as an int to DEC_CreateVideo when the decoder is created.
        /// </summary>
        private uint m_nFourCC;

        private bool m_bVideoDecodingThread;
        private bool m_bOutputVideoThread;

        //for CPU Resource check
        private static long m_nObjectCount = 0;
        /// <summary>
        /// Set by IsAvailable to the opposite of its result and reported through IsSkipTranscoding.
        /// </summary>
        private bool m_bSkipTranscoding = false;
        /// <summary>
        /// Running averages of CPU and memory readings, shared by all instances and reset when no
        /// channel is open.
        /// </summary>
        private static long m_nAvgCpuIncrement = 0;
        private static long m_nAvgMemIncrement = 0;
        /// <summary>
        /// Mean of the ten slots in m_nCpuUsageDataArr, written by the timer callback. The slots
        /// start at zero, so the mean rises over the first ten ticks.
        /// </summary>
        private static long m_nCurrCpuUsage = 0;
        private static long[] m_nCpuUsageDataArr = new long[10];

        //for CPU Resource check
        private static PerformanceCounter perfCounterCPU = null;
        private static System.Timers.Timer measureCpuUsageTimer = null;

        private unsafe void* m_TxAudioHandle;

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsAvailable(long nMaxCpuPercentage, long nMaxMemPercentage)
        {
            // Uses the cached timer average, so a call here never waits on the performance
            // counter.
            long nCPU = m_nCurrCpuUsage;
            // GetMemoryUsage returns -1 on failure, and the memory test then refuses.
            long nMemory = GetMemoryUsage();
            bool mem_available = false;
            bool cpu_available = false;

            // The averages are updated on every call. With n channels, the new average is (old ×
            // (n−1) + current) / n using integer division; for example, n = 3, old 20 and current
            // 50 give (40 + 50) / 3 = 30.
            if (m_nObjectCount > 0)
            {
                if (m_nObjectCount == 1)
                {
                    m_nAvgCpuIncrement = nCPU;
                    m_nAvgMemIncrement = nMemory;
                }
                else
                {
                    m_nAvgCpuIncrement = ((m_nAvgCpuIncrement * (m_nObjectCount - 1)) + nCPU) / m_nObjectCount;
                    m_nAvgMemIncrement = ((m_nAvgMemIncrement * (m_nObjectCount - 1)) + nMemory) / m_nObjectCount;
                }
            }
            else
            {
                m_nAvgCpuIncrement = 0;
                m_nAvgMemIncrement = 0;
            }

            // The limit is strict: an average of 30 plus a current 50 against a maximum of 80
            // gives 80, which is not below 80, so CPU is refused.
            if (m_nAvgCpuIncrement + nCPU < nMaxCpuPercentage)
            {
                cpu_available = true;
            }
            else
            {
                cpu_available = false;
            }
            // A -1 reading from GetMemoryUsage fails the nMemory >= 0 test, so memory is refused
            // whatever the average.
            if (nMemory >= 0 && m_nAvgMemIncrement + nMemory < nMaxMemPercentage)
            {
                mem_available = true;
            }
            else
            {
                mem_available = false;
            }

            // Both tests must pass. The outcome is stored in m_bSkipTranscoding before returning,
            // so IsSkipTranscoding reflects the latest check.
            if (cpu_available == true && mem_available == true)
            {
                LogManager.TCOutputDebugString("---- Transcoder Serviceable\n" +
                    "Process Resource Usage Check >>\n" +
                    "CPU : " + nCPU + "%, " +
                    "CPU(Increment Avg.) : " + m_nAvgCpuIncrement + "%\n" +
                    "Memory : " + nMemory + "%, " +
                    "Avg Incr. Memory(Increment Avg.) : " + m_nAvgMemIncrement + "% -----");
                m_bSkipTranscoding = false;
                return true;
            }

            LogManager.TCOutputDebugString("---- Transcoder No Serviceable\n" +
                "Process Resource Usage Check >>\n" +
                "CPU : " + nCPU + "%, " +
                "CPU(Increment Avg.) : " + m_nAvgCpuIncrement + "%\n" +
                "Memory : " + nMemory + "%, " +
                "Avg Incr. Memory(Increment Avg.) : " + m_nAvgMemIncrement + "% -----");
            m_bSkipTranscoding = true;
            return false;
        }

        /// <summary>
        /// Only a VIDEO request with an open channel does any work. An AUDIO request returns 0 and
        /// still runs minimizeMemory in the finally block.
        /// </summary>
        unsafe public int Destroy(TRANSCODER_MEDIA_TYPE_T mediaType)
        {
            int retVal = 0;

            try
            {
                if (mediaType == TRANSCODER_MEDIA_TYPE_T.VIDEO && m_TxVideoHandle != null)
                {
                    // Stop Decoding Thread and destroy decoder
                    {
                        // Stop decoding thread
                        m_bVideoDecodingThread = false;
                        // Both flags are cleared before the joins. A thread still alive after its
                        // 1000 ms wait is aborted, and the reference is dropped either way.
                        m_bOutputVideoThread = false;

                        // wait until output thread exits gently
                        if (null != OutVideoThread && false == OutVideoThread.Join(1000))
                        {
                            OutVideoThread.Abort();
                        }
                        OutVideoThread = null;


                        // wait until decoding thread exits gently
                        if (null != VideoResizeThread && false == VideoResizeThread.Join(1000))
                        {
                            VideoResizeThread.Abort();
                        }
                        VideoResizeThread = null;


                        // Once Decoding Thread was terminated, destroy the STX_Transcoder
                        TranscoderDestroy(m_TxVideoHandle);
                        // The handle is set to null so a repeated Destroy skips this block and
                        // cannot decrement the channel count twice.
                        m_TxVideoHandle = null;

                        Module1.DEC_Release(m_VideoDecoderHandle);
                        // Decoder and encoder handles are set to null because Create builds new
                        // ones only when they are null.
                        m_VideoDecoderHandle = null;
                        Module1.XnsH264VideoEncoder_Release(m_VideoEncoderHandle);
                        m_VideoEncoderHandle = null;
                        IsDestroyed = true;

                        // The counter is static while STXLock is per instance, so it changes atomically.
                        Interlocked.Decrement(ref m_nObjectCount);
                    }
                }

            }
            catch (Exception ex)
            {
                PrintConsoleExceptionLog(ex);
                // Any exception makes the result -1. Steps after the failing one are not carried
                // out, so later handles and the count keep their values.
                retVal = -1;
            }
            finally
            {
                // Runs on every call, successful or not, including AUDIO calls that do nothing
                // else.
                minimizeMemory();
            }

            return retVal;
        }

        public int Destroy()
        {
            // STXLock is held across both media-type destroys; each early return releases it
            // before leaving.
            Monitor.Enter(STXLock);
            if (0 != Destroy(TRANSCODER_MEDIA_TYPE_T.VIDEO))
            {
                LogManager.TCOutputDebugString("****** [STX Error]: Destroy(TRANSCODER_MEDIA_TYPE_T::VIDEO) ******");
                Monitor.Exit(STXLock);
                return -1;
            }
            if (0 != Destroy(TRANSCODER_MEDIA_TYPE_T.AUDIO))
            {
                LogManager.TCOutputDebugString("****** [STX Error]: Destroy(TRANSCODER_MEDIA_TYPE_T::AUDIO) ******");
                Monitor.Exit(STXLock);
                return -1;
            }

            if (m_qInputMedia.Count > 0)
            {
                m_qInputMedia.Clear();
            }

            IsDestroyed = true;

            // Once the last channel is gone, the shared averages restart so the next IsAvailable
            // starts fresh.
            if (m_nObjectCount == 0)
            {
                m_nAvgCpuIncrement = 0;
                m_nAvgMemIncrement = 0;
            }

            Monitor.Exit(STXLock);
            return 0;
        }

        unsafe private void ReleaseResources()
        {
            // Timer and counter are released only when no channel remains, because the static
            // members are shared.
            if (m_nObjectCount == 0)
            {
                // Stop measuring CPU usage timer
                if (measureCpuUsageTimer != null)
                {
                    // The timer is stopped before disposal so it schedules no further ticks.
                    measureCpuUsageTimer.Stop();
                    measureCpuUsageTimer.Dispose();
                    measureCpuUsageTimer = null;
                }

                // measureCpuUsageTimer_Elapsed tests perfCounterCPU for null, so a tick still in
                // flight after this is cleared does nothing.
                if (perfCounterCPU != null)
                {
                    perfCounterCPU.Dispose();
                    perfCounterCPU = null;
                }
            }

            // The native configurations are this instance's own, freed once its channel is gone.
            if (m_TxVideoHandle == null)
            {
                if (m_inputConfiguration != null)
                {
                    Module1.delete(m_inputConfiguration);
                    m_inputConfiguration = null;
                }
                if (m_outputConfiguration != null)
                {
                    Module1.delete(m_outputConfiguration);
                    m_outputConfiguration = null;
                }
            }
        }

        public void SetDeleOnMedia(CommonLib.IManager.DeleOnMediaTranscoder dele)
        {
            // First non-null delegate wins. If the first call passes null, a later call can still
            // set it.
            if (D_OnMedia == null)
            {
                this.D_OnMedia = dele;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsSkipTranscoding()
        {
            return m_bSkipTranscoding;
        }

        /// <summary>
        /// Called with native C strings. Both strings are converted to managed text, then the
        /// message is logged at the given level with the current stream's UID, or "?" when there is
        /// no stream.
        /// </summary>
        unsafe private void OnLog(UInt32 level, sbyte* moduleName, sbyte* logMessage)
        {
            String szModuleName = null;
            String szLogMessage = null;
            ConvertCharToString(moduleName, ref szModuleName);
            ConvertCharToString(logMessage, ref szLogMessage);

            // The field is copied to a local so the null check and the UID read see the same
            // object.
            MediaObj mediaTemp = this.m_MediaObj;
            if (mediaTemp != null)
            {
                LogLib.LogManager.TCOutputDebugString((int)level, null, szModuleName 
                    + "[UID:" + mediaTemp.m_Uuid.ToString() + "] " + szLogMessage);
            }
            else
            {
                LogLib.LogManager.TCOutputDebugString((int)level, null, szModuleName
                    + "[UID:?]" + szLogMessage);
            }
        }

        /*
         * Description : Get Process's CPU Usage
         */
        private long GetCpuUsage()
        {
            return m_nCurrCpuUsage;
        }

        /*
         * Description : Get Process Memory Usage (Percentage)
         */
        private long GetMemoryUsage()
        {
            // Starts at -1. If the WMI query returns no rows, the division yields a negative
            // percentage, which IsAvailable treats as unavailable.
            long TotalMemory = -1;

            try
            {
                long usage_kb;
                using (Process proc = Process.GetCurrentProcess())
                {
                    // Private bytes are converted to KB to match TotalVisibleMemorySize, which WMI
                    // reports in kilobytes.
                    usage_kb = proc.PrivateMemorySize64 / 1024; //KB
                }

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    // If several rows are returned, the last one sets the total.
                    foreach (ManagementObject obj in collection)
                    {
                        TotalMemory = long.Parse(obj["TotalVisibleMemorySize"].ToString());
                    }
                }

                // For example, 2,000,000 KB private out of 16,000,000 KB visible gives 200,000,000
                // / 16,000,000 = 12 percent, truncated.
                return (usage_kb * 100) / TotalMemory;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Runs on the timer's thread and updates only static state, so a single ticker serves
        /// every instance.
        /// </summary>
        private static void measureCpuUsageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (perfCounterCPU != null)
                {
                    int nIndex = 0;
                    long nValue = 0;

                    // Shifts the buffer left by one slot and sums the nine shifted values. The new
                    // sample then fills the last slot, so the average always spans the latest ten
                    // samples.
                    for (nIndex = 0; nIndex < m_nCpuUsageDataArr.Length - 1; ++nIndex)
                    {
                        m_nCpuUsageDataArr[nIndex] = m_nCpuUsageDataArr[nIndex + 1];

                        nValue += m_nCpuUsageDataArr[nIndex];
                    }

                    // Convert.ToInt64 rounds the float counter value to the nearest whole number.
                    m_nCpuUsageDataArr[nIndex] = Convert.ToInt64(perfCounterCPU.NextValue());

                    nValue += m_nCpuUsageDataArr[nIndex];

                    // nIndex is 9 here, so the sum is divided by 10. For example, nine zeros plus
                    // a new 50 give 5.
                    m_nCurrCpuUsage = (nValue / (nIndex + 1));
                }
            }
            catch (Exception ex)
            {
                LogLib.LogManager.TCOutputDebugString("[Transcoder.Wrapper] Fail to get CPU Usage - " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the type of the first classifiable NAL unit found. Any other NAL type, such as a
        /// parameter set, is passed over and the scan continues.
        /// </summary>
        unsafe private FRAME_TYPE GetFrameTypeFromMediaData(byte* OutputByteArray, int nBufferSize)
        {
            // The bound nBufferSize − 3 keeps index + 3 inside the buffer; buffers shorter than
            // four bytes return FRAME_TYPE_NONE.
            for (int index = 0; index < nBufferSize - 3; ++index)
            {
                if (OutputByteArray[index] == (byte)0x00
                    && OutputByteArray[index + 1] == (byte)0x00
                    && OutputByteArray[index + 2] == (byte)0x01)
                {
                    /* [0x00|0x00|0x01|0xXX]: H.264 NAL Unit Header Prefix */
                    switch (OutputByteArray[index + 3])
                    {
                        // In these header bytes, the low five bits are the NAL type and bits 5–6
                        // are nal_ref_idc. Type 1 (non-IDR slice) with ref_idc 1–3 maps to P. A
                        // non-reference slice (0x01) is not listed.
                        case (byte)0x21:
                        case (byte)0x41:
                        case (byte)0x61:
                            return FRAME_TYPE.FRAME_TYPE_P;
                        case (byte)0x25:
                        // Type 5 (IDR slice) with ref_idc 1–3 maps to I.
                        case (byte)0x45:
                        /* falls through */
                        case (byte)0x65:
                            return FRAME_TYPE.FRAME_TYPE_I;
                        default:
                            break;
                    }
                }
            }

            return FRAME_TYPE.FRAME_TYPE_NONE;
        }

        /// <summary>
        /// Only VIDEO opens a channel; any other type returns null.
        /// </summary>
        unsafe private void* ChannelCreate(TRANSCODER_MEDIA_TYPE_T mediaType)
        {
            void* _handle = null;

            try
            {
                // 비디오 채널 생성
                if (TRANSCODER_MEDIA_TYPE_T.VIDEO == mediaType)
                {
                    _handle = Module1.STXCreateChannel(CHANNEL_TYPE.CHANNEL_BASIC_DUPLEX); //1이 BASIC_DUPLEX

                    if (_handle != null)
                    {
                        // Counted only on a non-null handle, matching the single decrement in
                        // Destroy.
                        Interlocked.Increment(ref m_nObjectCount);
                    }
                }
            }
            catch (Exception ex)
            {
                PrintConsoleExceptionLog(ex);
                return _handle;
            }

            return _handle;
        }

        /*
         * Description : Transcoding Initialization
         */
        unsafe private int Create(MediaObj MedObj, TRANSCODER_PROFILE_TYPE quality)
        {
            // The finally block lets go of STXLock on every return and on an exception.
            Monitor.Enter(STXLock);
            try
            {
                // Everything is derived from the first frame, which must be present.
                if (null == MedObj.m_lstFrame[0])
                {
                    LogLib.LogManager.TCOutputDebugString("****** [STX Error] : Frame = NULL");
                    return -1;
                }

                // The exact type is compared, so a subclass of VideoFrame is not set up. For a
                // non-video frame the method still clears IsDestroyed and returns 0.
                if (MedObj.m_lstFrame[0].GetType() == typeof(VideoFrame))
                {
                    //[Step #1] 코덱 생성 
                    //1 비디오 코덱 생성 -> 비디오 ID 리턴 

                    VideoFrame templocVideoFrame = (VideoFrame)MedObj.m_lstFrame[0];


                    m_VideoQuality = quality;

                    // Square frames count as landscape; only width < height is vertical.
                    bool bIsVertical = templocVideoFrame.m_nWidth < templocVideoFrame.m_nHeight;

                    // A channel is opened only when none exists and the instance is marked
                    // destroyed.
                    if (m_TxVideoHandle == null && IsDestroyed == true)
                    {
                        m_TxVideoHandle = ChannelCreate(TRANSCODER_MEDIA_TYPE_T.VIDEO);
                        LogLib.LogManager.TCOutputDebugString("---------- STX Create Handle : " + (IntPtr)m_TxVideoHandle + "  ManagedThreadID : " + Thread.CurrentThread.ManagedThreadId);
                    }

                    if (m_VideoDecoderHandle == null)
                    {
                        DEC_TYPE tempDecType = GetDecLibVideoCodecType(templocVideoFrame.m_nCodecType);

                        // The whole first frame, nLength bytes, is copied into a native buffer and
                        // passed to the decoder as its extra data.
                        byte* pVideoExtraData = (byte*)Module1.@new((uint)templocVideoFrame.nLength);
                        Marshal.Copy(templocVideoFrame.m_btFrame, 0, new IntPtr(pVideoExtraData), templocVideoFrame.nLength);


                        // 추가된 인자(m_nFourCC) 넘겨 줌.
                        m_VideoDecoderHandle = Module1.DEC_CreateVideo(tempDecType // eDecType
                                                                       , templocVideoFrame.m_nWidth
                                                                       , templocVideoFrame.m_nHeight
                                                                       , (int)m_nFourCC
                                                                       , pVideoExtraData
                                                                       , templocVideoFrame.nLength);
                    }

                    //[Step #2] 채널에 넘겨줄 input 포멧을 우선 정의 한다.
                    SetInputVideoParams(templocVideoFrame);

                    //[Step #3] 출력 포멧(resolution, codec type, bitrate, fps, gop 등등..)을 확인 한다.
                    LoadOutputParams(m_VideoQuality, m_inputConfiguration, bIsVertical);

                    //[Step #4] 확인된 포멧을 채널에 Setting 한다.
                    if (0 < SetInputParameter(m_TxVideoHandle))
                    {
                        LogLib.LogManager.TCOutputDebugString("****** [STX Error]: Occured in Transcoder [SetInputParameter API]. ******");
                        return -1;
                    }

                    if (0 < SetOutputParameter(m_TxVideoHandle))
                    {
                        return -1;
                    }

                    //[Step #5] Encoder Setting(EDC library 직접 이용)
                    if (null == m_VideoEncoderHandle)
                    {
                        // Only the value 1 turns lookahead on; any other stored value becomes 0.
                        int bRCLookAheadUsedI = 0;
                        int bRCLookAheadUsedP = 0;

                        switch (m_outputConfiguration->bRCLookAheadUsedI)
                        {
                            case 0:
                                bRCLookAheadUsedI = 0;
                                break;
                            case 1:
                                bRCLookAheadUsedI = 1;
                                break;
                            default:
                                bRCLookAheadUsedI = 0;
                                break;
                        }

                        switch (m_outputConfiguration->bRCLookAheadUsedP)
                        {
                            case 0:
                                bRCLookAheadUsedP = 0;
                                break;
                            case 1:
                                bRCLookAheadUsedP = 1;
                                break;
                            default:
                                bRCLookAheadUsedP = 0;
                                break;
                        }


                        // nBitRate is multiplied by 1024, so 512 becomes 524,288.
                        m_VideoEncoderHandle = Module1.XnsH264VideoEncoder_Create(m_outputConfiguration->nWidth
                                                                                  , m_outputConfiguration->nHeight
                                                                                  , m_outputConfiguration->nBitRate * 1024 //kb 데이터 입력 시스템이 바침.
                                                                                  , bRCLookAheadUsedP  // Rate Control lookahead used 1-used, 0-not used
                                                                                  , m_outputConfiguration->nFrameRate
                                                                                  , m_outputConfiguration->nGopSize
                                                                                  , ToEecLibH264ProfileType(m_outputConfiguration->eH264Profile)
                                                                                  , bRCLookAheadUsedI);
                    }

                    //[Step #6] 이렇게 설정된 Input과 Output 포멧에 따라 Setting 된
                    //STX_Transcoder Library에 알려준다.
                    if (0 < TranscoderInit(m_TxVideoHandle))
                    {
                        return -1;
                    }

                    if (0 < TranscoderStart(m_TxVideoHandle))
                    {
                        return -1;
                    }

                    // Create decoding thread
                    m_bVideoDecodingThread = true;
                    // The decoding thread starts last, after the transcoder is running and its
                    // flag is set.
                    VideoResizeThread = new Thread(DecodingThreadFunc);
                    VideoResizeThread.Start();
                }

                IsDestroyed = false;

                return 0;
            }
            finally
            {
                Monitor.Exit(STXLock);
            }
        }

        unsafe private int SetInputAudioParams(AudioFrame audioFrame)
        {
            m_inputConfiguration->src_bitrate = -1;
            m_inputConfiguration->src_channels = audioFrame.m_nChannel;
            m_inputConfiguration->src_samplingrate = audioFrame.m_nSampling;
            return 0;
        }

        private CodecType ConvertVideoCodecTypeMGToTC(CODEC_TYPE mgCodecType)
        {
            CodecType tcCodecType;

            // MPEG4P2_J maps to MPEG2 here, matching GetDecLibVideoCodecType, which also gives it
            // the MPEG2 decoder.
            if (mgCodecType == CODEC_TYPE.CODEC_TYPE_H264)
            { tcCodecType = CodecType.VIDEO_CODEC_TYPE_H264; }
            else if (mgCodecType == CODEC_TYPE.CODEC_TYPE_H265)
            { tcCodecType = CodecType.VIDEO_CODEC_TYPE_H265; }
            else if (mgCodecType == CODEC_TYPE.CODEC_TYPE_MPEG4P2_S
                     || mgCodecType == CODEC_TYPE.CODEC_TYPE_MPEG4P2_K
                     || mgCodecType == CODEC_TYPE.CODEC_TYPE_MPEG4P2_E
                     || mgCodecType == CODEC_TYPE.CODEC_TYPE_MPEG4P2_O) // VIDEO_CODEC_TYPE_MPEG4
            { tcCodecType = CodecType.VIDEO_CODEC_TYPE_MPEG4; }
            else if (mgCodecType == CODEC_TYPE.CODEC_TYPE_MPEG4P2_J)
            { tcCodecType = CodecType.VIDEO_CODEC_TYPE_MPEG2; }
            else
            {
                // Every other codec, MPEG2 included, is unmapped and becomes -1.
                tcCodecType = (CodecType)(-1);
            }

            return tcCodecType;
        }

        unsafe private DEC_TYPE GetDecLibVideoCodecType(CODEC_TYPE mgCodecType)
        {
            DEC_TYPE eDecType;

            // An unmapped codec yields DEC_TYPE_NONE, which Create passes on unchanged to
            // DEC_CreateVideo.
            if (CODEC_TYPE.CODEC_TYPE_MPEG2 == mgCodecType) eDecType = DEC_TYPE.DEC_TYPE_MPEG2;
            else if (CODEC_TYPE.CODEC_TYPE_MPEG4P2_J == mgCodecType) eDecType = DEC_TYPE.DEC_TYPE_MPEG2;
            else if (CODEC_TYPE.CODEC_TYPE_MPEG4P2_S == mgCodecType) eDecType = DEC_TYPE.DEC_TYPE_MPEG4;
            else if (CODEC_TYPE.CODEC_TYPE_MPEG4P2_K == mgCodecType) eDecType = DEC_TYPE.DEC_TYPE_MPEG4;
            else if (CODEC_TYPE.CODEC_TYPE_MPEG4P2_E == mgCodecType) eDecType = DEC_TYPE.DEC_TYPE_MPEG4;
            else if (CODEC_TYPE.CODEC_TYPE_MPEG4P2_O == mgCodecType) eDecType = DEC_TYPE.DEC_TYPE_MPEG4;
            else if (mgCodecType == CODEC_TYPE.CODEC_TYPE_H264) eDecType = DEC_TYPE.DEC_TYPE_H264;
            else if (mgCodecType == CODEC_TYPE.CODEC_TYPE_H265) eDecType = DEC_TYPE.DEC_TYPE_H265;
            else eDecType = DEC_TYPE.DEC_TYPE_NONE;

            return eDecType;
        }

        private void PrintConsoleExceptionLog(Exception ex)
        {
            LogLib.LogManager.TCOutputDebugString("****** [STX Error]: Exception^ Occured in Transcoder/Dasher. Please Try again ****** ");
            LogLib.LogManager.TCOutputDebugString("****** [STX Error Message]: " + ex.Message);
            LogLib.LogManager.TCOutputDebugString("****** [STX Error Source]: " + ex.Source);
            LogLib.LogManager.TCOutputDebugString("****** [STX Error StackTrace]: " + ex.StackTrace);
            LogLib.LogManager.TCOutputDebugString("****** [STX Error TargetSite]: " + ex.TargetSite);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        unsafe private bool GetOutputVideoResolutionFromConfigfile(TRANSCODER_PROFILE_TYPE outProfileType, int* width, int* height)
        {
            String configurationQuality = "";
            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                // The relative path is resolved against the process's current directory.
                xmlDoc.Load("TxOutputConfig.xml");
            }
            catch (Exception ex)
            {
                PrintConsoleExceptionLog(ex);
                return false;
            }

            // Selects the XPath prefix, giving for example /TxOutputConfig/highquality/width. An
            // unlisted profile leaves the prefix empty, so /TxOutputConfig/quality is read.
            switch (outProfileType)
            {
                case TRANSCODER_PROFILE_TYPE.HIGH:
                    configurationQuality += "high";
                    break;
                case TRANSCODER_PROFILE_TYPE.MEDIUM:
                    configurationQuality += "medium";
                    break;
                case TRANSCODER_PROFILE_TYPE.LOW:
                    configurationQuality += "low";
                    break;
            }

            *width = Convert.ToInt32(xmlDoc.DocumentElement.SelectSingleNode("/TxOutputConfig/" + configurationQuality + "quality" + "/width").InnerText);
            *height = Convert.ToInt32(xmlDoc.DocumentElement.SelectSingleNode("/TxOutputConfig/" + configurationQuality + "quality" + "/height").InnerText);

            return true;
        }

        private int ToEecLibH264BitrateControlType(BITRATE_TYPE bitrateType)
        {
            int nConvertedType = 0;

            // Any type not listed maps to 0, the same as AVERAGE.
            switch (bitrateType)
            {
                case BITRATE_TYPE.AVERAGE:
                    nConvertedType = 0;
                    break;
                case BITRATE_TYPE.CBR:
                    nConvertedType = 1;
                    break;
            }

            return nConvertedType;
        }

        private int ToEecLibH264ProfileType(TRANSCODER_PROFILE profile)
        {
            int ret = 0;

            // All High variants collapse to 2, and an unknown profile falls back to 0 (Baseline).
            switch (profile)
            {
                // Baseline Profile
                case TRANSCODER_PROFILE.BASELINE:
                    ret = 0;
                    break;
                // Main Profile
                case TRANSCODER_PROFILE.MAIN:
                    ret = 1;
                    break;
                // High Profiles
                case TRANSCODER_PROFILE.PROFILE_HIGH:
                    ret = 2;
                    break;
                case TRANSCODER_PROFILE.PROFILE_HIGH_10:
                    ret = 2;
                    break;
                // High 4:2:2 Profile
                case TRANSCODER_PROFILE.PROFILE_HIGH_422:
                    ret = 2;
                    break;
                // High 4:4:4 Profile
                case TRANSCODER_PROFILE.PROFILE_HIGH_444:
                    ret = 2;
                    break;
                //	Default 
                default:
                    ret = 0;
                    break;

            }
            return ret;
        }

        private int ToEecLibH264EntropyType(ENTROPY_CODING entropy)
        {
            int nConvertedType = 0;

            // Any value not listed maps to 0, the same as CAVLC.
            switch (entropy)
            {
                case ENTROPY_CODING.CAVLC:
                    nConvertedType = 0;
                    break;
                case ENTROPY_CODING.CABAC:
                    nConvertedType = 1;
                    break;
            }

            return nConvertedType;
        }

        private uint FOURCC(sbyte ch1, sbyte ch2, sbyte ch3, sbyte ch4)
        {
            // ch1 becomes the lowest byte. For example, FOURCC('A','B','C','D') gives 0x44434241.
            return (uint)((ch4 << 24) | (ch3 << 16) | (ch2 << 8) | ch1);
        }

        unsafe static void minimizeMemory()
        {
            // The full collection and finalizers run first, so memory freed by finalizers is
            // released before the working-set call.
            GC.Collect(GC.MaxGeneration);
            GC.WaitForPendingFinalizers();
            Module1.SetProcessWorkingSetSize((void*)Process.GetCurrentProcess().Handle, uint.MaxValue, uint.MaxValue);
        }

        unsafe static void ConvertCharToString(sbyte* szSrc, ref String strDst)
        {
            sbyte* pCh = szSrc;

            // Walks to the terminator, then copies the string together with that terminating byte.
            while (*pCh != '\0')
                ++pCh;

            int len = (int)(pCh - szSrc + 1);

            byte[] bytes = new byte[len];
            Marshal.Copy((IntPtr)szSrc, bytes, 0, len);
            // Code page 0 decodes with the system default ANSI encoding. The decoded terminator,
            // and anything after it, is then cut off; "abc\0" gives len 4 and then "abc".
            string ret = System.Text.Encoding.GetEncoding(0).GetString(bytes, 0, len);
            strDst = ret;
            int pos = ret.IndexOf('\0');
            if (pos > -1)
                strDst = strDst.Remove(pos);
        }

        #region IDisposable Members

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // ReleaseResources does not close the channel. The native configurations are freed
                // here only if Destroy has already set m_TxVideoHandle to null.
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
