// An example host of the entity list: a form with one panel over records kept in memory, which
// prints a line for each event the list raises.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.DragDrop;
using PELDEBEX.Client.Entity;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Main.BusinessPanel;
using PELDEBEX.ServerCluster.Object;
using Global = PELDEBEX.Client.Global.Global;

namespace EntityList;

/// <summary>
/// An in-memory record for the example; its Id is the Guid of its own Entity, which is created with
/// the record, so distinct records get distinct Guids and a clone keeps its original's.
/// </summary>
internal sealed class Record : IEntityItem, IOwnerBase
{
    public Record(EntityType entityType, string name, bool ifDisabled = false, Guid? ownerId = null)
    {
        EntityType = entityType;
        Name = name;
        IfDisabled = ifDisabled;
        // Records given no owner take the logged-in user, read at construction, so
        // Global.LoginUserId must be set before any record is built.
        OwnerId = ownerId ?? Global.LoginUserId;
    }

    public EntityType EntityType { get; }
    public bool IfDisabled { get; }
    public string Name { get; }
    public Guid Id => Entity.Id;
    public Entity Entity { get; } = new Entity { Id = Guid.NewGuid() };
    public Guid OwnerId { get; }

    /// <summary>
    /// MemberwiseClone is shallow: the clone shares this record's Entity object and therefore its
    /// Id.
    /// </summary>
    public IEntityItem Clone() => (IEntityItem)MemberwiseClone();
}

/// <summary>
///     A row: the record's name, with the icon of its type.
/// </summary>
internal sealed class RecordBindItem : IListViewBindItem
{
    public IEntityItem EntityItem { get; set; }
    public EntityComparer EntityComparer { get; set; }
    public string Text => EntityItem.Name;
    /// <summary>
    /// The type's enum value picks the icon (Company 1, Contact 2, SalesProject 3), matching
    /// ControlIconList's one image per EntityType in enum order.
    /// </summary>
    public int ImageIndex => (int)EntityItem.EntityType;
}

/// <summary>
///     By type first where SortByType is set, then by name, in SortOrder.
/// </summary>
internal sealed class RecordComparer : EntityComparer
{
    public RecordComparer()
    {
        // Rows are grouped by type (SortByType is on by default), so type-ahead scans them in order.
        ShowType = true;
    }

    /// <summary>
    /// Example with SortByType on: a Company and a Contact compare as 1 against 2, so the Company
    /// comes first whatever the names; two Companies fall back to a case-insensitive name compare,
    /// and Descending flips the sign of either result.
    /// </summary>
    public override int Compare(IListViewBindItem x, IListViewBindItem y)
    {
        var result = SortByType ? x.EntityItem.EntityType.CompareTo(y.EntityItem.EntityType) : 0;
        if (result == 0)
        {
            result = string.Compare(x.EntityItem.Name, y.EntityItem.Name, StringComparison.CurrentCultureIgnoreCase);
        }

        return SortOrder == SortOrder.Descending ? -result : result;
    }
}

internal sealed class RecordPanel : ctrlListViewPanel
{
    private readonly IList<IEntityItem> m_Records;
    /// <summary>
    /// Every _GetEntityComparer call returns this one comparer, so changes to its SortOrder or
    /// SortByType stay in force.
    /// </summary>
    private readonly EntityComparer m_Comparer = new RecordComparer();

    public RecordPanel(IMultiPanel parent, IList<IEntityItem> records) : base(parent)
    {
        m_Records = records;
    }

    /// <summary>
    /// The parent record and the relation are ignored; every load returns the same list given at
    /// construction.
    /// </summary>
    public override IList<IEntityItem> _LoadItems(IEntityItem parentEntity, EntityRelationType parentRelation) => m_Records;

    public override IListViewBindItem _NewBindItem() => new RecordBindItem();

    public override EntityComparer _GetEntityComparer() => m_Comparer;

    /// <summary>
    /// The selection is stored under the IEntityItem[] type, the format that Facade.GetDropEffect
    /// and DoDropAction read back; sender and e are not used.
    /// </summary>
    public override DataObject _DragItem(object sender, ItemDragEventArgs e)
    {
        var data = new DataObject();
        data.SetData(typeof(IEntityItem[]), SelectedEntities);
        return data;
    }
}

internal sealed class MainForm : Form, IMultiPanel
{
    public MainForm()
    {
        // Three records get this owner, so some records belong to a user other than
        // Global.LoginUserId.
        var otherUserId = Guid.NewGuid();
        var records = new List<IEntityItem>
        {
            new Record(EntityType.Company, "Acme Corporation"),
            new Record(EntityType.Company, "Bluebird Logistics"),
            new Record(EntityType.Company, "Cobalt Mining", ownerId: otherUserId),
            new Record(EntityType.Company, "Dormant Holdings", ifDisabled: true),
            new Record(EntityType.Contact, "Alice Martin"),
            new Record(EntityType.Contact, "Bob Keller", ownerId: otherUserId),
            new Record(EntityType.Contact, "Carol Diaz"),
            new Record(EntityType.Contact, "Dan Former", ifDisabled: true),
            new Record(EntityType.SalesProject, "Bridge Tender"),
            new Record(EntityType.SalesProject, "Harbour Expansion", ownerId: otherUserId),
            new Record(EntityType.SalesProject, "Old Pipeline", ifDisabled: true)
        };

        Text = "Entity list";
        ClientSize = new Size(320, 420);
        var panel = new RecordPanel(this, records) { Dock = DockStyle.Fill };
        Controls.Add(panel);

        // The discards stand for the sender, panel, parent record, content type and item of
        // MultiEntityEventHandler; only the records are printed.
        panel.SelectedEntitiesChanged += (_, _, entities, _, _, _) => Print("SelectedEntitiesChanged", entities);
        panel.OpenEntities += (_, _, entities, _, _, _) => Print("OpenEntities", entities);
        panel.DeleteEntities += (_, _, entities, _, _, _) => Print("DeleteEntities", entities);
        panel.PanelReceiveFocus += (_, _, entities, _, _, _) => Print("PanelReceiveFocus", entities);
        panel.DoubleClickEntity += (_, _, entities, _, _, _) => Print("DoubleClickEntity", entities);
        panel.CtrlListView.ItemCountChanged += (_, e) => Console.WriteLine($"ItemCountChanged: {e.Total}");
        // DropEntities is static, so this handler hears every drop that reaches
        // Facade.DoDropAction with a Link effect, and it prints the target record's name.
        Facade.DropEntities += (_, dragged, target) => Print($"DropEntities onto {target.Name}", dragged);

        // Items load when the form loads, with no parent record and the System relation.
        Load += (_, _) => panel.LoadItems(null, EntityRelationType.System);
    }

    public bool IfVisible(ISinglePanel panel) => Visible;

    /// <summary>
    /// Names are joined with commas; an empty set prints the event name and the colon alone.
    /// </summary>
    private static void Print(string name, IEnumerable<IEntityItem> entities)
    {
        Console.WriteLine($"{name}: {string.Join(", ", entities.Select(entity => entity.Name))}");
    }
}

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // Set before MainForm is built, because its records copy this Id as their default owner.
        Global.LoginUserId = Guid.NewGuid();
        var form = new MainForm();
        Global.FrmMain = form;
        Application.Run(form);
    }
}
