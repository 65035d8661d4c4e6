/*
 * Converts a planar YUV420P frame into the bytes of a complete 24-bit BMP file. It pins the input
 * array, lets the native scaler write BGR pixels straight into a locked GDI+ bitmap, and then
 * saves that bitmap to memory. A second helper exposes the Win32 call that re-parents a window.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

using BIMS_MediaAPI;

namespace BIMS_GlobalHelper.GHelper_Bitmap
{
    /// <summary>
    /// 位图辅助函数
    /// </summary>
    public static class BitmapHelper
    {
        /// <summary>
        /// YUV420P帧转换为BMP文件数据
        /// </summary>
        public static Byte[] YuvToBitmapData(Byte[] yuv, int width, int height)
        {
            if (null == yuv)
            {
                return null;
            }
            // Pinning keeps the managed array from moving while the native converter reads it
            // through a raw pointer; the finally block frees the handle even if conversion or
            // saving throws.
            GCHandle hYuv = GCHandle.Alloc(yuv, GCHandleType.Pinned);
            try
            {
                using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                using (MemoryStream stream = new MemoryStream())
                {
                    BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                    MediaAPI_FFmpeg.YUV2RGB24_FFmpeg(hYuv.AddrOfPinnedObject(), bmpData.Scan0, width, height);
                    bitmap.UnlockBits(bmpData);

                    bitmap.Save(stream, ImageFormat.Bmp);
                    return stream.ToArray();
                }
            }
            finally
            {
                hYuv.Free();
            }
        }
    }
}

namespace BIMS_GlobalHelper.GHelper_WinBase
{
    /// <summary>
    /// Windows基础接口
    /// </summary>
    public static class WinBaseHelper
    {
        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
    }
}
