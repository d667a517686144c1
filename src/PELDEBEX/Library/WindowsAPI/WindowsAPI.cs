/*
 * Declares user32's SendMessage, which sends a window message to a handle and returns its result.
 */
using System;
using System.Runtime.InteropServices;

namespace PELDEBEX.Library.WindowsAPI;

public static class WindowsAPI
{
    [DllImport("user32.dll")]
    public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
}
