using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using Xunit;

namespace BIMS_MediaControls.Tests
{
    /// <summary>
    /// 媒体播放器控件：窗体上的控件按用户程序的方式调用
    /// </summary>
    public class PlayerTests : IClassFixture<PlayerFixture>, IDisposable
    {
        private readonly PlayerFixture fx;

        private readonly TestPlayer player;

        /// <summary>
        /// Each test gets a new control on the form shared by the whole class, and Dispose removes
        /// it again.
        /// </summary>
        public PlayerTests(PlayerFixture fixture)
        {
            fx = fixture;
            player = fx.Ui(() =>
            {
                TestPlayer ctl = new TestPlayer { Dock = DockStyle.Fill };
                fx.form.Controls.Add(ctl);
                return ctl;
            });
        }

        public void Dispose()
        {
            fx.Ui(() =>
            {
                fx.form.Controls.Remove(player);
                player.Dispose();
                return 0;
            });
        }

        private int Call(Func<int> func)
        {
            return fx.Ui(func);
        }

        private static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        // 等到画出的视频帧变化(缓冲期间画的是不变的空帧)
        private bool WaitForFrames()
        {
            byte[] first = null;
            // The first non-null snapshot is kept. The wait succeeds once a later snapshot differs
            // from it, and a null snapshot just keeps polling.
            return WaitFor(() => null != (first = first ?? fx.Ui(player.GetSnapShot)) && !first.SequenceEqual(fx.Ui(player.GetSnapShot)));
        }

        private void PlayLocal(string name)
        {
            Assert.Equal(0, Call(player.InitializePlayer));
            Assert.Equal(0, Call(() => player.SetMediaURL_Local(fx.Clip(name))));
            Assert.Equal(0, Call(() => player.SetPlayState(1)));
        }

        [Fact]
        public void InitializePlayer_ReturnsZero_AndAgainAtOnce()
        {
            Assert.Equal(0, Call(player.InitializePlayer));
            Assert.Equal(0, Call(player.InitializePlayer));
        }

        [Fact]
        public void PlayLocal_DrawsFrames_AndEndsByItselfAtEndOfFile()
        {
            PlayLocal("testsrc.avi");
            // The testsrc clip is encoded with duration=2.
            Assert.Equal(2, player.m_duration);
            Assert.True(WaitForFrames());
            Assert.True(player.mVideoFrameIndex > 0);
            Assert.True(WaitFor(() => !player.bIsPlaying));
        }

        // 播放测试图案，声音设备替身把PCM写入文件，直到多于bytes字节
        private string PlayAndRecord(string name, long bytes)
        {
            string path = fx.Clip(name);
            // Set before PlayLocal so the audio stub sees the path when the device opens.
            Environment.SetEnvironmentVariable("BIMS_AUDIO_OUT", path);
            PlayLocal("testsrc.avi");
            Assert.True(WaitFor(() => File.Exists(path) && new FileInfo(path).Length > bytes));
            // Cleared so later tests don't write audio to this file.
            Environment.SetEnvironmentVariable("BIMS_AUDIO_OUT", null);
            return path;
        }

        // 声音设备替身收到的PCM(16kHz单声道S16)
        private short[] RecordAudio(bool silence)
        {
            fx.Ui(() => player.bSilence = silence);
            // 16000 * 2 bytes is one second of 16 kHz mono 16-bit audio.
            string path = PlayAndRecord("audio_" + silence + ".pcm", 16000 * 2);
            Call(() => player.SetPlayState(0));

            byte[] data = File.ReadAllBytes(path);
            // Integer division drops an odd trailing byte.
            short[] pcm = new short[data.Length / 2];
            Buffer.BlockCopy(data, 0, pcm, 0, pcm.Length * 2);
            return pcm;
        }

        [Fact]
        public void Audio_ToneReachesTheDevice()
        {
            short[] pcm = RecordAudio(false);
            // A sine wave crosses zero twice per cycle.
            int crossings = pcm.Zip(pcm.Skip(1), (a, b) => (a < 0) != (b < 0)).Count(c => c);
            // For example, 1760 crossings in 32000 samples (2 s) gives 1760 / 2 / 2 = 440 Hz. The
            // 420–460 range absorbs edge effects and resampling.
            double hz = crossings / 2.0 / (pcm.Length / 16000.0);
            Assert.InRange(hz, 420, 460);
        }

        [Fact]
        public void Silence_SendsSilenceToTheDevice()
        {
            Assert.All(RecordAudio(true), sample => Assert.Equal(0, sample));
        }

