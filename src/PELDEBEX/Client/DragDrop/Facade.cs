using System;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Framework.Business;

namespace PELDEBEX.Client.DragDrop;

public static class Facade
{
    /// <summary>
    ///     Raised when dragged records are dropped on a record: the target control, the dragged
    ///     records and the record they were dropped on.
    /// </summary>
    public static event Action<Control, IEntityItem[], IEntityItem> DropEntities;

    /// <summary>
    ///     Link when records are dragged onto a record that is none of them and linking is allowed,
    ///     else None.
    /// </summary>
    public static DragDropEffects GetDropEffect(Control target, DragEventArgs e, ListViewParam param)
    {
        var entities = e.Data?.GetData(typeof(IEntityItem[])) as IEntityItem[];
        if (entities == null || entities.Length == 0 || param.EntityItem == null ||
            entities.Any(entity => entity.Id == param.EntityItem.Id) ||
            (e.AllowedEffect & DragDropEffects.Link) == 0)
        {
            return DragDropEffects.None;
        }

        return DragDropEffects.Link;
    }

    /// <summary>
    ///     Hands the dragged records and the target record to DropEntities where they may be linked.
    /// </summary>
    public static void DoDropAction(Control target, DragEventArgs e, ListViewParam param)
    {
        if (GetDropEffect(target, e, param) == DragDropEffects.Link)
        {
            DropEntities?.Invoke(target, (IEntityItem[])e.Data.GetData(typeof(IEntityItem[])), param.EntityItem);
        }
    }
}
