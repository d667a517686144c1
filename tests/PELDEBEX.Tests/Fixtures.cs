/*
 * Supplies the test doubles and the window that every test drives. Record is an entity item with a
 * fresh Id whose owner defaults to the logged-in user. TestPanel loads from a swappable Loader and
 * sorts with a NameComparer. It also records the parents and child-relation calls that its base
 * class passes in. Host shows one TestPanel and sets the debounce intervals once, before any Host
 * exists. It raises list events by reflection, pumps the message loop and closes message boxes.
 * Parallel runs are off because tests change shared statics such as
 * DisplaySort.ShowDisabledOptions and the hook manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.Utils.Win.Hook;
using PELDEBEX.Client.Entity;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Main.BusinessPanel;
using PELDEBEX.ServerCluster.Object;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.Tests;

/// <summary>
///     A program's record.
/// </summary>
internal sealed class Record : IEntityItem, IOwnerBase
{
    public Record(string name, EntityType type = EntityType.Company, bool disabled = false, Guid? ownerId = null)
    {
        Name = name;
        EntityType = type;
        IfDisabled = disabled;
        // A null owner means the logged-in user; passing another Guid makes the record show in the
        // shared colour in RowTests.
        OwnerId = ownerId ?? Client.Global.Global.LoginUserId;
    }

    public EntityType EntityType { get; }
    public bool IfDisabled { get; }
    public string Name { get; set; }
    public Guid Id => Entity.Id;
    /// <summary>
    /// Each Record gets its own Entity with a new Guid, and Id reads through it, so two records
    /// with equal names still differ.
    /// </summary>
    public Entity Entity { get; } = new() { Id = Guid.NewGuid() };
    public Guid OwnerId { get; }
    /// <summary>
    /// MemberwiseClone is shallow, so the clone shares the same Entity and therefore the same Id.
    /// </summary>
    public IEntityItem Clone() => (Record)MemberwiseClone();
}

internal sealed class BindItem : IListViewBindItem
{
    public IEntityItem EntityItem { get; set; }
    public EntityComparer EntityComparer { get; set; }
    public string Text => EntityItem.Name;
    /// <summary>
    /// The image is picked by the entity type's numeric value.
    /// </summary>
    public int ImageIndex => (int)EntityItem.EntityType;
}

/// <summary>
///     By type first where SortByType is set, then by name, in SortOrder.
/// </summary>
internal sealed class NameComparer : EntityComparer
{
    public NameComparer()
    {
        // Name-only order until a test turns SortByType on.
        SortByType = false;
    }

    public override int Compare(IListViewBindItem x, IListViewBindItem y)
    {
        // With SortByType on, a Company and a Contact compare by enum value, and only equal types
        // fall through to the name.
        var result = SortByType ? x.EntityItem.EntityType.CompareTo(y.EntityItem.EntityType) : 0;
        if (result == 0)
        {
            // Case is ignored, so "apple" sorts before "Birch" and "Cedar".
            result = string.Compare(x.EntityItem.Name, y.EntityItem.Name, StringComparison.OrdinalIgnoreCase);
        }

        // Only Descending negates the result; any other SortOrder keeps ascending order.
        return SortOrder == SortOrder.Descending ? -result : result;
    }
}

internal sealed class TestPanel : ctrlListViewPanel
{
    /// <summary>
    /// Host replaces this with its own records, and LoadTests swaps in one that throws.
    /// </summary>
    public Func<IList<IEntityItem>> Loader = () => new List<IEntityItem>();
    public EntityComparer Comparer = new NameComparer();
    public IEntityItem MenusParent;
    public IEntityItem ContentParent;
    /// <summary>
    /// Returning null here lets PanelTests check that the base keeps asking until it gets a
    /// dictionary.
    /// </summary>
    public Func<IDictionary<EntityType, IList<EntityRelationType>>> ChildRelations = () => null;
    public int ChildRelationCalls;

    public TestPanel(IMultiPanel parent) : base(parent)
    {
    }

    /// <summary>
    /// The parent and relation are ignored; every load calls Loader afresh.
    /// </summary>
    public override IList<IEntityItem> _LoadItems(IEntityItem parentEntity, EntityRelationType parentRelation) => Loader();
    public override IListViewBindItem _NewBindItem() => new BindItem();
    public override EntityComparer _GetEntityComparer() => Comparer;

    public override DataObject _DragItem(object sender, ItemDragEventArgs e)
    {
        var data = new DataObject();
        // Drag data carries the current selection under the IEntityItem[] type key.
        data.SetData(typeof(IEntityItem[]), SelectedEntities);
        return data;
    }

    protected override Client.Framework.Entity.EntityPanel.Types.PanelMenus _GetPanelMenus(IEntityItem parentEntity,
        EntityRelationType parentRelation, IEntityItem[] selectedItems)
    {
        // Kept so LoadTests can check that the base passes the loaded parent through; null means
        // no menus.
        MenusParent = parentEntity;
        return null;
    }

    protected override IList<ItemType> _GetPanelContentItems(IEntityItem parentEntity, EntityRelationType parentRelation,
        IEntityItem[] selectedItems)
    {
        ContentParent = parentEntity;
        return null;
    }

    protected override IDictionary<EntityType, IList<EntityRelationType>> _GetChildPanelRelations()
    {
        // Counted so PanelTests can see whether the base caches the result.
        ChildRelationCalls++;
        return ChildRelations();
    }
}

/// <summary>
/// Carries no state; tests register it only to watch the thread's controller count fall to zero and
/// come back.
/// </summary>
internal sealed class HookController : IHookController
{
    /// <summary>
    ///     How many hook controllers the calling thread has.
    /// </summary>
    public static int Count() => HookManager.DefaultManager.HookHash[HookManager.CurrentThread].HookControllers.Count;
}

/// <summary>
///     A program's form that hosts one panel.
/// </summary>
internal sealed class Host : Form, IMultiPanel
{
    /// <summary>
    /// IfVisible returns this for any panel, so tests flip it to change the panel's visibility.
    /// </summary>
    public bool PanelVisible = true;
    public readonly TestPanel Panel;

    /// <summary>
    /// Runs once, before the first Host. The 300 ms search interval and 50 ms selection interval
    /// let the tests' 500 ms and 150 ms pumps outlast them.
    /// </summary>
    static Host()
    {
        Client.Global.Global.EntityPanelSearchDebounceInterval = 300;
        Client.Global.Global.EntityPanelSelectedIndexChangedDebounceInterval = 50;
    }

    public Host(params IEntityItem[] records)
    {
        // Loader captures the records array, so every load returns the same records.
        Panel = new TestPanel(this) { Dock = DockStyle.Fill, Loader = () => records.ToList() };
        Controls.Add(Panel);
        Size = new System.Drawing.Size(300, 400);
        // The window is shown and pumped briefly so its handle exists and start-up messages are
        // handled before a test acts.
        Show();
        Pump(50);
    }

    public CtrlListView List => Panel.CtrlListView;

    public bool IfVisible(ISinglePanel panel) => PanelVisible;

    public string[] Rows() => Enumerable.Range(0, List.Items.Count).Select(i => List.Items[i].Text).ToArray();

    /// <summary>
    ///     Whether the row at index lies wholly within the list's visible rows.
    /// </summary>
    public bool RowVisible(int index)
    {
        var bounds = List.GetItemRect(index);
        // A row that is only partly visible counts as not visible.
        return bounds.Top >= 0 && bounds.Bottom <= List.ClientSize.Height;
    }

    /// <summary>
    /// Sorted by name so assertions do not depend on selection order.
    /// </summary>
    public string[] Selected() => List.SelectedEntities.Select(e => e.Name).OrderBy(n => n).ToArray();

    public void LoadRecords() => Panel.LoadItems(null, EntityRelationType.System);

    /// <summary>
    ///     Calls one of the list's protected On... methods, as its window would.
    /// </summary>
    public void Raise(string method, EventArgs e)
    {
        // The protected On... methods are found on Control, and Invoke still dispatches to the
        // list's overrides. A wrong name makes GetMethod return null, and the call then throws.
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(List, new object[] { e });
    }

    public void Key(Keys keyData) => Raise("OnKeyDown", new KeyEventArgs(keyData));

    /// <summary>
    ///     Screen point in the middle of a row.
    /// </summary>
    public System.Drawing.Point RowPoint(int index)
    {
        var bounds = List.GetItemRect(index);
        // Tests move the cursor here, because the double-click test expects the row under the
        // cursor to be reported.
        return List.PointToScreen(new System.Drawing.Point(bounds.X + (bounds.Width / 2), bounds.Y + (bounds.Height / 2)));
    }

    /// <summary>
    ///     Runs action and closes the message box it opens; gives that box's caption, or null.
    /// </summary>
    public static string CloseMessageBox(Action action)
    {
        string caption = null;
        // A Forms timer ticks through the message loop, which a modal message box keeps running,
        // so the box is found and closed while action is still blocked. No box means a null
        // caption.
        using var timer = new Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name.Contains("MessageBox"));
            if (box != null)
            {
                caption = box.Text;
                box.Close();
            }
        };
        timer.Start();
        action();
        return caption;
    }

    public static void Pump(int milliseconds)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < milliseconds)
        {
            // DoEvents lets timers, including the panel's debounce timers, fire while the thread
            // waits.
            Application.DoEvents();
            System.Threading.Thread.Sleep(5);
        }
    }
}