        [Fact]
        public void Dispose_StopsTheAudioDevice()
        {
            // A limit of 0 only waits until some audio has been written.
            string path = PlayAndRecord("audio_dispose.pcm", 0);
            fx.Ui(() => { player.Dispose(); return 0; });
            long length = new FileInfo(path).Length;
            // The file must not grow for half a second after Dispose.
            Thread.Sleep(500);
            Assert.Equal(length, new FileInfo(path).Length);
        }

        [Fact]
        public void Pause_HoldsTheFrame_AndSecondPauseResumes()
        {
            // 停止时不能暂停，之后仍可设置资源、播放
            Assert.Equal(0, Call(player.InitializePlayer));
            // State 2 is pause. It is refused while stopped, and the player can still be used
            // afterwards.
            Assert.Equal(-1, Call(() => player.SetPlayState(2)));
            Assert.Equal("暂停播放失败：当前状态为0", player.RealtimeMsg);
            PlayLocal("testsrc.avi");
            Assert.True(WaitForFrames());
            Assert.Equal(0, Call(() => player.SetPlayState(2)));
            Assert.False(player.bIsPlaying);
            byte[] paused = fx.Ui(player.GetSnapShot);
            Thread.Sleep(500);
            // The drawn frame stays the same while paused.
            Assert.Equal(paused, fx.Ui(player.GetSnapShot));

            // Pausing again while paused resumes playback.
            Assert.Equal(0, Call(() => player.SetPlayState(2)));
            Assert.True(player.bIsPlaying);
            Assert.True(WaitFor(() => !paused.SequenceEqual(fx.Ui(player.GetSnapShot))));
        }

        [Fact]
        public void Stop_ThenPlayAgain()
        {
            PlayLocal("testsrc.avi");
            Assert.True(WaitForFrames());
            Assert.Equal(0, Call(() => player.SetPlayState(0)));
            Assert.False(player.bIsPlaying);

            Assert.Equal(0, Call(() => player.SetPlayState(1)));
            Assert.True(WaitForFrames());
        }

        [Fact]
        public void GetSnapShot_GivesBmpOfTheVideosSizeAndColour()
        {
            PlayLocal("red.avi");
            Color color = Color.Empty;
            Assert.True(WaitFor(() =>
            {
                byte[] snapshot = fx.Ui(player.GetSnapShot);
                if (null == snapshot)
                    return false;
                using (Bitmap bitmap = new Bitmap(new MemoryStream(snapshot)))
                {
                    Assert.Equal(ImageFormat.Bmp.Guid, bitmap.RawFormat.Guid);
                    Assert.Equal(new Size(160, 120), bitmap.Size);
                    color = bitmap.GetPixel(80, 60);
                    // The thresholds allow for the colour shift lossy encoding gives pure red.
                    return color.R > 200 && color.G < 60 && color.B < 60;
                }
            }), color.ToString());
        }

        // 控件画面中指定行范围内的亮点数
        private int BrightPixels(int top, int bottom)
        {
            using (Bitmap shot = fx.Ui(() =>
            {
                Bitmap bitmap = new Bitmap(player.Width, player.Height);
                player.DrawToBitmap(bitmap, player.ClientRectangle);
                return bitmap;
            }))
            {
                int count = 0;
                for (int y = top; y < bottom; y++)
                    for (int x = 0; x < shot.Width; x++)
                        count += shot.GetPixel(x, y).GetBrightness() > 0.5 ? 1 : 0;
                return count;
            }
        }

        [Fact]
        public void Text_SubInfoDrawnAtTop_UrlAtBottom()
        {
            // 上、下文本区各占控件高度的1/8
            int band = player.Height / 8;
            Assert.Equal(0, BrightPixels(0, band));
            Assert.Equal(0, BrightPixels(player.Height - band, player.Height));

            fx.Ui(() => player.strSubInfo = "字幕信息");
            // Setting a source draws the sub info and URL without starting playback.
            Assert.Equal(0, Call(() => player.SetMediaURL_Local(fx.Clip("red.avi"))));
            Assert.True(BrightPixels(0, band) > 0);
            Assert.True(BrightPixels(player.Height - band, player.Height) > 0);
        }

        [Fact]
        public void DoubleClick_FillsTheScreen_AndSecondRestores()
        {
            Size size = player.Size;
            // X窗口的尺寸变化异步回报，等待控件尺寸稳定
            fx.Ui(() => { player.SimulateDoubleClick(); return 0; });
            // Filling the screen means the screen's width and its working-area height.
            Assert.True(WaitFor(() => new Size(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.WorkingArea.Height) == fx.Ui(() => player.Size)));

            fx.Ui(() => { player.SimulateDoubleClick(); return 0; });
            // The second double click restores the docking as well as the size.
            Assert.Equal(DockStyle.Fill, player.Dock);
            Assert.True(WaitFor(() => size == fx.Ui(() => player.Size)));
        }

