/*
 * Plays a local file, an RTSP URL or a TCP source through external ffprobe and ffmpeg processes.
 * ffprobe output is parsed into MediaArgs and handed to subscribers in a type-1 event. Then one
 * ffmpeg process per stream pipes raw YUV420P or packed PCM into bounded frame queues, which
 * callers drain with the Read methods. A play id, incremented by every start and stop, ties
 * threads, processes and events to one session, so an earlier session stops enqueuing and its
 * events are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

using BIMS_MediaDef;

namespace BIMS_ToolObject.MediaCore
{
    /// <summary>
    /// 播放器内核：用ffprobe读取流信息，用ffmpeg解码到YUV420P帧缓冲和PCM帧缓冲
    /// 事件：1-多媒体参数(MediaArgs)，255-输入结束，0x10000001-无效资源，0x10000010-网络连接错误，0x10000020-未识别的多媒体路径格式
    /// </summary>
    public class MediaCore_Player
    {
        /// <summary>
        /// 构造播放器内核
        /// </summary>
        /// <param name="bVideo">是否解码视频</param>
        /// <param name="bAudio">是否解码音频</param>
        public MediaCore_Player(bool bVideo, bool bAudio)
        {
            this.m_bVideo = bVideo;
            this.m_bAudio = bAudio;
        }

        /// <summary>
        /// 音频解码参数(采样格式、采样率、声道)
        /// </summary>
        public AudioArgs AudioDecodeParam { get; set; }

        /// <summary>
        /// 多媒体数据事件
        /// </summary>
        public event PtrFunc_MediaData hEvent_GetMediaData;

        /// <summary>
        /// 多媒体文件的时长(秒)
        /// </summary>
        public volatile int m_duration = 0;

        private readonly bool m_bVideo;

        private readonly bool m_bAudio;

        // 播放序号：每次开始、停止时加1，旧的解码线程据此退出
        private volatile int m_iPlayID = 0;

        // 解码进程
        private readonly List<Process> m_processes = new List<Process>();

        // 帧缓冲(约3秒)
        private readonly Queue<Byte[]> m_videoCache = new Queue<Byte[]>();

        private readonly Queue<Byte[]> m_audioCache = new Queue<Byte[]>();

        private const int CACHE_SECONDS = 3;

        /// <summary>
        /// 初始化内核：检查ffprobe、ffmpeg是否可用
        /// </summary>
        public int InitCore()
        {
            // Each tool is run with -version and its output drained. A Win32Exception from
            // Process.Start means it could not be launched, and the method returns -1 at the first
            // such tool.
            foreach (string tool in new string[] { "ffprobe", "ffmpeg" })
            {
                try
                {
                    using (Process proc = Process.Start(new ProcessStartInfo(tool, "-version") { UseShellExecute = false, RedirectStandardOutput = true }))
                    {
                        proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit();
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    Trace.TraceError("MediaCore_Player：找不到{0}。", tool);
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// 播放本地文件
        /// </summary>
        /// <param name="bFrameRate">是否按流的帧率输出视频帧</param>
        public int StartLocalPlay(string path, bool bFrameRate)
        {
            // A missing file skips probing. Both that case and a probe with no usable stream
            // become error 0x10000001, and the probe here runs on the caller's thread.
            MediaArgs args = File.Exists(path) ? probe(path) : null;
            return start(path, null == args ? 0x10000001 : 0, args, bFrameRate);
        }

        /// <summary>
        /// 播放RTSP流(rtsp://...)
        /// </summary>
        public int StartRTSPPlay(string url)
        {
            return start(url, url.StartsWith("rtsp://") ? 0 : 0x10000020, null, true);
        }

        /// <summary>
        /// 播放BIMSNet流(bimsnet://HOST:PORT，经TCP传送的媒体容器数据)
        /// </summary>
        public int StartBIMSNetPlay(string url)
        {
            Match match = Regex.Match(url, @"^bimsnet://([^/:]+:\d+)/?$");
            return start("tcp://" + match.Groups[1].Value, match.Success ? 0 : 0x10000020, null, true);
        }

        /// <summary>
        /// 停止播放：结束解码进程，清空缓冲
        /// </summary>
        public int StopPlay()
        {
            // Bumping the id and killing processes under the same lock that decode holds while
            // launching means an old-session decode call either registers its process before the
            // kill or sees the new id and returns.
            lock (m_processes)
            {
                m_iPlayID++;
                foreach (Process proc in m_processes)
                {
                    try
                    {
                        proc.Kill();
                    }
                    catch (InvalidOperationException)
                    { // 进程已退出
                    }
                }
                m_processes.Clear();
            }
            // Clearing pulses both queues, so producers waiting on a full queue wake, see the
            // changed id and give up.
            ClearVideoPlayCache();
            ClearAudioPlayCache();
            return 0;
        }

        /// <summary>
        /// 读取一帧YUV数据，返回复制的字节数(无数据时为0)
        /// </summary>
        public int ReadVideoFrameFromCache(Byte[] buff, int size)
        {
            return readCache(m_videoCache, buff, size);
        }

        /// <summary>
        /// 读取一帧PCM数据，返回复制的字节数(无数据时为0)
        /// </summary>
        public int ReadAudioFrameFromCache(Byte[] buff, int size)
        {
            return readCache(m_audioCache, buff, size);
        }

        public void ClearVideoPlayCache()
        {
            clearCache(m_videoCache);
        }

        public void ClearAudioPlayCache()
        {
            clearCache(m_audioCache);
        }

        #region 解码
        // 开始播放：在线程中读取流信息(本地文件已读取)、上报事件、启动解码
        // 错误事件经调用者的同步上下文在Start...返回之后上报
        private int start(string src, int error, MediaArgs args, bool bFrameRate)
        {
            // Stopping first increments the id, so the id captured next belongs to this session
            // alone.
            StopPlay();
            int id = m_iPlayID;
            // Captured on the calling thread so that error events can be posted back to it; with
            // no context, errors are raised on the worker thread.
            SynchronizationContext context = SynchronizationContext.Current;
            Thread thread = new Thread(() =>
            {
                // Probing runs here only when no error is pending and no args were supplied, which
                // is the case for network sources; a failed probe there is reported as 0x10000010.
                if (0 == error && null == args && null == (args = probe(src)))
                {
                    error = 0x10000010;
                }
                if (0 != error)
                {
                    if (null != context)
                        context.Post(state => raiseEvent(id, error, null), null);
                    else
                        raiseEvent(id, error, null);
                    return;
                }

                // 事件处理中设置音频解码参数(声道)，之后才开始解码
                raiseEvent(id, 1, args);

                bool bVideo = 1 == (args.flag_res & 1), bAudio = 2 == (args.flag_res & 2);
                // A one-element array acts as a counter that both decode threads share by
                // reference; the last thread to finish brings it to zero and raises 255.
                int[] decoding = { (bVideo ? 1 : 0) + (bAudio ? 1 : 0) };
                if (bVideo)
                {
                    VideoArgs video = args.param_video;
                    // Capacity is three seconds of frames, so 25 fps gives 75. A 160x120 frame is
                    // 160*120*3/2 = 28800 bytes, and -r is added only when bFrameRate is set.
                    decode(id, decoding, m_videoCache, video.frame_rate * CACHE_SECONDS, video.width * video.height * 3 / 2,
                        string.Format("-i \"{0}\" -an -sn -f rawvideo -pix_fmt yuv420p -s {1}x{2}{3} pipe:1",
                            src, video.width, video.height, bFrameRate ? " -r " + video.frame_rate : ""));
                }
                if (bAudio)
                {
                    AudioArgs audio = this.AudioDecodeParam;
                    // Uses AudioDecodeParam, not the probed args. Capacity is in frames:
                    // 44100*3/1152 = 114 for a 1152-sample frame. m_rawFormats holds entries only
                    // for sample formats 0 to 4.
                    decode(id, decoding, m_audioCache, audio.sample_rate * CACHE_SECONDS / audio.frame_size, audio.frame_bitsize,
                        string.Format("-i \"{0}\" -vn -sn -f {1} -ar {2} -ac {3} pipe:1",
                            src, m_rawFormats[audio.sample_format], audio.sample_rate, audio.nb_channels));
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return 0;
        }

        // 打包采样格式对应的ffmpeg原始数据格式
        private static readonly string[] m_rawFormats = { "u8", "s16le", "s32le", "f32le", "f64le" };

        // 用ffprobe读取流信息；不是多媒体资源时返回null
        private MediaArgs probe(string src)
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            // With default=nw=1 ffprobe prints one key=value line per field, and each stream's
            // fields follow its codec_type line.
            using (Process proc = Process.Start(new ProcessStartInfo("ffprobe",
                "-v quiet -show_entries stream=codec_type,width,height,r_frame_rate,sample_fmt,sample_rate,channels,bit_rate:format=duration -of default=nw=1 \"" + src + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string type = string.Empty;
                string line;
                while (null != (line = proc.StandardOutput.ReadLine()))
                {
                    string[] pair = line.Split(new char[] { '=' }, 2);
                    if ("codec_type" == pair[0])
                    {
                        type = pair[1] + ".";
                    }
                    else if (2 == pair.Length)
                    {
                        // duration is a format field, so it is stored without a stream prefix.
                        // Only the first value per key is kept, so with several video streams the
                        // first one's values win.
                        string key = ("duration" == pair[0] ? "" : type) + pair[0];
                        if (!info.ContainsKey(key))
                            info[key] = pair[1];
                    }
                }
                proc.WaitForExit();
            }
            Func<string, double> number = key =>
            {
                double value;
                string text;
                // Missing or unparsable values such as "N/A" become 0.
                return info.TryGetValue(key, out text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
            };

            MediaArgs args = new MediaArgs();
            if (m_bVideo && info.ContainsKey("video.width"))
            {
                args.flag_res |= 1;
                args.param_video.width = (int)number("video.width");
                args.param_video.height = (int)number("video.height");
                string[] rate = info["video.r_frame_rate"].Split('/');
                // r_frame_rate is a fraction such as 30000/1001, which gives about 29.97 and a
                // rounded rate of 30; rates below 1 fall back to 25.
                double fps = double.Parse(rate[0], CultureInfo.InvariantCulture) / double.Parse(rate[1], CultureInfo.InvariantCulture);
                args.param_video.frame_rate = fps >= 1 ? (int)Math.Round(fps) : 25;
                args.param_video.duration = (long)(number("duration") * 1000000);
            }
            if (m_bAudio && info.ContainsKey("audio.channels"))
            {
                // The codec id passed is 0, so frame_size becomes 1024 samples whatever the real
                // codec is.
                args.flag_res |= 2;
                // 单声道(掩码4)，其余按立体声(掩码3)播放
                args.param_audio = new AudioArgs(Array.IndexOf(MediaHelper.SampleFormats, info["audio.sample_fmt"]),
                    (int)number("audio.sample_rate"), 1 == number("audio.channels") ? 4 : 3, (int)number("audio.bit_rate"), 0);
            }
            // Set to the format duration rounded to whole seconds even when no stream is accepted;
            // it is 0 if ffprobe reports none.
            m_duration = (int)Math.Round(number("duration"));
            // null means no enabled video stream and no enabled audio stream was found.
            return 0 == args.flag_res ? null : args;
        }

        // 启动一个ffmpeg解码进程，按帧读入缓冲；所有流读完时上报255
        private void decode(int id, int[] decoding, Queue<Byte[]> cache, int capacity, int frameSize, string arguments)
        {
            Process proc;
            lock (m_processes)
            {
                // A newer start or stop has already happened, so no process is launched for this
                // stale session.
                if (id != m_iPlayID)
                {
                    return;
                }
                proc = Process.Start(new ProcessStartInfo("ffmpeg", "-v quiet -nostdin " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
                m_processes.Add(proc);
            }
            Thread thread = new Thread(() =>
            {
                using (proc)
                {
                    Stream stream = proc.StandardOutput.BaseStream;
                    while (id == m_iPlayID)
                    {
                        Byte[] frame = new Byte[frameSize];
                        int count = 0, read;
                        // Loops until a whole frame is assembled, because a pipe read can return
                        // fewer bytes than requested.
                        while (count < frameSize && (read = stream.Read(frame, count, frameSize - count)) > 0)
                        {
                            count += read;
                        }
                        // A short frame means ffmpeg's output has ended; the partial bytes are
                        // discarded.
                        if (count < frameSize)
                        {
                            break;
                        }
                        lock (cache)
                        {
                            // 缓冲满时等待
                            while (cache.Count >= capacity && id == m_iPlayID)
                            {
                                Monitor.Wait(cache, 100);
                            }
                            if (id == m_iPlayID)
                                cache.Enqueue(frame);
                        }
                    }
                }
                // Reached both when the stream ends and when the session is replaced; raiseEvent
                // suppresses 255 for a replaced session.
                if (0 == Interlocked.Decrement(ref decoding[0]))
                {
                    raiseEvent(id, 255, null);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private int readCache(Queue<Byte[]> cache, Byte[] buff, int size)
        {
            lock (cache)
            {
                if (0 == cache.Count)
                {
                    return 0;
                }
                Byte[] frame = cache.Dequeue();
                Monitor.PulseAll(cache);
                // A buffer smaller than the frame receives only its first size bytes, and the rest
                // of that frame is gone once dequeued.
                int count = Math.Min(size, frame.Length);
                Buffer.BlockCopy(frame, 0, buff, 0, count);
                return count;
            }
        }

        private void clearCache(Queue<Byte[]> cache)
        {
            lock (cache)
            {
                cache.Clear();
                Monitor.PulseAll(cache);
            }
        }

        // 上报事件(已停止或重新开始的播放不再上报)
        private void raiseEvent(int id, int type, object param)
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot cause a null invocation.
            PtrFunc_MediaData handler = hEvent_GetMediaData;
            if (id == m_iPlayID && null != handler)
            {
                handler(type, 0, null, param);
            }
        }
        #endregion
    }
}
