// Stand-in, off Windows only, for user32's SendMessage: the message goes at once to the control
// of that handle in this process, and its result comes back.
using System;
using System.Windows.Forms;

namespace PELDEBEX.Library.WindowsAPI;

public static class WindowsAPI
{
    public static int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam)
    {
        var message = Message.Create(hWnd, msg, (IntPtr)wParam, (IntPtr)lParam);
        Control.FromHandle(hWnd).WindowTarget.OnMessage(ref message);
        return (int)message.Result;
    }
}
