// Stand-in, off Windows only, for what .NET Framework's Win32 ListView does and Mono's does not:
// the non-public SetItemState; the WM_VSCROLL, LVM_SETSELECTIONMARK and Shift WM_LBUTTONDOWN
// messages; a selection that outlives a change of VirtualListSize; EnsureVisible inside
// BeginUpdate. CtrlListView derives from this class and reaches the `new` members below.
using System;
using System.Linq;
using System.Windows.Forms;

namespace PELDEBEX.Client.Entity;

public class ListView : System.Windows.Forms.ListView
{
    private const int WM_VSCROLL = 0x0115;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int LVM_SETSELECTIONMARK = 0x1043;
    private const int MK_SHIFT = 0x0004;
    private const int MK_CONTROL = 0x0008;
    private const int LVIS_SELECTED = 0x0002;

    private bool m_Updating;
    private int m_SelectionMark = -1;

    /// <summary>
    ///     Mono's clears the selection when the size changes; Win32's keeps the items below it.
    /// </summary>
    public new int VirtualListSize
    {
        get => base.VirtualListSize;
        set
        {
            if (value == base.VirtualListSize)
            {
                return;
            }

            var kept = SelectedIndices.Cast<int>().Where(index => index < value).ToList();
            base.VirtualListSize = value;
            foreach (var index in kept)
            {
                SelectedIndices.Add(index);
            }
        }
    }

    public new void BeginUpdate()
    {
        m_Updating = true;
        base.BeginUpdate();
    }

    public new void EndUpdate()
    {
        m_Updating = false;
        base.EndUpdate();
    }

    /// <summary>
    ///     Mono's does nothing inside BeginUpdate, so the update is lifted around it.
    /// </summary>
    public new void EnsureVisible(int index)
    {
        if (m_Updating)
        {
            base.EndUpdate();
        }

        base.EnsureVisible(index);
        if (m_Updating)
        {
            base.BeginUpdate();
        }
    }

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
    ///     WM_VSCROLL with wParam 0 scrolls one line up, with 1 one line down. LVM_SETSELECTIONMARK
    ///     sets the anchor (lParam) that a WM_LBUTTONDOWN with MK_SHIFT selects from, to the item at
    ///     the click point; without MK_CONTROL the rest is unselected.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == LVM_SETSELECTIONMARK)
        {
            m.Result = (IntPtr)m_SelectionMark;
            m_SelectionMark = (int)m.LParam;
            return;
        }

        var flags = m.Msg == WM_LBUTTONDOWN ? (int)m.WParam : 0;
        if ((flags & MK_SHIFT) != 0 && m_SelectionMark >= 0)
        {
            var point = (int)m.LParam;
            var item = GetItemAt(point & 0xFFFF, point >> 16);
            if (item != null)
            {
                if ((flags & MK_CONTROL) == 0)
                {
                    SelectedIndices.Clear();
                }

                for (var row = Math.Min(m_SelectionMark, item.Index); row <= Math.Max(m_SelectionMark, item.Index); row++)
                {
                    SelectedIndices.Add(row);
                }
            }

            return;
        }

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
