/*
 * Finds which DXGI adapter and output show a given WinForms screen by comparing desktop
 * rectangles. It walks adapters in index order and, inside each, outputs in index order, and
 * returns the first output whose rectangle matches the screen bounds within a pixel tolerance. The
 * factory, adapters and outputs are disposed as the loops leave them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace GarraDor
{
    public static class DxgiMapper
    {
        /// <summary>
        /// 把 WinForms Screen 的 Bounds 映射到 DXGI (adapterIndex, outputIndex)。
        /// 若找不到回傳 null。
        /// </summary>
        public static (int adapter, int output)? MapScreenToDxgi(Rectangle screenBounds)
        {
            Result hr;
            // 建立 DXGI Factory
            hr = DXGI.CreateDXGIFactory1<IDXGIFactory1>(out var factory);
            // If the factory cannot be created there is nothing to enumerate, so the result is the
            // same as no match.
            if (hr.Failure) return null;

            using (factory)
            {
                int adapterIndex = 0;
                // 遍歷 Adapter
                while (true)
                {
                    // Enumeration stops at the first index that fails, which DXGI reports once the
                    // index passes the last adapter; the same holds for outputs below.
                    hr = factory.EnumAdapters1(adapterIndex, out var adapter);
                    if (hr.Failure) break;
                    using (adapter)
                    {
                        int outputIndex = 0;
                        // 遍歷 Output
                        while (true)
                        {
                            hr = adapter.EnumOutputs(outputIndex, out var output);
                            if (hr.Failure) break; // no more outputs

                            using (output)
                            {
                                // Vortice 的座標結構: DesktopCoordinates (RawRect)
                                var raw = output.Description.DesktopCoordinates;  // Vortice 裡面是 int 坐標
                                // DXGI gives left, top, right and bottom edges, so width and
                                // height are taken as differences, e.g. (1920, 0, 3840, 1080)
                                // becomes X 1920, width 1920, height 1080.
                                var dxgiRect = new System.Drawing.Rectangle(raw.Left, raw.Top, raw.Right - raw.Left, raw.Bottom - raw.Top);

                                // 允許小誤差比對（HiDPI 有時差 1px）
                                if (AreRectsCloseEnough(screenBounds, dxgiRect))
                                {
                                    // The first match wins, so if two outputs fall within
                                    // tolerance the lower adapter index and then the lower output
                                    // index is returned.
                                    return (adapterIndex, outputIndex);
                                }
                            }
                            outputIndex++;
                        }
                    }
                    adapterIndex++;
                }
            }

            return null;
        }

        private static bool AreRectsCloseEnough(Rectangle a, Rectangle b)
        {
            // Each of X, Y, width and height is checked separately, e.g. bounds (1920, 0, 1920,
            // 1080) match (1925, 0, 1915, 1080) because no difference exceeds 8.
            const int tol = 8; // 容許 8 px 誤差
            return Math.Abs(a.X - b.X) <= tol &&
                   Math.Abs(a.Y - b.Y) <= tol &&
                   Math.Abs(a.Width - b.Width) <= tol &&
                   Math.Abs(a.Height - b.Height) <= tol;
        }
    }
}
