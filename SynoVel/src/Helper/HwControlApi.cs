/*
 * Declares two stdcall imports from HWControl.dll for handwritten signature input. Both take a
 * parent window handle, pen width and pen colour. The Pop variant also takes a page mode and a
 * window width and height. The int result is the outcome code listed in the comment above each
 * declaration.
 */
using System;
using System.Runtime.InteropServices;

namespace SynoVel.Helper
{
    /// <summary>
    /// The ref bitmapBuffer and rect arguments let the native side write back a buffer pointer and
    /// a rectangle.
    /// </summary>
    [ComVisible(false)]
    internal static class HwControlApi
    {
        /*
         * nReturn = -1，调用失败；
         * nReturn = 0，用户笔迹签名完成；
         * nReturn = 1，用户清除了手写签名；
         * nReturn = 2，用户取消了手写签名；
         * nReturn = 3，用户点击了解锁按钮。
         */
        [DllImport("HWControl.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int AddHandWrite(
            IntPtr hParentWindow,
            int penWidth, int penColor,
            ref IntPtr bitmapBuffer,
            ref Rect rect
        );

        /*
         * nReturn = -1，调用失败；
         * nReturn = 0，用户笔迹签名完成；
         * nReturn = 1，用户清除了手写签名；
         * nReturn = 2，用户取消了手写签名。
         * nReturn = 3，用户点击了解锁按钮。
         */
        [DllImport("HWControl.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int AddHandWritePop(
            IntPtr hParentWindow,
            int penWidth, int penColor,
            int pageMode,
            int windowWidth, int windowHeight,
            ref IntPtr bitmapBuffer,
            ref Rect rect
        );
    }
}