        [Fact]
        public void Refusals_ShowMessages()
        {
            Assert.Equal(0, Call(player.InitializePlayer));
            Assert.Equal(-1, Call(() => player.SetMediaURL_Local(fx.Clip("missing.avi"))));
            Assert.Equal("设置多媒体资源失败：资源不存在", player.RealtimeMsg);
            Assert.Equal(-1, Call(() => player.SetPlayState(1)));
            Assert.Equal("开始播放失败：未设置播放源", player.RealtimeMsg);
            Assert.Equal(-1, Call(() => player.SetPlayState(7)));
            Assert.Equal("设置播放状态失败：未定义的参数值7", player.RealtimeMsg);

            PlayLocal("testsrc.avi");
            Assert.Equal(-1, Call(() => player.SetMediaURL_Local(fx.Clip("red.avi"))));
            Assert.Equal("设置多媒体资源失败：控件忙", player.RealtimeMsg);
            Assert.Equal(-1, Call(() => player.SetPlayState(1)));
            Assert.Equal("开始播放失败：当前状态为1", player.RealtimeMsg);
        }

        [Theory]
        [InlineData("local", "text.avi", "播放失败：无效资源")]
        [InlineData("rtsp", "http://127.0.0.1/bims", "播放失败：未识别的多媒体路径格式")]
        [InlineData("bimsnet", "bimsnet://127.0.0.1:1", "播放失败：网络连接错误")]
        public void CoreErrors_StopPlayingWithMessage(string kind, string url, string message)
        {
            Assert.Equal(0, Call(player.InitializePlayer));
            // kind chooses which source setter is called with url.
            Assert.Equal(0, Call(() => "local" == kind ? player.SetMediaURL_Local(fx.Clip(url))
                : "rtsp" == kind ? player.SetMediaURL_RTSP(url) : player.SetMediaURL_BIMSNet(url)));
            Assert.Equal(0, Call(() => player.SetPlayState(1)));
            // The core reports these errors asynchronously after play is accepted, so the message
            // is polled.
            Assert.True(WaitFor(() => message == player.RealtimeMsg));
            Assert.False(player.bIsPlaying);
        }

        // 在回环端口上启动的服务器，结束时停止
        private class Server : IDisposable
        {
            private readonly Process proc;

            public Server(string file, string arguments, int port)
            {
                proc = PlayerFixture.Start(file, arguments);
                // Port 0 skips the readiness check. Otherwise it polls until a TCP connection to
                // the port succeeds.
                Assert.True(port == 0 || WaitFor(() =>
                {
                    try
                    {
                        using (new TcpClient("127.0.0.1", port))
                            return true;
                    }
                    catch (SocketException)
                    {
                        return false;
                    }
                }));
            }

            public void Dispose()
            {
                // Waiting for exit frees the port before the next test starts a server on it.
                proc.Kill();
                proc.WaitForExit();
            }
        }

        private void PlayStream(Func<int> setUrl)
        {
            Assert.Equal(0, Call(player.InitializePlayer));
            Assert.Equal(0, Call(setUrl));
            Assert.Equal(0, Call(() => player.SetPlayState(1)));
            Assert.True(WaitForFrames());
        }

        [Fact]
        public void PlayRtsp_DrawsFrames()
        {
            string url = "rtsp://127.0.0.1:18555/bims";
            // The RTSP server takes players on 18555 and the publisher on 18556. ffmpeg publishes
            // in real time (-re) and loops forever.
            using (new Server("rtsp-server-perl", "--clientport 18555 --serverport 18556", 18556))
            using (new Server("ffmpeg", "-v error -re -stream_loop -1 -i " + fx.Clip("stream.ts") + " -c copy -f rtsp rtsp://127.0.0.1:18556/bims", 0))
            {
                // Wait until the published stream can be probed, because the player would fail on
                // a missing stream.
                Assert.True(WaitFor(() => 0 == PlayerFixture.Run("ffprobe", "-v quiet " + url)));
                PlayStream(() => player.SetMediaURL_RTSP(url));
            }
        }

        [Fact]
        public void PlayBIMSNet_DrawsFrames()
        {
            // The path is relative to the build output directory.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bimsnet_server.sh");
            using (new Server("sh", script + " " + fx.Clip("stream.ts") + " 18554", 18554))
            {
                PlayStream(() => player.SetMediaURL_BIMSNet("bimsnet://127.0.0.1:18554"));
            }
        }
    }
}
