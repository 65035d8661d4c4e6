/*
 * Builds a window filled by one media player control and, once the window is shown, initializes
 * the player, picks a source type from the first argument's prefix and starts playback.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using BIMS_MediaControls;

/// <summary>
/// 示例：窗体上的媒体播放器控件播放命令行给出的媒体(本地文件、rtsp://...或bimsnet://HOST:PORT)
/// </summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Form form = new Form { Text = "BIMS 媒体播放器", ClientSize = new Size(704, 576) };
        MediaCTL_Player player = new MediaCTL_Player { Dock = DockStyle.Fill };
        form.Controls.Add(player);
        form.Shown += (sender, e) =>
        {
            // The player is set up here, after the form is displayed, rather than before
            // Application.Run.
            player.InitializePlayer();
            string url = args[0];
            if (url.StartsWith("rtsp://"))
                player.SetMediaURL_RTSP(url);
            else if (url.StartsWith("bimsnet://"))
                player.SetMediaURL_BIMSNet(url);
            else
                player.SetMediaURL_Local(url);
            player.SetPlayState(1);
        };
        Application.Run(form);
    }
}
