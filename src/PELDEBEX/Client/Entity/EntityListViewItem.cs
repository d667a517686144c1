/*
 * A WinForms list row that carries a bind item and exposes the entity behind it.
 */
using System.Windows.Forms;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.Client.Entity;

public class EntityListViewItem : ListViewItem
{
  private IListViewBindItem listViewBindItem;

  public IListViewBindItem ListViewBindItem
  {
    get => this.listViewBindItem;
    set => this.listViewBindItem = value;
  }

  /// <summary>
  /// Null when no bind item is attached; otherwise reads the entity through the bind item's
  /// EntityItem.
  /// </summary>
  public PELDEBEX.ServerCluster.Object.Entity Entity => this.ListViewBindItem != null ? this.ListViewBindItem.EntityItem.Entity : null;

  public EntityListViewItem()
  {
  }
}
