/*
 * Implements a Windows Forms control that plays local, BIMSNet or RTSP media through a
 * MediaCore_Player core and draws video, subtitle, URL and status text in three horizontal bands.
 * Callers run InitializePlayer once, pick a source with one SetMediaURL method while stopped, then
 * drive playback with SetPlayState. The core reports errors, stream parameters and EOF through
 * m_playerCore_hEvent_GetMediaData; the stream-parameter event sets up audio output and video
 * display. After that, a native audio player pulls PCM through on_callback_fillPcmData, while the
 * UI timer pulls YUV frames and invalidates the display band for OnPaint to convert and draw. The
 * two pullers share the play-state field and two play timelines under m_lockObj, and each holds
 * back or skips frames to keep video near audio.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;

using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Diagnostics;

using BIMS_GlobalHelper.GHelper_Bitmap;
using BIMS_GlobalHelper.GHelper_WinBase;
using BIMS_MediaAPI;
using BIMS_MediaDef;

using BIMS_ToolObject.MediaCore;

namespace BIMS_MediaControls
{
    /// <summary>
    /// 多媒体播放器控件
    /// </summary>
    public class MediaCTL_Player
        : Control
    {
        /// <summary>
        /// 构造多媒体播放器控件
        /// </summary>
        public MediaCTL_Player()
        {
            // InitializeComponent creates timer_videoDisplay and hooks its Tick handler, so it
            // must run before the timer is configured below.
            InitializeComponent();

            // All painting goes through OnPaint into a back buffer, so the display band can be
            // invalidated every frame without flicker; ResizeRedraw repaints the whole control on
            // every size change.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            this.BackColor = Color.Black;
            this.ForeColor = Color.White;

            // Computes the three band rectangles for the designer size of 352 by 288; OnResize
            // recomputes them on every later size change.
            this.divide_views();

            // This is only an initial 40 ms interval; asyncSetVideoDisplayState sets 1000 /
            // frame_rate before it starts the timer.
            this.timer_videoDisplay.Interval = 40;
            this.timer_videoDisplay.Stop();

            // The field already holds false, so this assignment returns early in the setter and
            // changes nothing.
            this.bSilence = false;
        }
        // 音频播放属性参数
        private MediaAPI_Common.AudioParam m_audioPlayParam;

        // 分区显示区域变量
        private Rectangle m_rtUp;

        /// <summary>
        /// Bottom band, where on_display_url draws the current URL.
        /// </summary>
        private Rectangle m_rtBottom;

        /// <summary>
        /// Middle band, where video frames, the translucent overlay and status or real-time
        /// messages are drawn.
        /// </summary>
        private Rectangle m_rtDisplay;

        /// <summary>
        /// 是否静音
        /// </summary>
        [DefaultValue(false)]
        public bool bSilence
        {
            get
            {
                return this.m_bSilence;
            }
            set
            {
                if (m_bSilence == value)
                {
                    return;
                }
                // The flag is only read in on_callback_fillPcmData, which still consumes each
                // frame but sends zeros to the device, so no repaint is needed.
                m_bSilence = value;
            }
        }

        /// <summary>
        /// 后台消息
        /// </summary>
        public string strBGText
        {
            get
            {
                return this.m_strBGText;
            }
            set
            {
                // The static string.Equals accepts null on either side; an unchanged value skips
                // the repaint.
                if (string.Equals(this.m_strBGText, value))
                {
                    return;
                }
                this.m_strBGText = value;

                // 刷新
                this.Invalidate();
            }
        }

        /// <summary>
        /// 视频资源中断消息
        /// </summary>
        public string strMissVideoText
        {
            get
            {
                return this.m_strMissYUVMessage;
            }
            set
            {
                if (string.Equals(this.m_strMissYUVMessage, value))
                {
                    return;
                }
                this.m_strMissYUVMessage = value;

                // 刷新
                this.Invalidate();
            }
        }

        /// <summary>
        /// 实时消息显示持续时间
        /// </summary>
        public int iRTMsgDisplayMSeconds
        {
            get
            {
                return this.m_irtMsgDisplayMSeconds;
            }
            set
            {
                // The value is stored first, then any value of 10 or less, or of 10000 or more, is
                // replaced with 2000; setting 5 stores 2000, setting 3000 stores 3000.
                this.m_irtMsgDisplayMSeconds = value;

                if (this.m_irtMsgDisplayMSeconds <= 10
                    || this.m_irtMsgDisplayMSeconds >= 10000)
                {
                    this.m_irtMsgDisplayMSeconds = 2000;
                }
            }
        }                

        /// <summary>
        /// 字幕信息
        /// </summary>
        public string strSubInfo
        {
            get
            {
                return this.m_strSubInfo;
            }
            set
            {
                if (string.Equals(this.m_strSubInfo, value))
                {
                    return;
                }
                this.m_strSubInfo = value;

                // 刷新
                this.Invalidate();
            }
        }

        /// <summary>
        /// 多媒体数据丢失的阈值
        /// </summary>
        public int iMediaDataMissThresh
        {
            get
            {
                return this.m_iMediaDataMissThresh;
            }
            set
            {
                // Values outside 3 to 256 are ignored and the previous threshold (50 by default)
                // stays. The threshold is compared with consecutive miss counts in the timer tick
                // and in on_display_rtMsg.
                if (value < 3 || value > 256)
                {
                    return;
                }
                this.m_iMediaDataMissThresh = value;
            }
        }

        /// <summary>
        /// 是否正在播放
        /// </summary>
        public bool bIsPlaying
        {
            get
            {
                // Both paused (2) and stopped (0) report false.
                return this.m_iState == 1;
            }
        }

        // 初始化标志
        private bool m_bPlayerCoreInit = false;

        // 播放器内核
        private MediaCore_Player m_playerCore = null;

        // 多媒体参数(视频、音频)
        private MediaArgs m_mediaArgs = null;

        // 是否读取到EOF
        private volatile bool m_bMediaEOF = false;

        /// <summary>
        /// 获取多媒体文件的时长
        /// </summary>
        public volatile int m_duration = 0;


        #region 视频显示相关/pcm 音频回调播放接口

        // 视频显示初始化标志(YUV数据流)，当显示初始化时进行视频播放相关资源的申请
        // 显示初始化必须在播放器内核初始化-之后进行
        private volatile bool m_bVideoDisplayInit = false;

        // YUV帧缓冲
        private IntPtr m_ptrYUV = IntPtr.Zero;

        // 托管缓冲
        private Byte[] m_buffOfYUV = null;

        // 帧大小
        private int m_buffsizeOfYUV = 0;

        // 一帧YUV数据的持续时间(ms)
        private double m_durtimeOfPerVideo = 0.0;

        // 视频帧中的显示时间
        private TimeSpan m_durtimeOfVideoPlay = new TimeSpan(0);

        // 视频播放开始时间
        private DateTime m_starttimeOfVideoPlay = DateTime.MinValue;

        // 读取视频缓冲失败次数
        private int m_iVideoMissCount = 0;

        // 是否正在显示数据缓冲提示
        private bool m_bShowBufferText = false;



        // 声音显示初始化标志(PCM数据流)
        private volatile bool m_bAudioDisplayInit = false;

        // 音频播放是否成功
        private volatile bool m_bAudioCanPlay = true;

        // 声音播放器
        private IntPtr m_ptrAudioPlayer = IntPtr.Zero;

        // 回调接口
        private MediaAPI_AudioPlayII.PtrFunc_FillPCMData m_callback_FillPCM = null;
        
        /// <summary>
        /// Output format shared by the core and the audio device. Created in InitializePlayer and
        /// updated in place by on_audioDisplay_init with the stream's channel layout and bitrate.
        /// </summary>
        private AudioArgs m_audioPlayerArgs = null;

        // 帧缓冲
        private Byte[] m_buffOfPCM = null; 

        /// <summary>
        /// Byte size of one decoded PCM frame, taken from frame_bitsize; zero while audio is not
        /// initialised.
        /// </summary>
        private int m_buffsizeOfPCM = 0;

        // 一帧PCM数据的持续时间(ms)
        private double m_durtimeOfPerAudio = 0.0;

        // 声音帧中的显示时间
        private TimeSpan m_durtimeOfAudioPlay = new TimeSpan(0);

        /// <summary>
        /// Consecutive PCM callback reads that returned less than a full frame; a full read resets
        /// it.
        /// </summary>
        private int m_iAudioMissCount = 0;        

        #endregion

        #region 播放器运行环境

        /// <summary>
        /// 媒体控件的播放状态：0-stop，1-play,2-pause
        /// </summary>
        private volatile int m_iState = 0;

        // 是否为网络媒体：是否正在Telnet数据源
        private volatile bool m_bOnTelnetRequire = false;

        /// <summary>
        /// Starts at a value outside the named URL types. Each SetMediaURL method sets it together
        /// with m_mediaUrl.
        /// </summary>
        private eURLType m_mediaUrlType = (eURLType)(-1);

        /// <summary>
        /// An empty URL blocks SetPlayState(1) and suppresses the URL text in the bottom band.
        /// </summary>
        private string m_mediaUrl = string.Empty;
        #endregion

        #region 多媒体控件显示相关
        /// <summary>
        /// 后台消息
        /// </summary>
        protected string m_strBGText = "BIMS-媒体播放器";

        /// <summary>
        /// Telnet等待消息
        /// </summary>
        protected string m_strTelnetRequire = "连接服务器...";

        /// <summary>
        /// 字幕信息(嵌入字符)
        /// </summary>
        protected string m_strSubInfo = string.Empty;

        /// <summary>
        /// 暂停消息
        /// </summary>
        protected string m_strPause = "暂停";

        /// <summary>
        /// yuv帧数据丢弃消息
        /// </summary>
        protected string m_strMissYUVMessage = "视频信号中断";

        /// <summary>
        /// 实时消息
        /// </summary>
        protected string m_strRealtimeMsg = string.Empty;

        /// <summary>
        /// 实时消息的出现时间
        /// </summary>
        protected DateTime m_rtMsgCreateTime = DateTime.MinValue;

        /// <summary>
        /// 实时消息显示的持续时间（单位：ms）
        /// </summary>
        protected int m_irtMsgDisplayMSeconds = 2000;

        /// <summary>
        /// 多媒体数据帧丢失的阈值阈值
        /// </summary>
        protected int m_iMediaDataMissThresh = 50;

        /// <summary>
        /// 媒体文件缓冲目录
        /// </summary>
        protected string m_strCachePath = string.Empty;
        #endregion

        #region 多媒体控件显示
        // 界面分区权重比(1:1:Rate)
        protected int m_iUpPro = 1;

        /// <summary>
        /// With the 1:1:6 weights and a height of 288, divide_views gives the top band 36 pixels,
        /// the bottom band 36 and the display band 216.
        /// </summary>
        protected int m_iBottomPro = 1;

        protected int m_iDisplayPro = 6;

        /// <summary>
        /// 静音标志
        /// </summary>
        protected bool m_bSilence = false;
        #endregion

        /// <summary>
        /// 全屏副本
        /// </summary>
        private ushort fullScreen = 0;

        /// <summary>
        /// Layout saved on entering full screen and restored by the next double-click.
        /// </summary>
        private DockStyle normDock;
        private Point normLocation;
        private Size normSize;
        /// <summary>
        /// Native handle of the original parent, used to reattach the control when leaving full
        /// screen; zero if it had no parent.
        /// </summary>
        private IntPtr normParent;

        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread; m_lockObj serialises the tick
        /// with on_callback_fillPcmData, since both read the play state and advance the shared play
        /// timelines.
        /// </summary>
        private System.Windows.Forms.Timer timer_videoDisplay;

        private System.ComponentModel.IContainer components = null;

        // 同步锁对象
        private static readonly Object m_lockObj = new Object();         


        /// <summary>
        /// Recomputes the bands; ResizeRedraw then repaints with the new rectangles.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.divide_views();
        }

        /// <summary>
        /// Layers are drawn in order, so the real-time message and its gray overlay, drawn last,
        /// sit on top of the video frame.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            pe.Graphics.Clear(Color.Black);

            // 在文本区绘制当前播放URL
            on_display_url(pe.Graphics);

            // 在字幕区绘制字幕信息
            on_display_SubInfo(pe.Graphics);
            
            // 播放期间，必绘制视频，否则绘制提示消息
            on_display_yuv(pe.Graphics);

            // 在正中间绘制消息
            on_display_rtMsg(pe.Graphics);
        }
        #region 媒体播放器控制接口
        /// <summary>
        /// 初始化播放器
        /// </summary>
        public int InitializePlayer()
        {
            // Once InitCore has succeeded, later calls return 0 without creating anything again.
            if (m_bPlayerCoreInit)
            {
                return 0;
            }
            //////////////////////////////////////////////////////////////////////////
            // 0-创建音频播放器(双缓冲SDK)
            this.m_ptrAudioPlayer = MediaAPI_AudioPlayII.CreateAudioPlayerII();

            // Kept in a field because the native player calls it for as long as it runs, and a
            // delegate handed to native code must stay referenced so it is not collected.
            this.m_callback_FillPCM = new MediaAPI_AudioPlayII.PtrFunc_FillPCMData(on_callback_fillPcmData);

            // Default output format. on_audioDisplay_init later keeps its sample format, sample
            // rate and codec, but takes the channel layout and bitrate from the stream.
            this.m_audioPlayerArgs = new AudioArgs(1,
                                                    16000,
                                                    4,
                                                    64000,
                                                    86016);
            // Translates the AudioArgs into the device parameter struct passed later to
            // StartAudioPlayerII.
            this.m_audioPlayParam.format_samples = MediaAPI_Common.AudioFormatFFmpeg2Play(this.m_audioPlayerArgs.sample_format);
            this.m_audioPlayParam.frame_samples = MediaHelper.GetFrameSizeOfAudio(this.m_audioPlayerArgs.codec_id);
            this.m_audioPlayParam.nb_channel = this.m_audioPlayerArgs.nb_channels;
            this.m_audioPlayParam.rate_samples = this.m_audioPlayerArgs.sample_rate;

            //////////////////////////////////////////////////////////////////////////            
            this.m_mediaArgs = new MediaArgs();

            // 1-创建“播放器内核”
            this.m_playerCore = new MediaCore_Player(true, true);
            // The core receives this same AudioArgs object, so the in-place update in
            // on_audioDisplay_init is visible to it as well.
            this.m_playerCore.AudioDecodeParam = m_audioPlayerArgs;
            // Errors, stream parameters and EOF all arrive through this handler. Its callees check
            // InvokeRequired, so it may be raised on any thread.
            this.m_playerCore.hEvent_GetMediaData += new PtrFunc_MediaData(m_playerCore_hEvent_GetMediaData);

            // 0 means success; any other code is returned to the caller unchanged, and the flag
            // stays false.
            int iRelt = this.m_playerCore.InitCore();
            if (0 == iRelt)
            { // 2-播放初始化成功
                this.m_bPlayerCoreInit = true;
            }

            return iRelt;
        }        

        /// <summary>
        /// 设置媒体URL-本地
        /// </summary>
        /// <param name="url"></param>
        public int SetMediaURL_Local(string url)
        {
            // URLs can only change while stopped; a paused player counts as busy.
            if (0 != this.m_iState)
            {
                pushRealTimeMessage("设置多媒体资源失败：控件忙");
                return -1;
            }
            // Only local sources are checked for existence; network URLs are accepted as given and
            // fail later through core events.
            if (!File.Exists(url))
            {
                pushRealTimeMessage("设置多媒体资源失败：资源不存在");
                return -1;
            }

            // Only the type and string are stored here; nothing is opened until SetPlayState(1).
            this.m_mediaUrlType = eURLType.URL_Local;
            this.m_mediaUrl = url;

            // 刷新文本区域
            this.Invalidate(this.m_rtBottom);

            return 0;
        }

        /// <summary>
        /// 设置媒体URL-BIMSNet
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public int SetMediaURL_BIMSNet(string url)
        {
            if (0 != this.m_iState)
            {
                pushRealTimeMessage("设置多媒体资源失败：控件忙");
                return -1;
            }

            this.m_mediaUrlType = eURLType.URL_BIMSNet;
            this.m_mediaUrl = url;

            // 刷新文本区域
            this.Invalidate(this.m_rtBottom);

            return 0;

        }

        /// <summary>
        /// 设置媒体URL-RTSP
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public int SetMediaURL_RTSP(string url)
        {
            if (0 != this.m_iState)
            {
                pushRealTimeMessage("设置多媒体资源失败：控件忙");
                return -1;
            }

            this.m_mediaUrlType = eURLType.URL_RTSP;
            this.m_mediaUrl = url;

            // 刷新文本区域
            this.Invalidate(this.m_rtBottom);

            return 0;

        }

        /// <summary>
        /// 设置播放器状态
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public int SetPlayState(int state)
        {
            // Any state request clears the buffering flag, so a later shown frame will not wipe
            // whatever message is current.
            this.m_bShowBufferText = false;

            // 停止
            if (0 == state)
            {
                // Needs m_playerCore from InitializePlayer. The stop is sent to the core even when
                // already stopped, and local teardown happens only if the core returns 0.
                int iRelt = this.m_playerCore.StopPlay();
                if (0 == iRelt)
                {
                    // 停止声音显示
                    this.on_audioDisplay_fini();

                    // 停止视频显示
                    this.on_videoDisplay_fini();

                    // Displays are torn down before the state becomes 0; on_display_rtMsg then
                    // shows the background text.
                    this.m_iState = 0;
                    this.Invalidate(this.m_rtDisplay);
                    this.mVideoFrameIndex = 0;

                    return 0;
                }
                else
                {
                    pushRealTimeMessage(string.Format("停止播放失败：播放器内核返回{0}", iRelt));
                    return -1;
                }
            }

            // 播放
            if (1 == state)
            {
                // The frame counter is reset before the state check, so even a rejected start
                // zeroes it.
                this.mVideoFrameIndex = 0;

                // 开始
                if (0 != this.m_iState)
                {
                    pushRealTimeMessage(string.Format("开始播放失败：当前状态为{0}", m_iState));
                    return -1;
                }
                if (string.IsNullOrEmpty(this.m_mediaUrl))
                {
                    pushRealTimeMessage("开始播放失败：未设置播放源");
                    return -1;
                }

                // 初始化
                this.m_bMediaEOF = false;
                int iRelt = 0;
                // Playback starts through the core method for the chosen source type; a nonzero
                // result from any of them fails the start.
                switch (this.m_mediaUrlType)
                {
                    case eURLType.URL_Local:
                        iRelt = this.m_playerCore.StartLocalPlay(this.m_mediaUrl, true);
                        // A local file's duration is known right away; for other sources
                        // m_duration is set later from the stream-parameter event.
                        this.m_duration = this.m_playerCore.m_duration;
                        break;
                    case eURLType.URL_BIMSNet:
                        // While true, the display band shows the connecting text; the first event
                        // of any kind from the core clears it.
                        this.m_bOnTelnetRequire = true;
                        iRelt = this.m_playerCore.StartBIMSNetPlay(this.m_mediaUrl);
                        if (0 != iRelt)
                        {
                            this.m_bOnTelnetRequire = false;
                        }
                        else
                        {
                            // Repaints so on_display_rtMsg can show the connecting text at once.
                            Invalidate(this.m_rtDisplay);
                        }
                        break;
                    case eURLType.URL_RTSP:
                        iRelt = this.m_playerCore.StartRTSPPlay(this.m_mediaUrl);
                        break;
                }
                if (0 == iRelt)
                {
                    // The state becomes 1 as soon as the core accepts the start; stream parameters
                    // and display setup arrive later through the event handler.
                    this.m_iState = 1;
                    return 0;
                }
                else
                {
                    pushRealTimeMessage(string.Format("播放失败：错误码{0}", iRelt));
                    return -1;
                }
            }

            // 暂停
            if (2 == state)
            {
                // 暂停-播放切换
                if (2 == this.m_iState)
                {
                    // Pausing only toggles this field; the core is not told. The tick and the PCM
                    // callback simply stop pulling frames while the state is 2.
                    this.m_iState = 1;
                }
                else if (1 == this.m_iState)
                {
                    this.m_iState = 2;
                }
                else
                {
                    pushRealTimeMessage(string.Format("暂停播放失败：当前状态为{0}", m_iState));
                    return -1;
                }

                return 0;
            }
            // Only 0, 1 and 2 are defined; anything else only posts a message.
            pushRealTimeMessage(string.Format("设置播放状态失败：未定义的参数值{0}", state));
            return -1;
        }
        #endregion        
        
        private void m_playerCore_hEvent_GetMediaData(int data_type, int data_size, Byte[] data, object data_param)
        {
            // 非网路播放模式时，Telnet请求结束事件不会发生，故需要在位置进行判断
            if (this.m_bOnTelnetRequire)
            {
                // Any event ends the connecting phase, because a network source sends no separate
                // end-of-connection event.
                this.m_bOnTelnetRequire = false;
            }

            // 事件处理
            switch (data_type)
            {
                // 无效资源
                case 0x10000001:
                    {
                        // Each error code stops playback first and posts its message second, so
                        // the error text is what stays visible.
                        SetPlayState(0);
                        pushRealTimeMessage("播放失败：无效资源");
                        break;
                    }

                // 网络连接错误
                case 0x10000010:
                    {
                        SetPlayState(0);
                        pushRealTimeMessage("播放失败：网络连接错误");
                        break;
                    }

                // 未识别的多媒体路径格式
                case 0x10000020:
                    {
                        SetPlayState(0);
                        pushRealTimeMessage("播放失败：未识别的多媒体路径格式");
                        break;
                    }

                // 1-------EventType_MediaArgs
                case 1:
                    {
                        // Copied into the control's own MediaArgs, which the timer, the painting
                        // code and GetSnapShot read later.
                        this.m_mediaArgs.CopyArgs((MediaArgs)data_param);
                        // （1）-------音频信息
                        if (2 == (this.m_mediaArgs.flag_res & 2))
                        {
                            // flag_res bit value 2 marks audio parameters and bit value 1 video
                            // parameters; audio is set up before video, which starts the display
                            // timer.
                            AudioArgs pParam = this.m_mediaArgs.param_audio;
                            // a-初始化音频显示
                            this.on_audioDisplay_init(pParam);
                        }

                        // （2）-------视频信息
                        if (1 == (this.m_mediaArgs.flag_res & 1))
                        {
                            // pParam.duration is divided by 1,000,000 and rounded to whole units;
                            // for example 12,600,000 gives 13.
                            VideoArgs pParam = this.m_mediaArgs.param_video;
                            // 媒体文件的时长
                            this.m_duration = (int)Math.Round(pParam.duration / 1000000.0, 0);
                            // a-初始化视频显示
                            this.on_videoDisplay_init(pParam);
                        }

                        break;
                    }

                // 0x11-------EventType_MediaData_Audio
                case 0x11:
                    {                        
                        // Data events are not used here; frames are pulled from the core's caches
                        // by the PCM callback and the video timer.
                        break;
                    }

                // 0x21-------EventType_MediaData_Video
                case 0x21:
                    {                        
                        // Same as audio: video frames are read from the core cache in
                        // timer_videoDisplay_Tick, not taken from this event.
                        break;
                    }
                // 255----------EOF
                case 255:
                    {
                        // EOF only raises a flag; playback ends when the timer later sees enough
                        // consecutive missed reads.
                        m_bMediaEOF = true;
                    }
                    break;

                // 未知事件
                default:
                    {
                        // Unknown event codes only post a warning and leave playback running.
                        this.pushRealTimeMessage("警告：接收到未知类型的多媒体数据");
                    }
                    break;
            }
        }

        #region 视频显示资源生命周期(初始化、视频帧显示、停止)
        /// <summary>
        /// 视频资源初始化
        /// </summary>
        /// <param name="param"></param>
        private void on_videoDisplay_init(VideoArgs param)
        {
            // A second init without on_videoDisplay_fini is ignored with a trace warning, and the
            // buffers from the first init stay.
            if (m_bVideoDisplayInit)
            {
                Trace.TraceWarning("MediaCTL_Player：on_videoDisplay_init()已返回(m_bVideoDisplayInit=true)。");

                return;
            }
            // 申请YUV帧缓冲
            this.m_buffsizeOfYUV = param.width * param.height * 3 / 2;
            // width * height * 3 / 2 bytes per frame; 352 by 288 gives 101,376 * 3 / 2 = 152,064
            // bytes for the managed and unmanaged buffers alike.
            this.m_buffOfYUV = new byte[this.m_buffsizeOfYUV];

            // Frees any unmanaged buffer left over before allocating one of the new size.
            if (IntPtr.Zero != this.m_ptrYUV)
            {
                Marshal.FreeHGlobal(this.m_ptrYUV);
                this.m_ptrYUV = IntPtr.Zero;
            }
            // Unmanaged copy that on_display_yuv fills from the managed buffer and passes to the
            // native YUV-to-RGB conversion.
            this.m_ptrYUV = Marshal.AllocHGlobal(this.m_buffsizeOfYUV);

            // 视频统计信息
            this.m_iVideoMissCount = 0;

            // Milliseconds per video frame; 25 fps gives 40 ms. Used to advance the video timeline
            // and to size the catch-up skip.
            this.m_durtimeOfPerVideo = 1000.0 / param.frame_rate;
            this.m_durtimeOfVideoPlay = new TimeSpan(0);

            // 初始化标志
            this.m_bVideoDisplayInit = true;

            // MinValue marks playback as not yet started; whichever comes first of the timer tick
            // or the PCM callback stamps the real start time.
            this.m_starttimeOfVideoPlay = DateTime.MinValue;

            // Starts the render timer through the UI thread, since this runs from the core event.
            asyncSetVideoDisplayState(1);
        }

        /// <summary>
        /// Reverses on_videoDisplay_init; the flag makes a second call, such as from on_end after
        /// SetPlayState(0), return at once.
        /// </summary>
        private void on_videoDisplay_fini()
        {
            if (!m_bVideoDisplayInit)
            {
                return;
            }

            // 停止定时器
            asyncSetVideoDisplayState(0);

            // on_display_yuv checks this flag before touching the buffers, so it is cleared before
            // they are freed.
            this.m_bVideoDisplayInit = false;

            // 释放YUV帧缓冲
            if (IntPtr.Zero != this.m_ptrYUV)
            {
                Marshal.FreeHGlobal(this.m_ptrYUV);
                this.m_ptrYUV = IntPtr.Zero;
            }
            this.m_buffOfYUV = null;
            this.m_buffsizeOfYUV = 0;
            // Resetting the duration here also clears a local file's duration on every stop.
            this.m_duration = 0;

            // 清空视频缓冲
            this.m_playerCore.ClearVideoPlayCache();

            // 视频统计信息
            this.m_iVideoMissCount = 0;

            this.m_durtimeOfPerVideo = 0.0;
            this.m_durtimeOfVideoPlay = new TimeSpan(0);

            this.m_starttimeOfVideoPlay = DateTime.MinValue;
        }

        /// <summary>
        /// Lets update_view_async_enable re-invoke itself on the UI thread.
        /// </summary>
        private delegate void PtrFunc_UpdateView(Rectangle region);

        private void asyncSetVideoDisplayState(int state)
        {
            // The timer must be started and stopped on the UI thread; Invoke blocks the calling
            // thread until that is done.
            if (this.InvokeRequired)
            {
                PtrFunc_SetTimerState csFunc =
                    new PtrFunc_SetTimerState(
                        this.asyncSetVideoDisplayState);
                this.Invoke(csFunc, new object[] { state });
            }
            else
            {
                if (0 == state)
                {
                    timer_videoDisplay.Stop();
                }
                else
                {
                    // Integer division: 25 fps gives 40 ms and 30 fps gives 33 ms. Reads
                    // m_mediaArgs, which the event handler has copied before it calls
                    // on_videoDisplay_init.
                    timer_videoDisplay.Interval = 1000 / m_mediaArgs.param_video.frame_rate;
                    timer_videoDisplay.Start();
                }
            }
        }

        /// <summary>
        /// Lets asyncSetVideoDisplayState re-invoke itself on the UI thread.
        /// </summary>
        private delegate void PtrFunc_SetTimerState(int state);

        /// <summary>
        /// 获取当前播放序号
        /// </summary>
        public int mVideoFrameIndex { get;  private set; }

        /// <summary>
        /// 视频渲染
        /// </summary>
        private void timer_videoDisplay_Tick(object sender, EventArgs e)
        {
            // Shares m_lockObj with on_callback_fillPcmData, so state, start time and both
            // timelines change together.
            lock (m_lockObj)
            {
                // When paused or stopped, no frame is consumed; the display band is only repainted
                // so the paused or background text shows.
                if (1 != this.m_iState)
                {
                    // 更新“播放显示”为黑色背景
                    update_view_async_enable(m_rtDisplay);

                    return;
                }

                // 尽可能的缓存2s的数据
                if (m_starttimeOfVideoPlay == DateTime.MinValue)
                {
                    // The first playing tick stamps the start time unless the PCM callback already
                    // did.
                    m_starttimeOfVideoPlay = DateTime.Now;
                }
                // The difference is negative, hence Math.Abs; after 0.5 s the message reads 1.50
                // seconds left and no frame is read, so the cache can fill.
                double secs = m_starttimeOfVideoPlay.Subtract(DateTime.Now).TotalSeconds;
                if (Math.Abs(secs) < 2.0)
                {
                    pushRealTimeMessage(string.Format("数据缓冲中,剩余{0:N2}秒...", (2.0 - Math.Abs(secs))));
                    m_bShowBufferText = true;
                    return;
                }

                // 视频帧同步到音频
                int iSync = 0;
                // Video follows audio only while the audio device is running; otherwise iSync
                // stays 0 and the timer alone paces video.
                if (m_bAudioDisplayInit && m_bAudioCanPlay)
                {
                    // Example with 40 ms video and 64 ms audio frames: video 1000 ms and audio 880
                    // ms gives +120, so wait; audio 1200 ms gives -200, so read 5 frames to catch
                    // up; a difference within 64 ms reads one frame.
                    double secSync = (m_durtimeOfVideoPlay - m_durtimeOfAudioPlay).TotalMilliseconds;
                    if (secSync > m_durtimeOfPerAudio)
                    {
                        iSync = -1;
                    }
                    else if (secSync < -m_durtimeOfPerAudio)
                    {
                        iSync = (int)(-secSync / m_durtimeOfPerVideo);
                    }
                    else
                    {
                        iSync = 0;
                    }
                }

                bool bResult = false;
                if (0 == iSync)
                {
                    // A positive return means a full frame was copied into m_buffOfYUV; anything
                    // else is counted as a consecutive miss.
                    if (m_playerCore.ReadVideoFrameFromCache(m_buffOfYUV, m_buffsizeOfYUV) > 0)
                    {
                        m_iVideoMissCount = 0;
                        bResult = true;
                    }
                    else
                    {
                        m_iVideoMissCount++;
                    }

                    // The video timeline advances by one frame even on a miss. Milliseconds times
                    // 10,000 gives TimeSpan ticks, and the int cast truncates, so 33.33 ms adds 33
                    // ms.
                    m_durtimeOfVideoPlay += new TimeSpan((int)m_durtimeOfPerVideo * 10000L);
                }
                else if (iSync < 0)
                {// ”等待“音频追赶视频帧
                    // No frame is read and the timeline does not move, which lets the audio
                    // timeline catch up.
                    bResult = false;
                }
                else
                {
                    int temp = 1;
                    // Each read overwrites the same buffer, so only the last of the iSync frames
                    // is shown; the others are dropped.
                    for (int i = 0; i < iSync; i++)
                    {
                        temp = m_playerCore.ReadVideoFrameFromCache(m_buffOfYUV, m_buffsizeOfYUV);

                        m_durtimeOfVideoPlay += new TimeSpan((int)m_durtimeOfPerVideo * 10000L);

                        // The catch-up stops at the first empty read, and that miss is counted
                        // below.
                        if (temp <= 0)
                        {
                            break;
                        }
                    }

                    if (temp > 0)
                    {
                        m_iVideoMissCount = 0;
                        bResult = true;
                    }
                    else
                    {
                        m_iVideoMissCount++;
                        bResult = false;
                    }
                }

                // Only a successful read triggers a repaint; after a miss the band is not
                // invalidated by the tick.
                if (bResult)
                {
                    if (m_bShowBufferText)
                    {
                        // The first frame shown after buffering clears the buffering message.
                        pushRealTimeMessage(null);
                    }
                    m_bShowBufferText = false;
                    // 刷新yuv显示区域
                    update_view_async_enable(this.m_rtDisplay);
                }
            }

            // Checked outside the lock. After EOF, playback ends once video misses reach the
            // threshold and, if audio is playing, audio misses too; at the default 50 and 40 ms
            // ticks that is about 2 s of empty reads.
            if (m_bMediaEOF)
            {
                if (m_iVideoMissCount >= m_iMediaDataMissThresh)
                {
                    if (!(m_bAudioDisplayInit && m_bAudioCanPlay))
                    {
                        on_end();
                    }
                    else
                    {
                        if (m_iAudioMissCount >= m_iMediaDataMissThresh)
                        {
                            on_end();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 播放结束动作
        /// </summary>
        private void on_end()
        {
            // 停止播放
            SetPlayState(0);

            // 停止视频显示
            on_videoDisplay_fini();

            // 停止音频播放
            on_audioDisplay_fini();

            // 更新播放状态
            this.m_bMediaEOF = false;

            // 更新显示
            update_view_async_enable(this.m_rtDisplay);
        }
        #endregion

        #region 音频播放器生命周期(初始化、播放、停止)
        /// <summary>
        /// 初始化音频播放
        /// </summary>
        /// <param name="param_in"></param>
        private void on_audioDisplay_init(AudioArgs param_in)
        {
            // A second init is ignored with a trace warning, like the video path.
            if (m_bAudioDisplayInit)
            {
                Trace.TraceWarning("MediaCTL_Player：on_audioDisplay_init()已返回(m_bAudioDisplayInit=true)。");

                return;
            }
            // 采样率&通道
            m_audioPlayerArgs.SetArgs(m_audioPlayerArgs.sample_format,
                                    m_audioPlayerArgs.sample_rate,
                                    param_in.channel_layout,
                                    param_in.bitrate,
                                    m_audioPlayerArgs.codec_id);
            // The device rate stays the configured one; only the channel count follows the stream,
            // through the channel layout just applied.
            this.m_audioPlayParam.rate_samples = m_audioPlayerArgs.sample_rate;
            this.m_audioPlayParam.nb_channel = m_audioPlayerArgs.nb_channels;

            // 解码帧缓冲
            m_buffsizeOfPCM = m_audioPlayerArgs.frame_bitsize;
            // One managed buffer of one frame's bytes, reused by every callback.
            m_buffOfPCM = new byte[m_buffsizeOfPCM];

            // Resets the miss count for the new stream.
            m_iAudioMissCount = 0;

            // 每播放一帧音频所需要的时间
            this.m_durtimeOfPerAudio = (1000.0 * m_audioPlayerArgs.frame_size) / m_audioPlayerArgs.sample_rate;
            // m_durtimeOfPerAudio is 1000 × frame_size / sample_rate ms; for example 1024 samples
            // at 16000 Hz give 64 ms. The audio timeline restarts from zero.
            this.m_durtimeOfAudioPlay = new TimeSpan(0);

            this.m_bAudioDisplayInit = true;
            // If the device fails to start, m_bAudioCanPlay stays false; the video tick then
            // ignores audio for sync, and EOF handling counts video misses only.
            this.m_bAudioCanPlay = (0 == MediaAPI_AudioPlayII.StartAudioPlayerII(m_ptrAudioPlayer, m_audioPlayParam, m_callback_FillPCM, IntPtr.Zero));

            if (!m_bAudioCanPlay)
            {
                Trace.TraceInformation("开始音频播放失败！");
            }
        }

        private void on_audioDisplay_fini()
        {
            if (!m_bAudioDisplayInit)
            {
                return;
            }

            // Clearing the flag first makes a second call return at once.
            this.m_bAudioDisplayInit = false;

            // 一，停止音频设备
            MediaAPI_AudioPlayII.StopAudioPlayerII(m_ptrAudioPlayer);

            // 二，清除缓存
            this.m_playerCore.ClearAudioPlayCache();

            // Buffers and counters return to their stopped values so the next stream starts fresh.
            this.m_buffsizeOfPCM = 0;
            this.m_buffOfPCM = null;
            this.m_iAudioMissCount = 0;

            this.m_durtimeOfPerAudio = 0.0;
            this.m_durtimeOfAudioPlay = new TimeSpan(0);

            // Reset to true so the next stream's init decides again.
            this.m_bAudioCanPlay = true;
        }

        /// <summary>
        /// Called by the native audio player to fill pcm_buff. frame_size comes in as the requested
        /// byte count and goes out as the bytes written; 0 means nothing.
        /// </summary>
        private void on_callback_fillPcmData(IntPtr pcm_buff, int buff_size, ref int frame_size, IntPtr user_data)
        {
            lock (m_lockObj)
            {
                // While paused or stopped, silence is returned by writing no bytes.
                if (1 != this.m_iState)
                {
                    frame_size = 0;
                    return;
                }

                int iSync = 0;
                // Audio is held back only when there is video: during its first second, or when
                // audio is ahead of video by more than one video frame.
                if (m_bVideoDisplayInit)
                {
                    if (m_starttimeOfVideoPlay == DateTime.MinValue)
                    {
                        // The callback may be the first to stamp the start time, which also starts
                        // the tick's 2 s buffering window.
                        m_starttimeOfVideoPlay = DateTime.Now;
                        iSync = -1;
                    }
                    else if (DateTime.Now.Subtract(m_starttimeOfVideoPlay).TotalSeconds < 1)
                    {
                        // Still within the first second after the start stamp, so no audio is
                        // written yet.
                        iSync = -1;
                    }
                    else
                    {
                        // Example: audio timeline 1000 ms, video 940 ms, 40 ms video frames; 60 >
                        // 40, so this callback writes nothing.
                        double secSync = (m_durtimeOfAudioPlay - m_durtimeOfVideoPlay).TotalMilliseconds;
                        if (secSync > m_durtimeOfPerVideo)
                        {
                            iSync = -1;
                        }
                        else
                        {
                            iSync = 0;
                        }
                    }
                }

                if (0 == iSync)
                {
                    // Reads at most frame_size bytes into the managed buffer; a short read counts
                    // as a miss.
                    int iPCMLen = m_playerCore.ReadAudioFrameFromCache(m_buffOfPCM, frame_size);
                    // Only a full frame is sent; a partial read writes nothing and increments the
                    // miss count.
                    if (iPCMLen == frame_size)
                    {
                        // 静音：帧照常取出(保持音视频同步)，向设备输出静音数据
                        if (m_bSilence)
                        {
                            // The frame is still taken from the cache so the audio timeline keeps
                            // moving while muted.
                            Array.Clear(m_buffOfPCM, 0, frame_size);
                        }
                        Marshal.Copy(m_buffOfPCM, 0, pcm_buff, frame_size);
                        m_iAudioMissCount = 0;
                    }
                    else
                    {
                        frame_size = 0;

                        // 统计音频帧丢失计数
                        m_iAudioMissCount++;
                    }

                    // The audio timeline advances on misses as well as on full frames, with the
                    // same truncating millisecond-to-tick conversion as video.
                    m_durtimeOfAudioPlay += new TimeSpan((int)m_durtimeOfPerAudio * 10000L);
                }
                else
                {
                    // Held back for sync: nothing is written and the timeline does not move.
                    frame_size = 0;
                }
            }
        }
        #endregion

        #region 控件原始绘制区域分割区(上、下)

        /// <summary>
        /// 实时消息
        /// </summary>
        /// <param name="msg"></param>
        delegate void PtrFunc_PushRealTimeMessage(string msg);

        /// <summary>
        /// Null or empty clears the current message. Each call restarts the expiry timer and
        /// repaints the display band; from another thread, Invoke blocks until the UI thread has
        /// run it.
        /// </summary>
        protected void pushRealTimeMessage(string msg)
        {
            if (this.InvokeRequired)
            {
                PtrFunc_PushRealTimeMessage csFunc =
                    new PtrFunc_PushRealTimeMessage(this.pushRealTimeMessage);
                this.Invoke(csFunc, new object[] { msg });
                return;
            }

            m_strRealtimeMsg = msg;
            m_rtMsgCreateTime = DateTime.Now;
            Invalidate(this.m_rtDisplay);
        }

        /// <summary>
        /// 划分显示区域
        /// </summary>
        private void divide_views()
        {
            // 确保播放区域至少大于区域总高度的1/6
            if (this.m_iDisplayPro < 2 * (this.m_iUpPro + this.m_iBottomPro))
            {
                // Raises the display weight to at least twice the other two combined; weights 1,
                // 1, 2 become 1, 1, 4, so the display band gets two thirds of the height.
                this.m_iDisplayPro = 2 * (this.m_iUpPro + this.m_iBottomPro);
            }

            int sum = this.m_iUpPro + this.m_iBottomPro + this.m_iDisplayPro;
            // With a zero sum, the display band covers the whole control and the top and bottom
            // bands take six eighths of the height each.
            if (0 == sum)
            {
                //　1-分区失败
                int h = (int)(this.Height * 6 / 8.0);
                this.m_rtDisplay = new Rectangle(0, 0, this.Width, this.Height);
                this.m_rtUp = new Rectangle(0, 0, this.Width, h);
                this.m_rtBottom = new Rectangle(0, this.Height - h, this.Width, h);
            }
            else
            {
                // 2-分区成功
                int upHeight = (this.m_iUpPro * this.Height) / sum;

                // Integer division: a height of 290 with weights 1, 1, 6 gives 36 and 36, and the
                // display band takes the remaining 218, so rounding leftovers go to it.
                int bottomHeight = (this.m_iBottomPro * this.Height) / sum;

                int displayHeight = this.Height - upHeight - bottomHeight;


                this.m_rtDisplay = new Rectangle(0, upHeight, this.Width, displayHeight);
                this.m_rtUp = new Rectangle(0, 0, this.Width, upHeight);
                this.m_rtBottom = new Rectangle(0, this.Height - bottomHeight, this.Width, bottomHeight);
            }
        }

        /// <summary>
        /// 异步刷新文本
        /// </summary>
        /// <param name="region"></param>
        protected void update_view_async_enable(Rectangle region)
        {
            // Lets threads other than the UI thread request a repaint of one band; Invoke blocks
            // until it has run.
            if (this.InvokeRequired)
            {
                PtrFunc_UpdateView csUpFunc =
                    new PtrFunc_UpdateView(this.update_view_async_enable);
                this.Invoke(csUpFunc, new object[] { region });
            }
            else
            {
                this.Invalidate(region);
            }
        }
        #endregion

        #region 视频绘制接口(YUV)

        protected bool on_display_yuv(Graphics _gh)
        {
            // Returns false without drawing while stopped or before video is initialised, so a
            // paused player still redraws its last frame.
            if (0 == m_iState || !m_bVideoDisplayInit)
            {
                return false;
            }

            int iWidth = m_mediaArgs.param_video.width;
            int iHeight = m_mediaArgs.param_video.height;

            // A new 24-bit bitmap of the video size is created and disposed on each paint.
            using (Bitmap bitmap = new Bitmap(iWidth, iHeight, PixelFormat.Format24bppRgb))
            {
                // 2-yuv-rgb
                Marshal.Copy(m_buffOfYUV, 0, m_ptrYUV, m_buffsizeOfYUV);

                // Locks the bitmap so the native conversion can write RGB pixels straight into its
                // memory at Scan0.
                BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                                ImageLockMode.ReadWrite, bitmap.PixelFormat);

                MediaAPI_FFmpeg.YUV2RGB24_FFmpeg(m_ptrYUV, bmpData.Scan0, iWidth, iHeight);

                bitmap.UnlockBits(bmpData);

                // The frame is stretched to fill the display band, without keeping its aspect
                // ratio. mVideoFrameIndex then counts frames painted, not frames decoded.
                _gh.DrawImage(bitmap,
                                    m_rtDisplay,
                                    new Rectangle(0, 0, iWidth, iHeight),
                                    GraphicsUnit.Pixel);

                // 当前序号
                this.mVideoFrameIndex++;
            }
            return true;
        }

        public Byte[] GetSnapShot()
        {
            // Converts whatever is in the managed YUV buffer; it needs video to be initialised for
            // the buffer and dimensions to exist.
            return BitmapHelper.YuvToBitmapData(m_buffOfYUV, m_mediaArgs.param_video.width, m_mediaArgs.param_video.height);
        }

        #endregion

        #region 文本绘制接口(上中下)
        /// <summary>
        /// 字幕
        /// </summary>
        /// <param name="_gh"></param>
        protected void on_display_SubInfo(Graphics _gh)
        {
            // Subtitle text is drawn at the bottom edge of the top band, aligned left.
            if (string.IsNullOrEmpty(m_strSubInfo))
            {
                return;
            }

            using (Font textFont = new Font("Courier New", 12, FontStyle.Regular))
            using (StringFormat format = new StringFormat())
            {
                // 在上部区域底端绘制文本
                // ->左对齐
                format.Alignment = StringAlignment.Near;
                format.LineAlignment = StringAlignment.Far;

                _gh.DrawString(m_strSubInfo,
                                textFont,
                                Brushes.White,
                                this.m_rtUp,
                                format);
            }
        }

        /// <summary>
        /// 实时消息
        /// </summary>
        /// <param name="_gh"></param>
        protected void on_display_rtMsg(Graphics _gh)
        {
            string text = string.Empty;

            // 判断消息是否过期
            if (!string.IsNullOrEmpty(m_strRealtimeMsg))
            {
                // Expiry is checked only while painting, so an expired message disappears at the
                // next repaint, not at the exact deadline.
                if (DateTime.Now.Subtract(m_rtMsgCreateTime).TotalMilliseconds >= m_irtMsgDisplayMSeconds)
                {
                    m_strRealtimeMsg = string.Empty;
                }
            }

            // 2-绘制后台消息
            text = m_strRealtimeMsg;
            if (string.IsNullOrEmpty(text))
            {
                // Without a live message, the text depends on the state: background text when
                // stopped, connecting or signal-lost text while playing, pause text when paused.
                switch (m_iState)
                {
                    case 0:
                        {
                            text = this.m_strBGText;
                        }
                        break;
                    case 1:
                        {
                            if (this.m_bOnTelnetRequire)
                            {
                                text = this.m_strTelnetRequire;
                            }
                            else if (this.m_iVideoMissCount >= m_iMediaDataMissThresh)
                            {
                                // Shown once consecutive video misses reach the threshold, and
                                // stays until a frame is read again.
                                text = this.m_strMissYUVMessage;
                            }
                        }
                        break;
                    case 2:
                        {
                            text = this.m_strPause;
                        }
                        break;
                    default:
                        {
                            text = string.Empty;
                        }
                        break;
                }
            }


            // 3-媒体播放提示消息
            if (!string.IsNullOrEmpty(text))
            {
                // The font scales with the control relative to 352 by 288, weighted two thirds
                // width and one third height; at 704 by 576 the rate is 2, so 32 points.
                float _widthRate = (this.Width * 1.0f) / 352;
                float _heightRate = (this.Height * 1.0f) / 288;
                float fRate = 0.67f * _widthRate + 0.33f * _heightRate;
                using (Font textFont = new Font("Courier New", 16 * fRate, FontStyle.Regular))
                using (StringFormat format = new StringFormat())
                {
                    // 在播放区绘制状态标志
                    // ->居中
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;

                    // Over initialised video, a gray overlay with alpha 125 dims the frame before
                    // the centred text is drawn.
                    if (m_iState != 0 && this.m_bVideoDisplayInit)
                    {
                        // Fill Rect
                        using (SolidBrush sbrush = new SolidBrush(Color.FromArgb(125, Color.Gray)))
                        {
                            _gh.FillRectangle(sbrush, m_rtDisplay);
                        }
                    }

                    _gh.DrawString(text,
                                    textFont,
                                    Brushes.White,
                                    this.m_rtDisplay,
                                    format);
                }
            }
        }

        /// <summary>
        /// 当前播放URL
        /// </summary>
        /// <param name="_gh"></param>
        protected void on_display_url(Graphics _gh)
        {
            // The URL is drawn centred at the bottom of the bottom band, only once one is set.
            if (string.IsNullOrEmpty(this.m_mediaUrl))
            {
                return;
            }

            using (Font textFont = new Font("Courier New", 10, FontStyle.Regular))
            using (StringFormat format = new StringFormat())
            {
                // 在”多媒体播放器绘制区最底部绘制文本“
                // ->底端居中对齐
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Far;

                _gh.DrawString(this.m_mediaUrl,
                                textFont,
                                Brushes.White,
                                this.m_rtBottom,
                                format);
            }
        }
        #endregion

        #region 右键菜单操作
        /// <summary>
        /// 全屏显示 OR 还原
        /// </summary>  
        /// <param name="e"></param>  
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // 显示及焦点区域
            this.Focus();

            // fullScreen toggles between 0 and 1; the first double-click saves the layout and
            // enlarges the control, and the next one restores it.
            if (fullScreen == 0)
            {
                normDock = this.Dock;
                normLocation = this.Location;
                normSize = this.Size;

                if (null != this.Parent)
                    normParent = this.Parent.Handle;
                else
                    normParent = IntPtr.Zero;

                this.Dock = DockStyle.None;
                this.Left = this.Top = 0;
                this.Width = Screen.PrimaryScreen.Bounds.Width;
                // Width comes from the primary screen's full bounds, height from its working area.
                this.Height = Screen.PrimaryScreen.WorkingArea.Height;
                // Passes a zero parent handle, detaching the control from its original parent
                // window while it is full screen.
                WinBaseHelper.SetParent(this.Handle, IntPtr.Zero);
                fullScreen = 1;
            }
            else
            {
                // Reattaches only if there was a parent when full screen began.
                if (normParent != IntPtr.Zero)
                    WinBaseHelper.SetParent(this.Handle, normParent);

                this.Dock = normDock;
                this.Left = normLocation.X;
                this.Top = normLocation.Y;
                this.Width = normSize.Width;
                this.Height = normSize.Height;
                fullScreen = 0;
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            // SetPlayState(0) stops the core and tears down the audio and video displays before
            // the native audio player is destroyed.
            if (disposing && (m_playerCore != null))
            {
                // 停止播放(结束解码、停止音频设备、释放YUV帧缓冲)，释放音频播放器
                SetPlayState(0);
                // The handle is zeroed after destroy so it is not used again.
                MediaAPI_AudioPlayII.DestroyAudioPlayerII(this.m_ptrAudioPlayer);
                this.m_ptrAudioPlayer = IntPtr.Zero;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer_videoDisplay = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timer_videoDisplay
            // 
            this.timer_videoDisplay.Tick += new System.EventHandler(this.timer_videoDisplay_Tick);
            // 
            // MediaCTL_Player
            // 
            this.Size = new System.Drawing.Size(352, 288);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
