/*
 * Shows a standard message box over an owner window, passing text, caption, buttons and icon
 * straight through and returning the result.
 */
using System.Windows.Forms;

namespace PELDEBEX.Library.FormLibrary;

public static class PELDEBEXMessageBox
{
    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons,
        MessageBoxIcon icon)
    {
        return MessageBox.Show(owner, text, caption, buttons, icon);
    }
}
