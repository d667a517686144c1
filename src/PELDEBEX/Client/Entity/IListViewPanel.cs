/*
 * Declares two contracts for a Windows Forms list view: a bind item pairing an entity with its
 * comparer, text and image index, and a parent that loads entities, creates bind items, builds
 * drag data and updates buttons.
 */
using System.Collections.Generic;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Client.Entity;
using System.Windows.Forms;

namespace PELDEBEX.Client.Entity {
  public interface IListViewBindItem {
    IEntityItem EntityItem {
      get;
      set;
    }

    EntityComparer EntityComparer {
      get;
      set;
    }

    string Text {
      get;
    }

    int ImageIndex {
      get;
    }
  }

  public interface IListViewParent {
    IList<IEntityItem> _LoadItems(IEntityItem parentEntity, EntityRelationType parentRelation);

    IListViewBindItem _NewBindItem();

    EntityComparer _GetEntityComparer();

    DataObject _DragItem(object sender, ItemDragEventArgs e);
    void _SetButtons(bool ifRaiseEvent);
  }
}
