using System.Drawing;
using System.Windows.Forms;

namespace PELDEBEX.Library.FormLibrary;

public static class Common
{
    /// <summary>
    ///     The item at (x, y), in screen coordinates when ifScreen, else in the list's own; null
    ///     where there is none.
    /// </summary>
    public static ListViewItem FindListViewItem(ListView listView, int x, int y, bool ifScreen)
    {
        var point = ifScreen ? listView.PointToClient(new Point(x, y)) : new Point(x, y);
        return listView.GetItemAt(point.X, point.Y);
    }
}
