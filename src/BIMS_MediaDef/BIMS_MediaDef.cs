/*
 * Holds shared media definitions: the event delegate, URL kinds, and argument classes for audio,
 * video and combined media. Every SetArgs call on AudioArgs recomputes the channel count, samples
 * per frame and bytes per decoded frame from FFmpeg-style ids, using the sample-width table and
 * codec rule in MediaHelper.
 */
using System;

namespace BIMS_MediaDef
{
    /// <summary>
    /// 多媒体数据事件：data_type-事件类型，data_param-事件参数
    /// </summary>
    public delegate void PtrFunc_MediaData(int data_type, int data_size, Byte[] data, object data_param);

    /// <summary>
    /// 多媒体URL类型
    /// </summary>
    public enum eURLType
    {
        URL_Local,
        URL_BIMSNet,
        URL_RTSP
    }

    /// <summary>
    /// 音频参数(FFmpeg定义的采样格式、声道布局、编码ID)
    /// </summary>
    public class AudioArgs
    {
        public int sample_format;
        public int sample_rate;
        public int channel_layout;
        public int bitrate;
        public int codec_id;

        // 由以上参数计算：声道数、每帧采样数、每帧PCM字节数
        public int nb_channels;
        public int frame_size;
        public int frame_bitsize;

        public AudioArgs(int sample_format, int sample_rate, int channel_layout, int bitrate, int codec_id)
        {
            SetArgs(sample_format, sample_rate, channel_layout, bitrate, codec_id);
        }

        public void SetArgs(int sample_format, int sample_rate, int channel_layout, int bitrate, int codec_id)
        {
            this.sample_format = sample_format;
            this.sample_rate = sample_rate;
            this.channel_layout = channel_layout;
            this.bitrate = bitrate;
            this.codec_id = codec_id;

            // 声道数=声道布局掩码中置位的个数
            this.nb_channels = 0;
            // Each pass clears the lowest set bit, so the loop runs once per set bit. The uint
            // cast keeps a negative layout from sign-extending into the long. Layout 3 gives 2
            // channels; layout 4 gives 1.
            for (long mask = (uint)channel_layout; mask != 0; mask &= mask - 1)
            {
                this.nb_channels++;
            }
            this.frame_size = MediaHelper.GetFrameSizeOfAudio(codec_id);
            // For stereo s16 with the MP2 codec id: 1152 samples * 2 channels * 2 bytes = 4608
            // bytes per frame.
            this.frame_bitsize = this.frame_size * this.nb_channels * MediaHelper.BytesOfSample(sample_format);
        }
    }

    /// <summary>
    /// 视频参数：frame_rate-整数帧率(不为0)，duration-时长(微秒)
    /// </summary>
    public class VideoArgs
    {
        public int width;
        public int height;
        public int frame_rate = 25;
        public long duration;
    }

    /// <summary>
    /// 多媒体参数：flag_res-资源标志(1-视频，2-音频)
    /// </summary>
    public class MediaArgs
    {
        public int flag_res;
        public AudioArgs param_audio;
        public VideoArgs param_video = new VideoArgs();

        /// <summary>
        /// Assigns references, so both objects share the same AudioArgs and VideoArgs instances
        /// afterwards.
        /// </summary>
        public void CopyArgs(MediaArgs args)
        {
            this.flag_res = args.flag_res;
            this.param_audio = args.param_audio;
            this.param_video = args.param_video;
        }
    }

    /// <summary>
    /// 多媒体辅助函数
    /// </summary>
    public static class MediaHelper
    {
        // FFmpeg的采样格式(按编号)及每个采样的字节数
        public static readonly string[] SampleFormats = { "u8", "s16", "s32", "flt", "dbl", "u8p", "s16p", "s32p", "fltp", "dblp", "s64", "s64p" };

        /// <summary>
        /// Indexed by FFmpeg sample format number, in the same order as SampleFormats, so valid
        /// indices run from 0 to 11.
        /// </summary>
        private static readonly int[] m_bytesOfSample = { 1, 2, 4, 4, 8, 1, 2, 4, 4, 8, 8, 8 };

        public static int BytesOfSample(int sample_format)
        {
            return m_bytesOfSample[sample_format];
        }

        /// <summary>
        /// 每帧音频的采样数：MP2/MP3为1152，其它按1024(AAC)
        /// </summary>
        public static int GetFrameSizeOfAudio(int codec_id)
        {
            // Only ids 86016 and 86017 yield 1152; every other id, including 0, yields 1024.
            switch (codec_id)
            {
                case 86016: // MP2
                case 86017: // MP3
                    return 1152;
                default:
                    return 1024;
            }
        }
    }
}
