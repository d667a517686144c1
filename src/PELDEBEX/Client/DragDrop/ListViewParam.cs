using PELDEBEX.Client.Framework.Business;

namespace PELDEBEX.Client.DragDrop;

/// <summary>
///     The drop target in a list: a record, or blank space when EntityItem is null.
/// </summary>
public class ListViewParam
{
    public IEntityItem EntityItem;

    public ListViewParam()
    {
    }

    public ListViewParam(IEntityItem entityItem)
    {
        EntityItem = entityItem;
    }
}
