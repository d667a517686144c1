/*
 * Holds public display and sort settings for comparing list-view bind items, with virtual Compare
 * and SaveConfig for subclasses to replace.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using PELDEBEX.Client.Config;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.Client.Entity;

public class EntityComparer : IComparer<IListViewBindItem>
{
  public TextDisplayOptions DisplayOptions;
  public bool ShowType;
  public bool SortByType;
  public bool ShowTypeOptions;
  public SortOptions SortOptions;
  public SortOrder SortOrder;

  public virtual int Compare(IListViewBindItem x, IListViewBindItem y) => -1;

  public virtual void SaveConfig()
  {
  }

  /// <summary>
  /// Defaults turn type-based sorting on and set ascending order; the other fields keep their zero
  /// values.
  /// </summary>
  public EntityComparer()
  {
    this.SortByType = true;
    this.SortOrder = SortOrder.Ascending;
  }
}
