// Stand-in, off Windows only, for two parts of .NET Framework's Win32 ListView that Mono's lacks:
// the non-public SetItemState and the WM_VSCROLL message. CtrlListView derives from this class.
using System.Windows.Forms;

namespace PELDEBEX.Client.Entity;

public class ListView : System.Windows.Forms.ListView
{
    private const int WM_VSCROLL = 0x0115;
    private const int LVIS_SELECTED = 0x0002;

    /// <summary>
    ///     Sets the state bits of the mask on the item at index, or on every item when index is -1;
    ///     only the selected bit is known.
    /// </summary>
    internal void SetItemState(int index, int state, int mask)
    {
        if ((mask & LVIS_SELECTED) == 0)
        {
            return;
        }

        var selected = (state & LVIS_SELECTED) != 0;
        if (index != -1)
        {
            if (selected)
            {
                SelectedIndices.Add(index);
            }
            else
            {
                SelectedIndices.Remove(index);
            }
        }
        else if (!selected)
        {
            SelectedIndices.Clear();
        }
        else
        {
            for (var i = 0; i < Items.Count; i++)
            {
                SelectedIndices.Add(i);
            }
        }
    }

    /// <summary>
    ///     WM_VSCROLL with wParam 0 scrolls one line up, with 1 one line down.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg != WM_VSCROLL || TopItem == null)
        {
            base.WndProc(ref m);
            return;
        }

        var index = TopItem.Index + ((int)m.WParam == 0 ? -1 : 1);
        if (index >= 0 && index < Items.Count)
        {
            TopItem = Items[index];
        }
    }
}
