/*
 * Prepares the test environment in a per-process temp folder. ffmpeg generates two short AVIs and
 * a 30-second MPEG-TS stream, and a text file named .avi is written alongside them. A form's
 * message loop then runs on its own background thread, and construction waits until the form is
 * shown. Ui marshals calls onto that thread, and Dispose closes the form there and deletes the
 * folder. TestPlayer exposes the control's realtime message and a simulated left double-click.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using BIMS_MediaControls;

namespace BIMS_MediaControls.Tests
{
    /// <summary>
    /// 测试环境：界面线程上的窗体，测试时用ffmpeg生成的片段
    /// </summary>
    public class PlayerFixture : IDisposable
    {
        public readonly Form form = new Form { ClientSize = new System.Drawing.Size(352, 288) };

        /// <summary>
        /// The process id keeps the folders of concurrent test runs apart.
        /// </summary>
        public readonly string dir = Path.Combine(Path.GetTempPath(), "bims_tests_" + Process.GetCurrentProcess().Id);

        public PlayerFixture()
        {
            Directory.CreateDirectory(dir);
            // 2秒的测试图案(带440Hz音调)，3秒的红色画面(带音调)
            Ffmpeg("-f lavfi -i testsrc=size=160x120:rate=25:duration=2 -f lavfi -i sine=frequency=440:duration=2 -c:v mpeg4 -c:a mp2 " + Clip("testsrc.avi"));
            Ffmpeg("-f lavfi -i color=c=red:size=160x120:rate=25:duration=3 -f lavfi -i sine=frequency=440:duration=3 -c:v mpeg4 -c:a mp2 " + Clip("red.avi"));
            Ffmpeg("-f lavfi -i testsrc=size=160x120:rate=25:duration=30 -f lavfi -i sine=frequency=440:duration=30 -c:v mpeg2video -c:a mp2 -f mpegts " + Clip("stream.ts"));
            File.WriteAllText(Clip("text.avi"), "不是多媒体文件");

            ManualResetEvent shown = new ManualResetEvent(false);
            form.Shown += (sender, e) => shown.Set();
            new Thread(() => Application.Run(form)) { IsBackground = true }.Start();
            // Blocks until the message loop is running, so that Invoke calls from tests have a
            // window to marshal to.
            shown.WaitOne();
        }

        public string Clip(string name)
        {
            return Path.Combine(dir, name);
        }

        public static Process Start(string file, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
        }

        public static int Run(string file, string arguments)
        {
            using (Process proc = Start(file, arguments))
            {
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        private static void Ffmpeg(string arguments)
        {
            // -y overwrites clips left by an earlier run; the exit code returned by Run is not
            // checked.
            Run("ffmpeg", "-v error -y " + arguments);
        }

        public T Ui<T>(Func<T> func)
        {
            // Invoke runs func on the form's thread and blocks until it returns, rethrowing its
            // exceptions on the caller's thread.
            return (T)form.Invoke(func);
        }

        public void Dispose()
        {
            form.Invoke(new Action(form.Close));
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// 测试用控件：触发双击，读取实时消息
    /// </summary>
    public class TestPlayer : MediaCTL_Player
    {
        public string RealtimeMsg => m_strRealtimeMsg;

        public void SimulateDoubleClick()
        {
            OnMouseDoubleClick(new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
        }
    }
}
