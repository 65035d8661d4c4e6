/*
 * Declares native interop for media work: a sequential audio-parameter struct, a libswscale
 * wrapper and imports for a double-buffered audio player that pulls PCM through a fill callback.
 * The wrapper turns YUV420P frames into BGR24 rows laid out like a GDI+ 24-bit bitmap. Its scaler
 * context is one static shared by every caller and guarded by a single lock, so conversions are
 * serialised. The cached-context call reuses that context while the frame size stays the same.
 */
using System;
using System.Runtime.InteropServices;

using BIMS_MediaDef;

namespace BIMS_MediaAPI
{
    /// <summary>
    /// 公共定义
    /// </summary>
    public static class MediaAPI_Common
    {
        /// <summary>
        /// 音频播放参数：format_samples-采样位数，frame_samples-每帧采样数，nb_channel-声道数，rate_samples-采样率
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AudioParam
        {
            public int format_samples;
            public int frame_samples;
            public int nb_channel;
            public int rate_samples;
        }

        /// <summary>
        /// FFmpeg采样格式转换为播放器的采样位数
        /// </summary>
        public static int AudioFormatFFmpeg2Play(int sample_format)
        {
            // Bytes per sample times 8 gives the bit depth; for example, format 1 (s16) is 2
            // bytes, giving 16. The format number indexes the lookup table directly.
            return MediaHelper.BytesOfSample(sample_format) * 8;
        }
    }

    /// <summary>
    /// FFmpeg(libswscale)接口
    /// </summary>
    public static class MediaAPI_FFmpeg
    {
        private const int AV_PIX_FMT_YUV420P = 0;
        private const int AV_PIX_FMT_BGR24 = 3;
        private const int SWS_BILINEAR = 2;

        [DllImport("swscale", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sws_getCachedContext(IntPtr context, int srcW, int srcH, int srcFormat,
            int dstW, int dstH, int dstFormat, int flags, IntPtr srcFilter, IntPtr dstFilter, IntPtr param);

        [DllImport("swscale", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sws_scale(IntPtr context, IntPtr[] srcSlice, int[] srcStride, int srcSliceY, int srcSliceH,
            IntPtr[] dst, int[] dstStride);

        // 转换上下文(尺寸不变时复用)
        private static IntPtr m_swsContext = IntPtr.Zero;

        private static readonly Object m_lockObj = new Object();

        /// <summary>
        /// YUV420P转换为Format24bppRgb位图的字节顺序(BGR，行对齐到4字节)
        /// </summary>
        public static int YUV2RGB24_FFmpeg(IntPtr yuv, IntPtr rgb, int width, int height)
        {
            // The planes follow one another in the buffer: Y takes width*height bytes, then U and
            // V each take (width/2)*(height/2). For 160x120, U starts at offset 19200 and V at
            // 24000; odd sizes round the chroma size down.
            IntPtr u = yuv + width * height;
            IntPtr v = u + (width / 2) * (height / 2);
            lock (m_lockObj)
            {
                m_swsContext = sws_getCachedContext(m_swsContext, width, height, AV_PIX_FMT_YUV420P,
                    width, height, AV_PIX_FMT_BGR24, SWS_BILINEAR, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                // The destination stride rounds width*3 up to a multiple of four to match
                // Format24bppRgb rows; for width 161 it is (483+3)/4*4 = 484. The value returned
                // is what sws_scale returns.
                return sws_scale(m_swsContext, new IntPtr[] { yuv, u, v, IntPtr.Zero }, new int[] { width, width / 2, width / 2, 0 }, 0, height,
                    new IntPtr[] { rgb, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero }, new int[] { (width * 3 + 3) / 4 * 4, 0, 0, 0 });
            }
        }
    }

    /// <summary>
    /// 音频播放器SDK(双缓冲)
    /// </summary>
    public static class MediaAPI_AudioPlayII
    {
        /// <summary>
        /// PCM数据填充回调：frame_size传入一帧的字节数，无数据时置0
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PtrFunc_FillPCMData(IntPtr pcm_buff, int buff_size, ref int frame_size, IntPtr user_data);

        [DllImport("AudioPlayII", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateAudioPlayerII();

        [DllImport("AudioPlayII", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartAudioPlayerII(IntPtr player, MediaAPI_Common.AudioParam param, PtrFunc_FillPCMData callback, IntPtr user_data);

        [DllImport("AudioPlayII", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopAudioPlayerII(IntPtr player);

        [DllImport("AudioPlayII", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DestroyAudioPlayerII(IntPtr player);
    }
}
