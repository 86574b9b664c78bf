// STAND-IN for the NDI runtime's pixel-format helper: converts 32-bit BGRA lines to UYVY 4:2:2 plus an alpha plane.
using System;
using System.Runtime.InteropServices;

namespace NewTek
{
    public static class ProcessingFX
    {
        /// <summary>
        /// Converts xres x yres BGRA pixels (B, G, R, A bytes) to UYVY (U0 Y0 V0 Y1 per pixel pair, video range,
        /// BT.709 matrix: colorimetry 709, the one the callers pass) and copies each pixel's alpha to the alpha plane.
        /// Each pair's U and V are the mean of its two pixels; a last odd pixel keeps U and Y.
        /// </summary>
        public static void color_conversion_bgra_uyvy(IntPtr p_src_bgra, int src_bgra_stride, IntPtr p_dst_uyvy, int dst_uyvy_stride,
            IntPtr p_dst_alpha, int dst_alpha_stride, int xres, int yres, int colorimetry)
        {
            const double kr = 0.2126, kb = 0.0722, kg = 1 - kr - kb;
            var bgra = new byte[xres * 4];
            var uyvy = new byte[(xres + 1) * 2];
            var alpha = new byte[xres];
            var luma = new double[xres];
            for (int y = 0; y < yres; y++)
            {
                Marshal.Copy(p_src_bgra + y * src_bgra_stride, bgra, 0, bgra.Length);
                for (int x = 0; x < xres; x++)
                {
                    luma[x] = (kr * bgra[x * 4 + 2] + kg * bgra[x * 4 + 1] + kb * bgra[x * 4]) / 255;
                    alpha[x] = bgra[x * 4 + 3];
                }
                for (int x = 0; x < xres; x += 2)
                {
                    int x1 = Math.Min(x + 1, xres - 1);
                    double b = (bgra[x * 4] + bgra[x1 * 4]) / 510.0, r = (bgra[x * 4 + 2] + bgra[x1 * 4 + 2]) / 510.0;
                    double yMean = (luma[x] + luma[x1]) / 2;
                    uyvy[x * 2] = (byte)(128.5 + 224 * (b - yMean) / (2 * (1 - kb)));
                    uyvy[x * 2 + 1] = (byte)(16.5 + 219 * luma[x]);
                    uyvy[x * 2 + 2] = (byte)(128.5 + 224 * (r - yMean) / (2 * (1 - kr)));
                    uyvy[x * 2 + 3] = (byte)(16.5 + 219 * luma[x1]);
                }
                Marshal.Copy(uyvy, 0, p_dst_uyvy + y * dst_uyvy_stride, xres * 2);
                Marshal.Copy(alpha, 0, p_dst_alpha + y * dst_alpha_stride, xres);
            }
        }
    }
}
