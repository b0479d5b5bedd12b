/*
 * Data types passed between the gateway and the transcoder wrapper: a MediaObj carries a UID and a
 * list of frames, and each VideoFrame carries its size, codec, encoded bytes, frame type and
 * sequence number.
 */
using System;
using System.Collections.Generic;

namespace CommonLib
{
    public enum CODEC_TYPE
    {
        CODEC_TYPE_H264,
        CODEC_TYPE_H265,
        CODEC_TYPE_MPEG4P2_S,
        CODEC_TYPE_MPEG4P2_K,
        CODEC_TYPE_MPEG4P2_E,
        CODEC_TYPE_MPEG4P2_O,
        CODEC_TYPE_MPEG4P2_J,
        CODEC_TYPE_MPEG2,
    }

    public enum FRAME_TYPE
    {
        FRAME_TYPE_NONE,
        FRAME_TYPE_I,
        FRAME_TYPE_P,
    }

    /// <summary>
    /// A unit of media that the gateway hands over or gets back: the frames of one stream.
    /// </summary>
    public class MediaObj
    {
        public Guid m_Uuid;
        /// <summary>
        /// Typed as object, so readers cast each entry; the wrapper's decoding loop skips anything
        /// that is not a VideoFrame.
        /// </summary>
        public List<object> m_lstFrame = new List<object>();
    }

    public class VideoFrame
    {
        public int m_nWidth;
        public int m_nHeight;
        public CODEC_TYPE m_nCodecType;
        public byte[] m_btFrame;
        public int nLength;
        public FRAME_TYPE m_eFrameType;
        public UInt16 m_nSequence;
    }

    public class AudioFrame
    {
        public int m_nChannel;
        public int m_nSampling;
    }

    public interface IManager
    {
        delegate void DeleOnMediaTranscoder(MediaObj MedObj);
    }
}
