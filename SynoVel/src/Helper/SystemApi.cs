/*
 * Imports user32's GetDesktopWindow, which returns the desktop window's handle.
 */
using System;
using System.Runtime.InteropServices;

namespace SynoVel.Helper
{
    internal static class SystemApi
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr GetDesktopWindow();
    }
}
