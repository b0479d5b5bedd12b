/*
 * Moves video through a transcoding channel on two polling threads. InputMedia opens the channel
 * through Create while IsDestroyed is set, and queues each MediaObj under m_hDecoderLock. The
 * decoding loop drains that queue, decodes every VideoFrame and passes each picture to the
 * channel. Once STXStart succeeds, the output loop takes the channel's scaled pictures and
 * H.264-encodes each into the shared m_btMakeFrame buffer. It then hands the result, with the
 * output size and a sequence number, to D_OnMedia.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

using CommonLib;
using LogLib;
using ConvertLib;

namespace DllTranscoderWrapper
{
    public partial class Wrapper
    {
        unsafe public Wrapper()
        {
            m_qInputMedia = new Queue<MediaObj>();
            m_hDecoderLock = new Object();
            // Its length is the capacity handed to XnsH264VideoEncoder_Encode, so one encoded
            // frame can use at most 1,048,576 bytes of it.
            m_btMakeFrame = new byte[1024 * 1024];
            m_inputConfiguration = (_InputConfigure_*)Module1.@new((uint)sizeof(_InputConfigure_));
            m_outputConfiguration = (_OutputConfigure_*)Module1.@new((uint)sizeof(_OutputConfigure_));
            OnLogSink = new Dele_OnTCLog(OnLog);

            // No channel is open yet, so the first InputMedia runs Create.
            IsDestroyed = true;

            // The CPU sampling is shared by all instances; the first one starts it.
            if (measureCpuUsageTimer == null)
            {
                perfCounterCPU = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                measureCpuUsageTimer = new System.Timers.Timer(1000);
                measureCpuUsageTimer.Elapsed += measureCpuUsageTimer_Elapsed;
                measureCpuUsageTimer.Start();
            }
        }

        /*
         * Description : Queue incoming media for transcoding; the first call opens the channel
         */
        public int InputMedia(MediaObj MedObj, TRANSCODER_PROFILE_TYPE quality)
        {
            // Kept before Create so that the channel's log lines already carry this media's UID.
            m_MediaObj = MedObj;

            // Create runs only while IsDestroyed is set; if it returns non-zero the media is not
            // queued and the caller gets -1, although m_MediaObj has already been replaced.
            if (IsDestroyed && 0 != Create(MedObj, quality))
            {
                return -1;
            }

            // The queue is shared with DecodingThreadFunc, which dequeues under the same lock,
            // since Queue<T> alone is not thread-safe.
            lock (m_hDecoderLock)
            {
                m_qInputMedia.Enqueue(MedObj);
            }
            return 0;
        }

        unsafe private int SetInputVideoParams(VideoFrame videoFrame)
        {
            m_inputConfiguration->src_codec = ConvertVideoCodecTypeMGToTC(videoFrame.m_nCodecType);
            m_inputConfiguration->src_width = videoFrame.m_nWidth;
            m_inputConfiguration->src_height = videoFrame.m_nHeight;
            return 0;
        }

        /// <summary>
        /// Apart from the size, every output setting is fixed: a bit rate of 512, 30 fps, a GOP of
        /// 30 frames (one second at that rate), baseline profile and no look-ahead. A configured
        /// 640x360 becomes 360x640 when bIsVertical is true.
        /// </summary>
        unsafe private void LoadOutputParams(TRANSCODER_PROFILE_TYPE quality, _InputConfigure_* inputConfiguration, bool bIsVertical)
        {
            int width = 0;
            int height = 0;

            // Without a readable TxOutputConfig.xml the size stays 0 and the channel refuses it.
            GetOutputVideoResolutionFromConfigfile(quality, &width, &height);

            // The configured sizes are landscape; portrait input gets them swapped.
            m_outputConfiguration->nWidth = bIsVertical ? height : width;
            m_outputConfiguration->nHeight = bIsVertical ? width : height;
            m_outputConfiguration->nBitRate = 512;
            m_outputConfiguration->nFrameRate = 30;
            m_outputConfiguration->nGopSize = 30;
            m_outputConfiguration->eH264Profile = TRANSCODER_PROFILE.BASELINE;
            m_outputConfiguration->bRCLookAheadUsedI = 0;
            m_outputConfiguration->bRCLookAheadUsedP = 0;
        }

        /// <summary>
        /// Registers OnLogSink as the channel's log callback before passing the input struct that
        /// SetInputVideoParams filled, and returns the channel's result.
        /// </summary>
        unsafe private int SetInputParameter(void* handle)
        {
            // The channel reports its own events through OnLogSink; the field keeps the delegate alive.
            Module1.STXSetLogCallback(handle, (void*)Marshal.GetFunctionPointerForDelegate(OnLogSink));
            return Module1.STXSetInputParameter(handle, m_inputConfiguration);
        }

        unsafe private int SetOutputParameter(void* handle)
        {
            return Module1.STXSetOutputParameter(handle, m_outputConfiguration);
        }

        unsafe private int TranscoderInit(void* handle)
        {
            return Module1.STXInit(handle);
        }

        unsafe private int TranscoderStart(void* handle)
        {
            int result = Module1.STXStart(handle);
            // m_bOutputVideoThread is set before Start so the new loop does not exit on its first
            // check; when STXStart fails no output thread is made.
            if (0 == result)
            {
                // Create output thread
                m_bOutputVideoThread = true;
                OutVideoThread = new Thread(OutputVideoThreadFunc);
                OutVideoThread.Start();
            }
            return result;
        }

        unsafe private int TranscoderDestroy(void* handle)
        {
            return Module1.STXDestroyChannel(handle);
        }

        /*
         * Description : Decode every frame of each queued MediaObj and hand the pictures to the channel
         */
        unsafe private void DecodingThreadFunc()
        {
            // Runs until m_bVideoDecodingThread is cleared, sleeping 5 ms whenever the queue is
            // empty, so an idle loop wakes about 200 times a second.
            while (m_bVideoDecodingThread)
            {
                MediaObj mediaObj = null;
                lock (m_hDecoderLock)
                {
                    if (m_qInputMedia.Count > 0)
                    {
                        mediaObj = m_qInputMedia.Dequeue();
                    }
                }
                if (mediaObj == null)
                {
                    Thread.Sleep(5);
                    continue;
                }

                foreach (object frame in mediaObj.m_lstFrame)
                {
                    VideoFrame videoFrame = frame as VideoFrame;
                    if (videoFrame == null)
                    {
                        continue;
                    }

                    int result;
                    // Pins the array so the garbage collector cannot move it while the decoder
                    // reads nLength bytes from it.
                    fixed (byte* pFrame = videoFrame.m_btFrame)
                    {
                        result = Module1.DEC_DecodeVideo(m_VideoDecoderHandle, pFrame, videoFrame.nLength);
                    }
                    if (0 != result)
                    {
                        LogLib.LogManager.TCOutputDebugString("****** [STX Error]: [UID:" + mediaObj.m_Uuid + "] Decoding failed (" + result + ") ******");
                        continue;
                    }

                    void* picture;
                    // One input frame can yield no picture or several; draining until null
                    // forwards every ready picture before the next frame is sent.
                    while (null != (picture = Module1.DEC_GetVideo(m_VideoDecoderHandle)))
                    {
                        Module1.STXPutVideo(m_TxVideoHandle, picture);
                    }
                }
            }
        }

        /*
         * Description : Encode the channel's scaled pictures and hand them to the gateway
         */
        unsafe private void OutputVideoThreadFunc()
        {
            while (m_bOutputVideoThread)
            {
                void* picture = Module1.STXGetVideo(m_TxVideoHandle);
                if (picture == null)
                {
                    Thread.Sleep(5);
                    continue;
                }

                VideoFrame videoFrame = new VideoFrame();
                // m_btMakeFrame and m_nMakeFrameSize are reused for every picture, so encoding
                // must stay on this one thread.
                fixed (byte* pMakeFrame = m_btMakeFrame)
                {
                    m_nMakeFrameSize = Module1.XnsH264VideoEncoder_Encode(m_VideoEncoderHandle, picture, pMakeFrame, m_btMakeFrame.Length);
                    // The picture is released right after encoding, whatever the result, so
                    // pictures that yield no frame are freed too.
                    Module1.STXReleaseVideo(picture);

                    // 0: the encoder holds the picture back for now.
                    if (m_nMakeFrameSize < 0)
                    {
                        LogLib.LogManager.TCOutputDebugString("****** [STX Error]: [UID:" + m_MediaObj.m_Uuid + "] Encoding failed ******");
                    }
                    if (m_nMakeFrameSize <= 0)
                    {
                        continue;
                    }
                    videoFrame.m_eFrameType = GetFrameTypeFromMediaData(pMakeFrame, m_nMakeFrameSize);
                }

                videoFrame.m_nWidth = m_outputConfiguration->nWidth;
                videoFrame.m_nHeight = m_outputConfiguration->nHeight;
                videoFrame.m_nCodecType = CODEC_TYPE.CODEC_TYPE_H264;
                videoFrame.nLength = m_nMakeFrameSize;
                // A new array of exactly the encoded size is filled because the next encode
                // overwrites m_btMakeFrame; a 4,000-byte frame gets a 4,000-byte array.
                videoFrame.m_btFrame = new byte[m_nMakeFrameSize];
                Buffer.BlockCopy(m_btMakeFrame, 0, videoFrame.m_btFrame, 0, m_nMakeFrameSize);
                videoFrame.m_nSequence = m_nSequence++;

                MediaObj outMediaObj = new MediaObj();
                // The UID is that of m_MediaObj, the media most recently passed to InputMedia,
                // which may be newer than the media this picture was decoded from.
                outMediaObj.m_Uuid = m_MediaObj.m_Uuid;
                outMediaObj.m_lstFrame.Add(videoFrame);
                // With no delegate set the frame is dropped; the delegate runs on this output
                // thread, so a slow handler holds up the next picture.
                if (D_OnMedia != null)
                {
                    D_OnMedia(outMediaObj);
                }
            }
        }
    }
}
