/*
 * A virtual-mode details list that shows the child entities loaded for a parent entity, keeps them
 * sorted, and reports selection, open, delete, focus and drag-drop actions through events and the
 * parent panel. m_BindItemList holds the rows in display order and m_EntityItemIndexDict maps each
 * entity id to its row, so every insert, remove or move updates both together. Selection is read
 * lazily from SelectedIndices into a cache that is cleared whenever rows or selection change, and
 * a debounce timer raises SelectedEntitiesChanged only when the set of selected ids differs from
 * the last one raised, while SelectItems and UpdateItem can also raise it directly for a single
 * selection. Bulk selection goes through ListView's non-public SetItemState by reflection, with
 * flags that silence SelectedIndexChanged and blank out virtual items while it runs. Typing builds
 * a prefix that is searched after each key and cleared after a pause.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using HookSuspension;
using Microsoft.Extensions.Logging;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.DragDrop;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.Library.WindowsAPI;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;

// ReSharper disable PossibleMultipleEnumeration

namespace PELDEBEX.Client.Entity;

/// <summary>
/// Requires ParentPanel to be set before loading, searching, sorting or raising selection, since
/// those paths call members on it without a null check.
/// </summary>
public class CtrlListView : ListView
{
    #region 静态成员

    private static readonly ILogger ls_logger;

    /// <summary>
    /// Win32 message and flag values: the mouse messages and key-state flags feed
    /// ScrollToItemAndClick, LVM_SETSELECTIONMARK sets the anchor a Shift-click extends from,
    /// WM_VSCROLL scrolls one line during a drag, and LVIS_SELECTED serves as both state and mask
    /// for SetItemState.
    /// </summary>
    private const int WM_VSCROLL = 0x0115;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int LVM_SETSELECTIONMARK = 0x1043;
    private const int MK_LBUTTON = 0x0001;
    private const int MK_SHIFT = 0x0004;
    private const int MK_CONTROL = 0x0008;
    private const int LVIS_SELECTED = 0x0002;

    /// <summary>
    /// Looks up ListView's non-public SetItemState(int, int, int) and binds it once into a
    /// delegate, so each later call passes the target list view as the first argument instead of
    /// going through MethodInfo.Invoke. The lookup must come before MakeSetItemState, which reads
    /// the field it fills.
    /// </summary>
    static CtrlListView()
    {
        ls_logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        m_SetItemStateMethod_ListView = typeof(ListView).GetMethod(
            name: "SetItemState",
            bindingAttr: BindingFlags.Instance | BindingFlags.NonPublic,
            binder: null,
            types: new[] { typeof(int), typeof(int), typeof(int) },
            modifiers: null);
        ms_SetItemState = MakeSetItemState();
        s_HighlightColor = Color.FromKnownColor(KnownColor.Highlight);
    }

    /// <summary>
    /// The delegate's first parameter receives the ListView instance, which makes CreateDelegate
    /// produce an open-instance delegate over the instance method.
    /// </summary>
    private static Action<ListView, int, int, int> MakeSetItemState()
    {
        return (Action<ListView, int, int, int>)Delegate.CreateDelegate(
            typeof(Action<ListView, int, int, int>), m_SetItemStateMethod_ListView);
    }

    #endregion

    #region 变量字段

    /// <summary>
    /// Maps each entity id to its row in m_BindItemList; every change to the list's order or length
    /// must be mirrored here, since selection restore, SelectItems, AddItem's duplicate check and
    /// UpdateItem all find rows through it.
    /// </summary>
    private readonly IDictionary<Guid, int> m_EntityItemIndexDict = new Dictionary<Guid, int>();

    /// <summary>
    /// Rows in display order; a row's position is the virtual item index the control asks for in
    /// RetrieveVirtualItem. Null until the first LoadItems.
    /// </summary>
    private IList<IListViewBindItem> m_BindItemList;

    /// <summary>
    /// Ids of the selection last reported through SelectedEntitiesChanged; the debounce tick
    /// compares against it so an unchanged selection is not reported again.
    /// </summary>
    private ISet<Guid> m_SelectedEntityIdSet = new HashSet<Guid>();

    /// <summary>
    ///     间隔：用于模糊查询时的输入计时
    /// </summary>
    private readonly int m_SearchDebounceInterval = Global.Global.EntityPanelSearchDebounceInterval;

    /// <summary>
    /// Restarted on every typed key; its tick clears the search prefix, so keys typed within one
    /// interval of each other form one prefix.
    /// </summary>
    private Timer m_TimerSearch;

    /// <summary>
    ///     模糊查询的输入字符
    /// </summary>
    private readonly StringBuilder m_TmpSearchString = new();

    /// <summary>
    ///     普通项字体
    /// </summary>
    private Font m_FontNormal;

    /// <summary>
    ///     选中项字体
    /// </summary>
    private Font m_FontSelected;

    /// <summary>
    /// One-shot debounce: OnSelectedEntitiesChanged and typing restart it, and its tick stops it
    /// before deciding whether to raise the event.
    /// </summary>
    private Timer m_TimerSelectedEntitiesChanged;

    /// <summary>
    ///     间隔：用于更新选中项 label 显示
    /// </summary>
    private readonly int m_SelectedEntitiesChangedDebounceInterval =
        Global.Global.EntityPanelSelectedIndexChangedDebounceInterval;

    /// <summary>
    /// Cached selection; null marks it stale. _MarkSelectedEntitiesNotValid sets both fields to
    /// null and UpdateSelectedEntities refills them together from SelectedIndices, so the two
    /// always describe the same selection.
    /// </summary>
    private IList<IEntityItem> m_SelectedEntities;
    private ISet<int> m_SelectedItemIndexSet;

    /// <summary>
    ///     是否正在批量选择项（选中全部项）
    /// </summary>
    private bool m_SelectingItemsInBatch;

    /// <summary>
    ///     是否设置 selected 属性
    /// </summary>
    private bool m_SettingSelected;

    /// <summary>
    ///     ListView 的内容父面板
    /// </summary>
    private IListViewParent m_ParentPanel;

    /// <summary>
    ///     ListView 非公开方法（index, state, mask）的反射信息
    /// </summary>
    private static readonly MethodInfo m_SetItemStateMethod_ListView;

    /// <summary>
    ///     上述方法的委托，用于设置项的选中状态
    /// </summary>
    private static readonly Action<ListView, int, int, int> ms_SetItemState;

    /// <summary>
    /// Delegate cached on first use so cross-thread raises do not build a new delegate each time.
    /// </summary>
    private Action m_RaiseSelectedEntitiesChanged;

    /// <summary>
    /// Set by LoadItems and passed as the parent argument of every raised event.
    /// </summary>
    public IEntityItem ParentEntity;
    public EntityRelationType ParentRelation;

    /// <summary>
    /// Context stored by SelectItems for the next raise; _RaiseSelectedEntitiesChanged resets both
    /// after use, so they accompany one raise only.
    /// </summary>
    private ItemType m_SelectedContentType;

    private Item m_SelectedItem;

    /// <summary>
    /// Read by OnMouseDown and cleared by OnMouseUp; while true, a mouse press does not move
    /// m_SelectedPoint.
    /// </summary>
    private bool m_StartedDrag;

    /// <summary>
    /// Screen position of the last mouse press, passed to DrawDragCursor when a drag starts.
    /// </summary>
    private Point m_SelectedPoint;

    /// <summary>
    /// Owns both timers, so disposing it in Dispose disposes them.
    /// </summary>
    private System.ComponentModel.IContainer components;

    #region 拖动

    /// <summary>
    ///     上一次进入拖动滚动区域的时间
    /// </summary>
    private DateTime m_DragOverTimeStart;

    /// <summary>
    ///     上一次拖动到达项边缘时滚动项的时间
    /// </summary>
    private DateTime m_DragOverTimeScrollUp = DateTime.UtcNow;

    /// <summary>
    ///     上一次拖动到达项边缘时滚动项的时间
    /// </summary>
    private DateTime m_DragOverTimeScrollDown = DateTime.UtcNow;

    /// <summary>
    ///     拖动时是否开始计算 Drag over 动作
    /// </summary>
    private bool m_DragOverInScrollZone;

    /// <summary>
    ///     默认高亮颜色
    /// </summary>
    private static readonly Color s_HighlightColor;

    /// <summary>
    ///     当前拖动项高亮区域
    /// </summary>
    private Rectangle m_DragOverRectangle = Rectangle.Empty;

    /// <summary>
    /// Cursor in effect when a drag starts, restored after DoDragDrop returns; the three cursors
    /// after it are drawn per drag and released by _ReleaseDragCursor.
    /// </summary>
    private Cursor m_OriginalCursor;
    private Cursor m_OwnDragCursor;
    private Cursor m_OwnDragLinkCursor;

    private Cursor m_OwnDragNoOpCursor;

    #endregion

    #endregion

    #region 构造

    /// <summary>
    /// InitializeComponent must run first: InitializeView copies Font into the normal and bold
    /// fonts and creates the timers inside components.
    /// </summary>
    public CtrlListView()
    {
        InitializeComponent();

        InitializeView();

        InitializeEventHandlers();
    }

    public IListViewParent ParentPanel
    {
        get => m_ParentPanel;
        set => m_ParentPanel = value;
    }

    /// <summary>
    /// Sets the font from which InitializeView derives m_FontNormal and the bold m_FontSelected.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
    }

    /// <summary>
    /// Only the bold font is created by this class; m_FontNormal is the control's own Font and is
    /// not disposed here. The timers go with components.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
            m_FontSelected.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// In virtual mode rows come only from RetrieveVirtualItem and the row count from
    /// VirtualListSize, so the control itself never holds the entities.
    /// </summary>
    private void InitializeView()
    {
        SuspendLayout();
        VirtualMode = true; //设置为虚拟模式
        BorderStyle = BorderStyle.None;
        View = View.Details;
        FullRowSelect = true;
        AllowDrop = true;
        HeaderStyle = ColumnHeaderStyle.None;
        HideSelection = false;
        // ReSharper disable once StringLiteralTypo
        Columns.Add("Head1", 60, HorizontalAlignment.Left);
        // Width starts at 0; OnSizeChanged resizes the single column each time Width changes.
        Width = 0;

        // Double buffering reduces flicker; EnableNotifyMessage turns on the calls to
        // OnNotifyMessage.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.EnableNotifyMessage, true);

        // Both timers are placed in components, so they are disposed with the control; their
        // intervals come from global settings read when the fields are initialised.
        m_TimerSearch = new Timer(components) { Interval = m_SearchDebounceInterval };
        m_TimerSearch.Tick += Timer_Search_Tick;

        m_TimerSelectedEntitiesChanged = new Timer(components) { Interval = m_SelectedEntitiesChangedDebounceInterval };
        m_TimerSelectedEntitiesChanged.Tick += Timer_SelectedEntitiesChanged_Tick;

        SmallImageList = ControlIconList.ImageList;
        LargeImageList = ControlIconList.ImageList;
        // The normal font is the control's Font itself and the selected font a bold copy; SetItem
        // picks between them per row.
        m_FontNormal = Font;
        m_FontSelected = new Font(Font, FontStyle.Bold);

        ResumeLayout(false);
    }

    protected override void OnNotifyMessage(Message m)
    {
        //Filter out the WM_ERASEBKGND message
        if (m.Msg != 0x14)
        {
            base.OnNotifyMessage(m);
        }
    }

    /// <summary>
    /// SelectedIndexChanged feeds the debounce, RetrieveVirtualItem builds each visible row on
    /// demand, and Enter reports the current selection when the list gets focus.
    /// </summary>
    private void InitializeEventHandlers()
    {
        Enter += this_Enter;
        RetrieveVirtualItem += ListView_RetrieveVirtualItem;
        SelectedIndexChanged += EntityListView_SelectedIndexChanged;
    }

    #endregion

    #region 重写方法

    /// <summary>
    /// Taken from Cursor.Position in screen coordinates rather than from e; OnItemDrag passes it to
    /// DrawDragCursor.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (m_StartedDrag == false)
        {
            m_SelectedPoint = Cursor.Position;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        m_StartedDrag = false;
    }

    /// <summary>
    /// Finds the row under the pointer from screen coordinates, passing true, whereas the drag
    /// handlers convert to client coordinates and pass false; a double-click off any row raises
    /// nothing. The event carries just that one entity, not the whole selection.
    /// </summary>
    protected override void OnDoubleClick(EventArgs e)
    {
        base.OnDoubleClick(e);
        var item = (EntityListViewItem)PELDEBEX.Library.FormLibrary.Common.FindListViewItem(
            this, Cursor.Position.X, Cursor.Position.Y, true);
        if (item != null)
        {
            var entities = new List<IEntityItem>(1) { item.ListViewBindItem.EntityItem };
            DoubleClickEntity?.Invoke(this, null, entities, ParentEntity, ItemType.None, null);
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        if (Columns.Count != 0)
        {
            // Leaves 21 pixels of the control's width outside the single column; for Width 300 the
            // column gets 279.
            Columns[0].Width = Width - 21;
        }

        base.OnSizeChanged(e);
    }

    /// <summary>
    /// Handles Ctrl+A, Enter, Delete and type-ahead itself and suppresses their key press; every
    /// other key goes to the base ListView.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e is { KeyCode: Keys.A, Control: true })
        {
            var itemList = m_BindItemList;
            if (itemList != null && itemList.Count > 0)
            {
                try
                {
                    // m_SettingSelected keeps SelectedIndexChanged from restarting the debounce
                    // for each row, and m_SelectingItemsInBatch makes RetrieveVirtualItem hand
                    // back blank items while the whole list is selected; the single
                    // OnSelectedEntitiesChanged after the finally reports the result once.
                    m_SettingSelected = true;
                    m_SelectingItemsInBatch = true;
                    BeginUpdate();
                    // Index -1 selects every row in one call.
                    SetItemState(-1, true);
                    Items[0].Focused = true;
                }
                finally
                {
                    EndUpdate();
                    m_SettingSelected = false;
                    m_SelectingItemsInBatch = false;
                }

                OnSelectedEntitiesChanged();
            }

            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Return)
        {
            // Acts on the whole current selection, which may be empty.
            OpenEntities?.Invoke(this, null, SelectedEntities, ParentEntity, ItemType.None, null);
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Delete)
        {
            DeleteEntities?.Invoke(this, null, SelectedEntities, ParentEntity, ItemType.None, null);
            e.SuppressKeyPress = true;
        }
        else if (
            e.KeyCode == Keys.NumPad0 || char.IsLetterOrDigit((char)e.KeyCode) || char.IsWhiteSpace((char)e.KeyCode))
        {
            // The cast treats the key code as a character: A–Z give 'A'–'Z', D0–D9 give '0'–'9'
            // and Space gives ' '. NumPad1–NumPad9 (97–105) cast to the letters 'a'–'i' and so
            // pass IsLetterOrDigit, but NumPad0 (96) casts to '`', which is why it is tested on
            // its own. Here numpad keys are turned back into digits: NumPad7 is 103 − 96 = 7.
            if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
            {
                var num = (int)e.KeyCode - (int)Keys.NumPad0;
                m_TmpSearchString.Append(num);
            }
            else
            {
                // Letters are appended upper case; every comparison uses OrdinalIgnoreCase, so
                // case does not matter.
                m_TmpSearchString.Append((char)e.KeyCode);
            }

            // Both timers are stopped while the list is searched and the selection moved, then
            // restarted below, so the prefix lives on and the selection event waits until typing
            // pauses.
            m_TimerSearch.Stop();
            m_TimerSelectedEntitiesChanged.Stop();
            // The whole prefix typed so far is matched, so typing 'b' then 'r' moves from the
            // first B row to the first row starting with 'Br'.
            var index = FindItemIndex();
            if (index != -1)
            {
                try
                {
                    // m_SettingSelected is not set, so any SelectedIndexChanged raised while the
                    // selection is replaced with the single match goes through the normal
                    // debounce.
                    BeginUpdate();
                    SelectedIndices.Clear(); //先清除
                    SelectedIndices.Add(index);
                    EnsureVisible(index);
                    Items[index].Focused = true;
                }
                finally
                {
                    EndUpdate();
                }
            }

            e.SuppressKeyPress = true;
            m_TimerSelectedEntitiesChanged.Start();
            m_TimerSearch.Start();
        }
        else
        {
            base.OnKeyDown(e);
        }
    }

    /// <summary>
    /// Marshals to the UI thread with a blocking Invoke when called from another thread once the
    /// handle exists; otherwise runs on the calling thread.
    /// </summary>
    public void RaiseSelectedEntitiesChanged()
    {
        if (InvokeRequired && Created && IsHandleCreated)
        {
            m_RaiseSelectedEntitiesChanged ??= _RaiseSelectedEntitiesChanged;

            Invoke(m_RaiseSelectedEntitiesChanged);
        }
        else
        {
            _RaiseSelectedEntitiesChanged();
        }
    }

    /// <summary>
    /// Consumes the content type and item set by SelectItems: they are read before the raise and
    /// reset after it, so a later raise from the timer carries ItemType.None and null.
    /// </summary>
    private void _RaiseSelectedEntitiesChanged()
    {
        var contentType = m_SelectedContentType;
        var item = m_SelectedItem;
        _EntitySelected(this, null, SelectedEntities, ParentEntity, contentType, item);
        m_SelectedContentType = ItemType.None;
        m_SelectedItem = null;
    }

    /// <summary>
    /// Raises SelectedEntitiesChanged and then asks the parent panel to refresh its buttons;
    /// ParentPanel must be set.
    /// </summary>
    private void _EntitySelected(object sender, ISinglePanel panel, IList<IEntityItem> entities,
        IEntityItem parentEntity, ItemType contentType, Item item)
    {
        SelectedEntitiesChanged?.Invoke(sender, panel, entities, parentEntity, contentType, item);

        //设置按键部分的 enabled
        m_ParentPanel._SetButtons(true);
    }

    #endregion

    #region 选中项变化

    /// <summary>
    ///     获取选中的实体项
    /// </summary>
    public IList<IEntityItem> SelectedEntities
    {
        // Before the handle exists there is no selection to read, so a fresh empty list is
        // returned. Afterwards the cache is refilled if stale and copied, so callers can change
        // the returned list without touching the cache.
        get
        {
            if (!(Created && IsHandleCreated))
            {
                return new List<IEntityItem>();
            }

            UpdateSelectedEntities();

            return new List<IEntityItem>(m_SelectedEntities);
        }
    }

    #endregion

    #region 模糊查询

    /// <summary>
    ///     根据输入的字符查找第一个以其开头的项的索引
    /// </summary>
    private int FindItemIndex()
    {
        // An empty prefix matches nothing, so a search only happens after at least one key.
        if (m_TmpSearchString.Length == 0)
        {
            return -1;
        }

        var searchText = m_TmpSearchString.ToString();
        ls_logger.LogDebug("[Search] Text: {SearchText}", searchText);

        // Binary search is taken only when rows are sorted by name and ShowType is false; it
        // relies on that order agreeing with an ordinal case-insensitive order of Text, reversed
        // for descending. Any other order falls back to a linear scan for the first row whose Text
        // starts with the prefix.
        var sortOrder = m_ParentPanel._GetEntityComparer().SortOrder;
        if (m_ParentPanel._GetEntityComparer().SortOptions == SortOptions.Name &&
            !m_ParentPanel._GetEntityComparer().ShowType)
        {
            // 按名称排序时使用二分查找
            return BinarySearchPrefix(searchText, sortOrder == SortOrder.Ascending ? 1 : -1);
        }

        for (var index = 0; index < m_BindItemList.Count; index++)
        {
            if (m_BindItemList[index].Text.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    ///     在已排序的项中二分查找前缀匹配的第一项
    /// </summary>
    /// <param name="searchText">查找的前缀</param>
    /// <param name="direction">1 为升序，-1 为降序</param>
    private int BinarySearchPrefix(string searchText, int direction)
    {
        // Binary search on each Text cut to the prefix length. For ascending rows Alpha, Beta,
        // Bravo, Charlie and prefix 'br': mid 1 gives 'Be', which is less, so low becomes 2; mid 2
        // gives 'Br', equal, and 2 is returned. Multiplying by direction flips the comparison for
        // descending lists.
        var low = 0;
        var high = m_BindItemList.Count - 1;
        while (low <= high)
        {
            var mid = low + ((high - low) / 2);
            var result = direction * string.Compare(
                GetTextPrefix(mid, searchText.Length), searchText, StringComparison.OrdinalIgnoreCase);

            if (result < 0)
            {
                low = mid + 1;
            }
            else if (result > 0)
            {
                high = mid - 1;
            }
            else
            {
                // 向前查找第一个匹配项
                while (mid > low && StringUtils.EqualsInvariant(GetTextPrefix(mid - 1, searchText.Length), searchText))
                {
                    mid--;
                }

                // The walk back stops at low, since every row below low already compared less than
                // the prefix. With prefix 'b' the first probe lands on Beta at 1; Alpha does not
                // match, so 1 is returned.
                return mid;
            }
        }

        return -1;
    }

    /// <summary>
    /// Texts shorter than length are returned whole: 'Al' cut to 3 stays 'Al', which compares less
    /// than 'alp', so the search moves right.
    /// </summary>
    private string GetTextPrefix(int index, int length)
    {
        var text = m_BindItemList[index].Text;
        return text.Substring(0, Math.Min(text.Length, length));
    }

    #endregion

    #region 刷新显示

    /// <summary>
    /// Invalidate makes the control repaint, and in virtual mode repainted rows come from
    /// RetrieveVirtualItem.
    /// </summary>
    public void ChangeDisplayText()
    {
        Invalidate();
    }

    /// <summary>
    /// Snapshots the selection first and restores it by entity id at the end, since rows and their
    /// indices change in both branches.
    /// </summary>
    public void ShowDisabled(bool showDisabled)
    {
        var (selectedEntities, selectedItemIndexSet) = _GetDisplayStatus();

        if (showDisabled)
        {
            // Rows filtered out earlier are not kept, so reaching them again takes a full reload;
            // LoadItems applies DisplaySort.ShowDisabledOptions per type. Emptying the saved index
            // set afterwards makes _ResetDisplayStatus see a difference and reselect whatever
            // survived.
            LoadItems(ParentEntity, ParentRelation);
            // LoadItems empties the list first, which drops the selection even where its indices stay.
            selectedItemIndexSet.Clear();
        }
        else
        {
            var stopwatch = Stopwatch.StartNew();
            // Hiding drops every disabled entity, regardless of the per-type options; the
            // remaining rows keep their sorted order, so only the index map needs rebuilding.
            m_BindItemList = m_BindItemList.Where(i => !i.EntityItem.IfDisabled).ToList();
            _UpdateItemIndexDict();
            stopwatch.Stop();
            ls_logger.LogInformation(
                "【Sort】 {Milliseconds}ms (MountOnListView)",
                stopwatch.ElapsedMilliseconds
            );

            stopwatch.Restart();
            VirtualListSize = m_BindItemList.Count;
            stopwatch.Stop();
            ls_logger.LogInformation(
                "【SetVirtualListSize】 {Milliseconds}ms (MountOnListView)",
                stopwatch.ElapsedMilliseconds
            );

            ItemCountChanged?.Invoke(this, new ItemCountChangedEventArgs(m_BindItemList.Count));
        }

        _ResetDisplayStatus(selectedEntities, selectedItemIndexSet);
    }

    #endregion

    #region 选中项

    /// <summary>
    ///     批量选中指定的实体项，并使第一个选中项可见
    /// </summary>
    public void SelectItems(IList<IEntityItem> entityItems, ItemType contentType, Item item = null)
    {
        // The item and content type are stored before any early return, so they travel with the
        // next raise even when nothing here gets selected.
        m_SelectedItem = item;

        m_SelectedContentType = contentType;

        if (entityItems == null || entityItems.Count == 0)
        {
            return;
        }

        ISet<int> indexSet = new HashSet<int>();
        int? minIndex = null;
        foreach (var entityItem in entityItems)
        {
            var type = entityItem.EntityType;

            // A disabled entity whose type hides disabled items has no row; a message box is shown
            // for each such entity and it is skipped. Entities that are simply absent from the
            // list are skipped silently below.
            if (entityItem.IfDisabled && !DisplaySort.ShowDisabledOptions[type])
            {
                //系统设置里禁用项可见时，才可视
                // ReSharper disable once StringLiteralTypo
                var entityName = type switch
                {
                    EntityType.Company => EntityName.Company,
                    EntityType.Contact => EntityName.Contact,
                    EntityType.SalesProject => EntityName.Project,
                    _ => "NONE"
                };
                MessageBox.Show(
                    LanguageService.GetString("SEARCH_FOR_ENTITIES_DISABLED_FAMILIAR", entityName, entityItem.Name),
                    LanguageService.ProductName);
                continue;
            }

            if (!m_EntityItemIndexDict.TryGetValue(entityItem.Id, out var index))
            {
                continue;
            }

            indexSet.Add(index);

            // minIndex is the lowest index selected. It is the item that is scrolled into view and
            // focused.
            minIndex = Math.Min(minIndex ?? index, index);
        }

        // Nothing selectable: the current selection is left as it was and no event is raised.
        if (indexSet.Count == 0)
        {
            return;
        }

        // Indices are unique and in range, so a count equal to the row count means every row; with
        // 5 rows mapping to {0, 1, 2, 3, 4} one select-all call replaces per-row work.
        if (indexSet.Count == m_BindItemList.Count)
        {
            // 全选时转到全选逻辑
            try
            {
                // Same flags as Ctrl+A, so the batch raises no per-row events and builds no rows;
                // minIndex is 0 here because every index is present.
                m_SettingSelected = true;
                m_SelectingItemsInBatch = true;
                BeginUpdate();
                SetItemState(-1, true);
                Focus();
                EnsureVisible(minIndex!.Value);
                Items[minIndex!.Value].Focused = true;
            }
            finally
            {
                EndUpdate();
                m_SettingSelected = false;
                m_SelectingItemsInBatch = false;
            }
        }
        else
        {
            // _SetSelected clears the old selection and sets exactly indexSet, then focuses and
            // scrolls to minIndex.
            _SetSelected(indexSet, minIndex!.Value);
        }

        OnSelectedEntitiesChanged();
        // A single selection is raised at once as well as through the debounce. Its id set is kept
        // first: the tick compares id sets, so the same set does not fire a second time.
        if (indexSet.Count == 1)
        {
            m_SelectedEntityIdSet = new HashSet<Guid>(SelectedEntities.Select(ib => ib.Entity.Id));
            RaiseSelectedEntitiesChanged();
        }
    }

    #endregion

    public event MultiEntityEventHandler SelectedEntitiesChanged;

    public event MultiEntityEventHandler OpenEntities;
    public event MultiEntityEventHandler DeleteEntities;
    public event MultiEntityEventHandler PanelReceiveFocus;

    public event MultiEntityEventHandler DoubleClickEntity;

    public event EventHandler<ItemCountChangedEventArgs> ItemCountChanged;

    /// <summary>
    ///     加载父实体下的项目
    /// </summary>
    public void LoadItems(IEntityItem parentEntity, EntityRelationType parentRelation)
    {
        ParentEntity = parentEntity;
        ParentRelation = parentRelation;

        try
        {
            // Emptying the list first discards the old rows and selection before the new ones are
            // built, and marking the cache stale stops any later read from using rows that no
            // longer exist.
            VirtualListSize = 0;
            _MarkSelectedEntitiesNotValid();
            var stopwatch = Stopwatch.StartNew();
            // The parent panel's _LoadItems runs inside LoadEntitiesWorker; the list it returns,
            // or null, is used directly below.
            var itemList = new LoadEntitiesWorker(
                    parentEntity, parentRelation, m_ParentPanel._LoadItems)
                .Run(null, true, false, Global.Global.FrmMain);

            // A null result leaves the list empty and disables the control; any other result, even
            // an empty list, enables it.
            if (itemList == null)
            {
                itemList = new List<IEntityItem>();
                Enabled = false;
            }
            else
            {
                Enabled = true;
            }

            stopwatch.Stop();
            ls_logger.LogInformation(
                "【Load】 {Milliseconds}ms (MountOnListView)",
                stopwatch.ElapsedMilliseconds
            );

            stopwatch.Restart();
            var bindItemList = new List<IListViewBindItem>();
            var comparer = m_ParentPanel._GetEntityComparer();
            // Disabled entities are kept only when their type's option shows them. Each kept
            // entity is cloned into a new bind item from the parent panel, and every bind item
            // gets the one comparer used to sort them.
            foreach (var entityItem in itemList)
            {
                var type = entityItem.EntityType;
                if (!(DisplaySort.ShowDisabledOptions[type] || entityItem.IfDisabled == false))
                {
                    continue;
                }

                var bindItem = m_ParentPanel._NewBindItem();
                bindItem.EntityItem = entityItem.Clone();

                bindItem.EntityComparer = comparer;
                bindItemList.Add(bindItem);
            }

            stopwatch.Stop();
            ls_logger.LogInformation(
                "【ConvertToBindItem】 {Milliseconds}ms (MountOnListView)",
                stopwatch.ElapsedMilliseconds
            );

            stopwatch.Restart();
            // List.Sort is not stable, so rows the comparer treats as equal may come out in any
            // order; SortAndResetPrevSelectedIndices uses the stable OrderBy instead.
            bindItemList.Sort(comparer);
            m_BindItemList = bindItemList;
            stopwatch.Stop();
            ls_logger.LogInformation(
                "【Sort】 {Milliseconds}ms (MountOnListView)",
                stopwatch.ElapsedMilliseconds
            );

            stopwatch.Restart();
            // The map is built after sorting, since it records final row positions.
            _UpdateItemIndexDict();
            stopwatch.Stop();
            ls_logger.LogInformation(
                "【GenerateVirtualItem】 {Milliseconds}ms (MountOnListView)",
                stopwatch.ElapsedMilliseconds
            );

            stopwatch.Restart();
            VirtualListSize = m_BindItemList.Count;
            stopwatch.Stop();
            ls_logger.LogInformation(
                "【SetVirtualListSize】 {Milliseconds}ms (MountOnListView)",
                stopwatch.ElapsedMilliseconds
            );

            ItemCountChanged?.Invoke(this, new ItemCountChangedEventArgs(m_BindItemList.Count));
        }
        catch (Exception ex)
        {
            // Any failure during loading or building is logged and reported with a warning box
            // instead of reaching the caller.
            ls_logger.LogError(ex, "【Error】 Loading ListView items.");
            _ = PELDEBEXMessageBox.Show(this, LanguageService.GetString("GENERAL_INTERNET_DOWN"),
                LanguageService.GetString("TITLE_WARNING"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }

    #region ListView 内容更新

    /// <summary>
    ///     按排序位置添加项目
    /// </summary>
    public void AddItem(IListViewBindItem bindItem)
    {
        // Ignored when its disabled entity would be hidden, and when the id already has a row, so
        // adding the same entity twice leaves one row.
        var type = bindItem.EntityItem.EntityType;
        if (!DisplaySort.ShowDisabledOptions[type] && bindItem.EntityItem.IfDisabled)
        {
            return;
        }

        if (m_EntityItemIndexDict.ContainsKey(bindItem.EntityItem.Id))
        {
            return;
        }

        var (selectedEntities, selectedItemIndexSet) = _GetDisplayStatus();
        // With no current row _GenerateIndex searches the whole list and returns the index after
        // which to insert, hence + 1. For rows A, C, E and new D: D lies between A and E, the
        // probe at C moves left to 1, C and E are adjacent, 1 is returned and D goes in at 2. An
        // empty list, or an item not greater than the first row, returns -1 and goes in at 0.
        var index = _GenerateIndex(m_BindItemList, index: -1, currItem: null, bindItem) + 1;

        m_BindItemList.Insert(index, bindItem);
        // Rows at or after the insert position move up by one in the map before the new id is
        // entered.
        _UpdateItemIndexDict(bindItem.EntityItem.Id, -1, index);

        VirtualListSize = m_BindItemList.Count;
        // Selected rows at or after the insert point have shifted, so the saved entities are
        // reselected at their new indices.
        _ResetDisplayStatus(selectedEntities, selectedItemIndexSet);

        ItemCountChanged?.Invoke(this, new ItemCountChangedEventArgs(m_BindItemList.Count));
    }

    /// <summary>
    ///     更新属性项目
    /// </summary>
    public void UpdateItem(IListViewBindItem bindItem)
    {
        var entityId = bindItem.EntityItem.Id;
        var type = bindItem.EntityItem.EntityType;
        // An entity that became disabled while its type hides disabled items loses its row instead
        // of being updated.
        if (!DisplaySort.ShowDisabledOptions[type] && bindItem.EntityItem.IfDisabled)
        {
            // 如果是禁用实体，则删除
            RemoveItem(entityId);
            return;
        }

        // Entities without a row are not added here; AddItem does that.
        if (!m_EntityItemIndexDict.TryGetValue(entityId, out var index))
        {
            return;
        }

        var (selectedEntities, selectedItemIndexSet) = _GetDisplayStatus();

        var currItem = m_BindItemList[index];
        // _GenerateIndex returns the final position after the old row is removed, or index itself
        // when the new data sorts in the same place. Example: rows A, C, E, G with A renamed F:
        // the range becomes 1..3, the probe at E moves left to 2, E and G are adjacent, so 2 is
        // returned; after RemoveAt(0) and Insert(2) the rows are C, E, F, G.
        var newIndex = _GenerateIndex(m_BindItemList, index, currItem, bindItem);
        if (newIndex != index)
        {
            m_BindItemList.RemoveAt(index);
            m_BindItemList.Insert(newIndex, bindItem);
            // For a move from 0 to 2 the map lowers C and E by one and sets the moved id to 2; G
            // keeps 3.
            _UpdateItemIndexDict(entityId, index, newIndex);

            // When the moved entity was the single selection, SelectItems follows it to its new
            // row and raises the change at once, carrying the stored content type.
            if (selectedEntities.Count == 1 && selectedEntities[0].Entity.Id == bindItem.EntityItem.Id)
            {
                SelectItems(selectedEntities, m_SelectedContentType);
            }
            else
            {
                _ResetDisplayStatus(selectedEntities, selectedItemIndexSet);
            }

            // Every row between the old and new positions changed, so the whole control is
            // repainted.
            Invalidate();
        }
        else
        {
            // 仅更新项，不重建索引
            m_BindItemList[newIndex] = bindItem;
            // Same row, new data: the cache still holds the old entity object for this row, so it
            // is cleared and only this row redrawn. A single selected entity is raised at once,
            // because the debounce tick compares ids only and would see no change.
            _MarkSelectedEntitiesNotValid();
            RedrawItems(newIndex, newIndex, false);
            if (selectedEntities.Count == 1 && selectedEntities[0].Entity.Id == bindItem.EntityItem.Id)
            {
                RaiseSelectedEntitiesChanged();
            }
        }
    }

    /// <summary>
    ///     删除属性项目
    /// </summary>
    /// <param name="entityId"></param>
    public bool RemoveItem(Guid entityId)
    {
        // Returns false without touching anything when the id has no row.
        if (m_EntityItemIndexDict.TryGetValue(entityId, out var index))
        {
            var (selectedEntities, selectedItemIndexSet) = _GetDisplayStatus();
            m_BindItemList.RemoveAt(index);
            // Rows after the removed one move down by one and the id is dropped from the map.
            _UpdateItemIndexDict(entityId, index, -1);

            VirtualListSize = m_BindItemList.Count;
            // With no rows left the selection is simply gone and nothing is reselected.
            if (m_BindItemList.Count > 0)
            {
                var newSelectedItemIndexSet = new HashSet<int>();
                foreach (var entityItem in selectedEntities)
                {
                    if (m_EntityItemIndexDict.TryGetValue(entityItem.Id, out var itemIndex))
                    {
                        newSelectedItemIndexSet.Add(itemIndex);
                    }
                }

                // When none of the previously selected entities remain, including when nothing was
                // selected, the row that took the removed one's place is selected, or the new last
                // row if the last was removed. With 5 rows, removing index 4 selects 3; removing
                // index 2 selects the former index 3, now at 2.
                if (newSelectedItemIndexSet.Count == 0)
                {
                    var newIndex = index == m_BindItemList.Count ? index - 1 : index;
                    try
                    {
                        BeginUpdate();
                        SelectedIndices.Clear();
                        SelectedIndices.Add(newIndex);
                        Items[newIndex].Focused = true;
                    }
                    finally
                    {
                        EndUpdate();
                    }
                }
                else
                {
                    // Otherwise the survivors are reselected at their shifted indices; rows before
                    // the removed one keep their indices, so if the removed row was unselected and
                    // every selected row lay before it, nothing is reselected.
                    _ResetDisplayStatus(selectedEntities, selectedItemIndexSet);
                }
            }

            ItemCountChanged?.Invoke(this, new ItemCountChangedEventArgs(m_BindItemList.Count));
            return true;
        }

        return false;
    }

    /// <summary>
    ///     重新排序，原有的选择索引失效。
    /// </summary>
    public void SortAndResetPrevSelectedIndices()
    {
        // Re-sorts with the panel's current comparer; OrderBy is stable, so rows the comparer
        // treats as equal keep their current relative order. The map is then rebuilt and the saved
        // selection reselected by id.
        var (selectedEntities, selectedItemIndexSet) = _GetDisplayStatus();
        var comparer = m_ParentPanel._GetEntityComparer();
        m_BindItemList = m_BindItemList.OrderBy(b => b, comparer).ToList();
        _UpdateItemIndexDict();
        _ResetDisplayStatus(selectedEntities, selectedItemIndexSet);

        Invalidate();
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// Fills a virtual row from its bind item on every request, and each call replaces
    /// bindItem.EntityItem with the result of Clone before storing the bind item on the row.
    /// </summary>
    private void SetItem(EntityListViewItem item, IListViewBindItem bindItem)
    {
        item.Name = bindItem.EntityItem.Entity.Id.ToString();
        bindItem.EntityItem = bindItem.EntityItem.Clone();
        item.ListViewBindItem = bindItem;
        item.ImageIndex = bindItem.ImageIndex;
        item.Text = bindItem.Text;

        // Bold marks selected rows, and the colour shows state: dark grey for disabled entities,
        // the shared-entity colour when the owner differs from the logged-in user, otherwise the
        // list's ForeColor. Disabled is checked first; the entity must implement IOwnerBase, or
        // the cast throws.
        var font = item.Selected ? m_FontSelected : m_FontNormal;
        if (bindItem.EntityItem.IfDisabled)
        {
            item.Font = font;
            item.ForeColor = Color.DarkGray;
            item.BackColor = BackColor;
        }
        else if (((IOwnerBase)bindItem.EntityItem).OwnerId != Global.Global.LoginUserId)
        {
            item.Font = font;
            item.ForeColor = LookAndFeel.SharedEntityColor;
            item.BackColor = BackColor;
        }
        else
        {
            item.Font = font;
            item.ForeColor = ForeColor;
            item.BackColor = BackColor;
        }
    }

    /// <remarks>
    ///     考虑到效率的问题，该实现不是递归的。
    /// </remarks>
    private int _GenerateIndex(IList<IListViewBindItem> itemList, int index, IListViewBindItem currItem,
        IListViewBindItem bindItem)
    {
        // Two uses: with index -1 and no current row it returns the position after which a new row
        // goes, from -1 to count - 1; with a current row at index it returns that row's final
        // position once it is removed and reinserted. The search range never contains index, so
        // index < left means the row moves right and index > right means it moves left.
        if (itemList.Count == 0)
        {
            return -1;
        }

        var count = itemList.Count;
        var (left, right) = _GenerateRange(index, count, currItem, bindItem);

        // An empty range means no move: an equal comparison, or the row already first when it
        // sorts lower, or already last when it sorts higher (for the last of 4 rows sorting higher
        // the range is 4..3).
        if (left == -1 || right == -1 || left > right)
        {
            return index;
        }

        var comparer = m_ParentPanel._GetEntityComparer();

        // 二分查找算法
        while (true)
        {
            var leftItem = itemList[left];
            var rightItem = itemList[right];

            var leftCompareResult = comparer.Compare(bindItem, leftItem);
            var rightCompareResult = comparer.Compare(bindItem, rightItem);

            // Moving right, removing the row shifts everything in the range down by one, so left -
            // 1 keeps it in place, right puts it last, and left puts it just after the old left
            // row.
            if (index < left)
            {
                if (leftCompareResult <= 0)
                {
                    // 项排在左边或者左相等
                    return left - 1;
                }

                if (rightCompareResult > 0)
                {
                    // 项排在右边
                    return right;
                }

                if (left + 1 == right) return left; // 相邻，定位到右边项的左边
            }
            else if (index > right)
            {
                // Moving left, rows in the range do not shift, so left puts it first, right + 1
                // (its own index) keeps it in place, and right puts it just before the old right
                // row.
                if (leftCompareResult < 0)
                {
                    // 项排在左边
                    return left;
                }

                if (rightCompareResult >= 0)
                {
                    // 项排在右边或者右相等
                    return right + 1;
                }

                if (left + 1 == right) return right; // 相邻，定位到左边项的右边
            }

            // Both ends now bound the item strictly and are not adjacent, so the middle row
            // narrows the range. The end moved to mid still holds a row known to be on that side,
            // so the range shrinks until the ends are adjacent.
            var midIndex = (left + right) / 2;
            var midItem = itemList[midIndex];
            var midCompareResult = comparer.Compare(bindItem, midItem);

            if (midCompareResult > 0)
            {
                left = midIndex;
            }

            if (midCompareResult < 0)
            {
                right = midIndex;
            }

            if (midCompareResult != 0)
            {
                continue;
            }

            // An equal middle row ends the search with the item placed beside it on the side it
            // came from: moving left it goes just after that row, moving right or being inserted
            // it goes just before it. index never equals mid, since mid lies inside the range.
            if (index > midIndex)
            {
                // 定位到中间项的右边
                return midIndex + 1;
            }

            if (index < midIndex)
            {
                // 定位到中间项的左边
                return midIndex - 1;
            }
        }
    }

    /// <summary>
    ///     生成二分查找的索引区间
    /// </summary>
    /// <remarks>
    ///     当 currItem 为 null 时，可以用来确定是插入的下标索引，否则可以是更新元素后的下标索引
    /// </remarks>
    private (int left, int right) _GenerateRange(int index, int count, IListViewBindItem currItem,
        IListViewBindItem item)
    {
        // With no current row the whole list is searched. Otherwise the new data is compared with
        // the row's old data: greater searches after it, less searches before it, and equal
        // returns (-1, -1) so _GenerateIndex keeps index.
        if (currItem == null)
        {
            return (0, count - 1);
        }

        var comparer = m_ParentPanel._GetEntityComparer();

        var compare = comparer.Compare(item, currItem);
        int left;
        int right;

        if (compare > 0)
        {
            left = index + 1;
            right = count - 1;
        }
        else if (compare < 0)
        {
            left = 0;
            right = index - 1;
        }
        else
        {
            left = -1;
            right = -1;
        }

        return (left, right);
    }

    /// <summary>
    ///     生成虚拟项的索引列表（仅管理索引映射，不处理选中状态）
    /// </summary>
    private void _UpdateItemIndexDict()
    {
        // Full rebuild; Dictionary.Add throws on a repeated key, so m_BindItemList must not hold
        // the same entity id twice. The selection cache is marked stale because row indices may
        // have changed.
        m_EntityItemIndexDict.Clear();
        for (var i = 0; i < m_BindItemList.Count; i++)
        {
            var bindItem = m_BindItemList[i];
            m_EntityItemIndexDict.Add(bindItem.EntityItem.Id, i);
        }

        _MarkSelectedEntitiesNotValid();
    }

    /// <summary>
    ///     刷新虚拟项的索引列表
    /// </summary>
    private void _UpdateItemIndexDict(Guid entityId, int oldIndex, int newIndex)
    {
        // Keys are copied first so the loop runs over a fixed list while values are rewritten.
        // Each change costs one pass over all entries.
        var keys = m_EntityItemIndexDict.Keys.ToList();
        foreach (var key in keys)
        {
            var index = m_EntityItemIndexDict[key];

            // Insert (oldIndex -1): rows at or after newIndex move up; inserting at 2 turns 2, 3
            // into 3, 4.
            if (oldIndex == -1)
            {
                if (index >= newIndex)
                {
                    m_EntityItemIndexDict[key] = index + 1;
                }
            }
            else if (newIndex == -1)
            {
                // Remove (newIndex -1): rows after oldIndex move down; removing 2 turns 3, 4 into
                // 2, 3.
                if (index > oldIndex)
                {
                    m_EntityItemIndexDict[key] = index - 1;
                }
            }
            else
            {
                // Move: going from 5 to 2, rows at 2–4 shift to 3–5; going from 1 to 4, rows at
                // 2–4 shift to 1–3. The moved row itself sits at oldIndex, outside both spans, and
                // is set afterwards.
                if (oldIndex > newIndex)
                {
                    if (index < oldIndex && index >= newIndex)
                    {
                        m_EntityItemIndexDict[key] = index + 1;
                    }
                }
                else
                {
                    if (index > oldIndex && index <= newIndex)
                    {
                        m_EntityItemIndexDict[key] = index - 1;
                    }
                }
            }
        }

        if (newIndex == -1)
        {
            m_EntityItemIndexDict.Remove(entityId);
        }
        else
        {
            m_EntityItemIndexDict[entityId] = newIndex;
        }

        _MarkSelectedEntitiesNotValid();
    }

    /// <summary>
    /// Copies of the selection taken before a list change, so later cache rebuilds cannot alter
    /// them; pairs with _ResetDisplayStatus.
    /// </summary>
    private (IList<IEntityItem> entities, ISet<int> indices) _GetDisplayStatus()
    {
        UpdateSelectedEntities();
        return (new List<IEntityItem>(m_SelectedEntities), new HashSet<int>(m_SelectedItemIndexSet));
    }

    /// <summary>
    /// Maps the saved entities to their current rows by id, dropping any that no longer have one.
    /// When those rows equal the saved indices nothing is touched; otherwise the selection is
    /// replaced. m_SettingSelected is not set, so any resulting SelectedIndexChanged goes through
    /// the normal debounce.
    /// </summary>
    private void _ResetDisplayStatus(IList<IEntityItem> entities, ISet<int> itemIndexSet)
    {
        ISet<int> newItemIndexSet = new HashSet<int>();
        foreach (var item in entities)
        {
            if (m_EntityItemIndexDict.TryGetValue(item.Id, out var itemIndex))
            {
                newItemIndexSet.Add(itemIndex);
            }
        }

        if (newItemIndexSet.SetEquals(itemIndexSet))
        {
            return;
        }

        try
        {
            BeginUpdate();
            SelectedIndices.Clear();
            foreach (var index in newItemIndexSet)
            {
                SelectedIndices.Add(index);
            }

            if (newItemIndexSet.Count > 0)
            {
                // Focus goes to the first index the HashSet enumerates, which is not necessarily
                // the lowest.
                Items[newItemIndexSet.First()].Focused = true;
            }
        }
        finally
        {
            EndUpdate();
        }
    }

    /// <summary>
    ///     批量修改 ListView 中项的索引状态
    /// </summary>
    /// <param name="selectedItemIndexSet"></param>
    /// <param name="newFirstSelectedIndex"></param>
    private void _SetSelected(ISet<int> selectedItemIndexSet, int newFirstSelectedIndex)
    {
        // Picks the cheaper of two ways to make exactly selectedItemIndexSet selected by counting
        // the messages each would send, with the leading 1 standing for the initial select-all or
        // clear-all call.
        m_SettingSelected = true;
        m_SelectingItemsInBatch = true;

        try
        {
            BeginUpdate();
            var totalIndexCount = m_BindItemList?.Count ?? 0;

            var ranges = CalculateContinuousRanges(selectedItemIndexSet);

            // 按区间逐项设置时的消息数量
            var rangeStateCount = 1;
            // 按区间处理时实际发送的消息数量（大区间按滚动点击处理）
            var rangeUpdateCount = 1;
            // rangeStateCount prices the range path as if each row were set, capped at 2048 per
            // range; rangeUpdateCount is what it really sends, where a range of 2048 or more costs
            // 4: select start, set the selection mark, button down and up. Example: 10000 rows,
            // ranges 0–2999 and 5000–5000 give rangeStateCount 1 + 2048 + 1 = 2050,
            // rangeUpdateCount 1 + 4 + 1 = 6, and massiveStateCount 1 + min(3001, 6999) = 3002.
            foreach (var (rangeLeft, rangeRight) in ranges)
            {
                var curRangeSize = rangeRight - rangeLeft + 1;
                rangeStateCount += Math.Min(curRangeSize, 2048);
                rangeUpdateCount += curRangeSize < 2048 ? curRangeSize : 4;
            }

            // 逐项设置选中或取消选中时的消息数量
            var massiveStateCount = 1 + Math.Min(selectedItemIndexSet.Count,
                totalIndexCount - selectedItemIndexSet.Count);

            // The range path wins ties; in the example above 2050 ≤ 3002, so ranges are used and
            // the suspension scope is given 6. With 100 rows and 90 selected in ten separate runs
            // of 9, ranges cost 91 and per-row 1 + min(90, 10) = 11, so the select-all-then-clear
            // path runs. The scope receives the count of the path actually taken.
            using (HookSuspendScope.Suspend(rangeStateCount <= massiveStateCount ? rangeUpdateCount : massiveStateCount))
            {
                if (rangeStateCount <= massiveStateCount)
                {
                    SetItemsStateInBatch(ranges);
                }
                else
                {
                    SetItemsStateInMassiveInBatch(selectedItemIndexSet, totalIndexCount);
                }
            }

            // A negative index means no row to focus; otherwise it is scrolled into view and
            // focused.
            if (newFirstSelectedIndex >= 0)
            {
                Focus();
                EnsureVisible(newFirstSelectedIndex);
                Items[newFirstSelectedIndex].Focused = true;
            }
        }
        finally
        {
            EndUpdate();
            m_SettingSelected = false;
            m_SelectingItemsInBatch = false;
        }
    }

    /// <summary>
    ///     按连续区间设置选中状态
    /// </summary>
    private void SetItemsStateInBatch(IList<(int, int)> ranges)
    {
        SetItemState(-1, false); // 重置全部

        foreach (var (rangeLeft, rangeRight) in ranges)
        {
            if (rangeRight - rangeLeft + 1 < 2048)
            {
                // 小范围：逐项选中
                for (var rangeIndex = rangeLeft; rangeIndex <= rangeRight; rangeIndex++)
                {
                    SetItemState(rangeIndex, true);
                }
            }
            else
            {
                // 大范围：选中起始项并设置选择标记，再以 Shift+Ctrl 点击末尾项扩展选择
                SetItemState(rangeLeft, true);
                // The selection mark is the anchor a Shift-click extends from, and Ctrl keeps rows
                // already selected in earlier ranges, so the click at rangeRight adds
                // rangeLeft..rangeRight in one step.
                WindowsAPI.SendMessage(Handle, LVM_SETSELECTIONMARK, 0, rangeLeft);
                ScrollToItemAndClick(rangeRight, MK_SHIFT | MK_CONTROL);
            }
        }
    }

    /// <summary>
    ///     逐项设置选中状态，按选中项和未选中项中较少的一方处理
    /// </summary>
    private void SetItemsStateInMassiveInBatch(ISet<int> selectedIndexSet, int totalSize)
    {
        // Chooses the smaller side: clear all and select the chosen rows, or select all and clear
        // the others. For 100 rows with 10 selected it sets 10; with 90 selected it clears 10.
        if (selectedIndexSet.Count <= totalSize - selectedIndexSet.Count)
        {
            SetItemState(-1, false);

            foreach (var index in selectedIndexSet)
            {
                SetItemState(index, true);
            }
        }
        else
        {
            SetItemState(-1, true);

            for (var index = 0; index < totalSize; index++)
            {
                if (!selectedIndexSet.Contains(index))
                {
                    SetItemState(index, false);
                }
            }
        }
    }

    /// <summary>
    ///     统计连续区间段
    /// </summary>
    /// <returns>list (range_left,range_right)</returns>
    private static List<(int, int)> CalculateContinuousRanges(ISet<int> selectedIndexSet)
    {
        // Sorts the indices and merges runs of consecutive values into inclusive ranges: {7, 1, 2,
        // 3, 9, 8} gives (1, 3) and (7, 9). An empty set gives no ranges.
        var result = new List<(int, int)>();

        if (selectedIndexSet.Count == 0)
        {
            return result;
        }

        List<int> keys = new(selectedIndexSet);
        keys.Sort();

        var left = keys[0];
        var right = keys[0];

        for (var index = 1; index < keys.Count; index++)
        {
            var key = keys[index];

            if (key == right + 1)
            {
                right = key;
            }
            else
            {
                result.Add((left, right));
                left = key;
                right = key;
            }
        }

        result.Add((left, right));

        return result;
    }

    /// <summary>
    ///     滚动到指定项并在项中心模拟鼠标点击
    /// </summary>
    private void ScrollToItemAndClick(int index, int keyFlags)
    {
        // The row is scrolled into view first so its rectangle lies in the client area where the
        // simulated click lands.
        EnsureVisible(index);
        var itemRectangle = GetItemRect(index);

        var itemX = itemRectangle.Left + (itemRectangle.Width / 2);
        // Packs client coordinates as the mouse messages expect, y in the high word and x in the
        // low: a row with Left 0, Width 200, Top 40, Height 18 gives x 100, y 49 and lParam 49 <<
        // 16 | 100 = 3211364.
        var lParam = (itemRectangle.Top + (itemRectangle.Height / 2)) << 0x10 | (itemX & 0x0000FFFF);

        // Button down carries MK_LBUTTON plus the key flags, button up only the key flags, since
        // the button is released by then.
        WindowsAPI.SendMessage(Handle, WM_LBUTTONDOWN, MK_LBUTTON | keyFlags, lParam);
        WindowsAPI.SendMessage(Handle, WM_LBUTTONUP, keyFlags, lParam);
    }

    /// <summary>
    ///     设置项的选中状态，index 为 -1 时作用于全部项
    /// </summary>
    private void SetItemState(int index, bool selected)
    {
        // Without a handle there is no native list to change, so the call does nothing. The mask
        // limits the change to the selected bit, leaving focus and other state alone.
        if (!IsHandleCreated)
        {
            return;
        }

        ms_SetItemState(this, index, selected ? LVIS_SELECTED : 0, LVIS_SELECTED);
    }

    private void _MarkSelectedEntitiesNotValid()
    {
        m_SelectedEntities = null;
        m_SelectedItemIndexSet = null;
    }

    /// <summary>
    /// Rebuilds the cache only when stale. Before the handle exists or before any load it stores
    /// empty collections, which count as valid until the next invalidation. Each selected index
    /// must be a valid row of m_BindItemList.
    /// </summary>
    private void UpdateSelectedEntities()
    {
        if (m_SelectedEntities != null)
        {
            return;
        }

        IList<IEntityItem> selectedEntities = new List<IEntityItem>();
        ISet<int> selectedItemIndexSet = new HashSet<int>();
        if (Created && IsHandleCreated && m_BindItemList != null)
        {
            foreach (int index in SelectedIndices)
            {
                selectedItemIndexSet.Add(index);
                selectedEntities.Add(m_BindItemList[index].EntityItem);
            }
        }

        m_SelectedEntities = selectedEntities;
        m_SelectedItemIndexSet = selectedItemIndexSet;
    }

    /// <summary>
    /// Called on any selection change: drops the cache and restarts the debounce, so a burst of
    /// changes yields one tick one interval after the last.
    /// </summary>
    private void OnSelectedEntitiesChanged()
    {
        _MarkSelectedEntitiesNotValid();
        m_TimerSelectedEntitiesChanged.Stop();
        m_TimerSelectedEntitiesChanged.Start();
    }

    #endregion

    #region 拖拉和拖放操作

    /// <summary>
    /// Starts a drag only for the left button, a real item, and not during a batch selection.
    /// </summary>
    protected override void OnItemDrag(ItemDragEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        if (e.Item == null)
        {
            return;
        }

        if (m_SettingSelected || m_SelectingItemsInBatch)
        {
            return;
        }

        // Three cursors are drawn from the dragged row, the press point and the selected count,
        // differing only in the two flags; OnGiveFeedback switches between them and the finally
        // releases all three.
        m_OriginalCursor = Cursor.Current;
        try
        {
            // Returns a new cursor, must be released at the end, otherwise it can cause memory leaks!
            m_OwnDragLinkCursor = ImageCursorDrag.DrawDragCursor((ListViewItem)e.Item, m_SelectedPoint, SelectedIndices.Count, true, true);
            m_OwnDragCursor = ImageCursorDrag.DrawDragCursor((ListViewItem)e.Item, m_SelectedPoint, SelectedIndices.Count, true, false);
            m_OwnDragNoOpCursor = ImageCursorDrag.DrawDragCursor((ListViewItem)e.Item, m_SelectedPoint, SelectedIndices.Count, false, false);

            // The parent panel builds the drag data; null means nothing is dragged. DoDragDrop
            // blocks until the drop or cancel, so the finally runs only after the whole drag.
            var data = m_ParentPanel._DragItem(this, e);

            if (data != null)
            {
                _ = DoDragDrop(data, DragDropEffects.Move | DragDropEffects.Link);
            }

            base.OnItemDrag(e);
        }
        finally
        {
            Cursor.Current = m_OriginalCursor;
            _ReleaseDragCursor();
        }
    }

    private void _ReleaseDragCursor()
    {
        // Release the drag cursor when it is no longer needed, otherwise it will cause memory leaks
        ImageCursorDrag.ReleaseCursor(m_OwnDragLinkCursor);
        ImageCursorDrag.ReleaseCursor(m_OwnDragCursor);
        ImageCursorDrag.ReleaseCursor(m_OwnDragNoOpCursor);

        m_OwnDragLinkCursor = null;
        m_OwnDragCursor = null;
        m_OwnDragNoOpCursor = null;
    }

    protected override void OnGiveFeedback(GiveFeedbackEventArgs e)
    {
        // Default cursors are turned off for the whole drag. Move shows the cursor drawn with both
        // flags true, other non-None effects the one with only the first flag true, and None the
        // one with both false.
        e.UseDefaultCursors = false;
        if (e.Effect == DragDropEffects.Move)
        {
            Cursor.Current = m_OwnDragLinkCursor;
        }
        else if (e.Effect != DragDropEffects.None)
        {
            Cursor.Current = m_OwnDragCursor;
        }
        else
        {
            Cursor.Current = m_OwnDragNoOpCursor;
        }

        base.OnGiveFeedback(e);
    }

    protected override void OnDragEnter(DragEventArgs drgevent)
    {
        // Forgets any earlier highlight so the first DragOver paints one.
        m_DragOverRectangle = Rectangle.Empty;
        base.OnDragEnter(drgevent);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        // e.X and e.Y are screen coordinates; the row lookup and the scroll zones use client
        // coordinates.
        var p = PointToClient(new Point(e.X, e.Y));
        var item = (EntityListViewItem)PELDEBEX.Library.FormLibrary.Common.FindListViewItem(this, p.X, p.Y, false);

        if (item != null)
        {
            // 获取可视区范围
            var rc = item.Bounds;
            // The highlight is painted straight onto the window, outside OnPaint, so invalidating
            // the old rectangle is what erases it. It is repainted only when the pointer moves to
            // a different row, filled with the highlight colour at alpha 64.
            if (m_DragOverRectangle != rc)
            {
                if (m_DragOverRectangle != Rectangle.Empty)
                {
                    Invalidate(m_DragOverRectangle);
                }

                m_DragOverRectangle = rc;
                using var graphics = Graphics.FromHwnd(Handle);
                using SolidBrush highlightBrush = new(Color.FromArgb(64, s_HighlightColor));
                graphics.FillRectangle(highlightBrush, m_DragOverRectangle);
            }
        }

        //设置 dragover 区域并支持滚动
        var curDateTime = DateTime.UtcNow;

        // Auto-scroll: holding the pointer within 64 pixels of the top or bottom edge for 800 ms
        // starts scrolling one line per WM_VSCROLL, at most every 200 ms, with separate timestamps
        // for each direction. Leaving both zones or the client width resets the dwell.
        if (p.X >= 0 && p.X <= ClientSize.Width)
        {
            if (p.Y is >= 0 and <= 64)
            {
                if (!m_DragOverInScrollZone)
                {
                    m_DragOverInScrollZone = true;
                    m_DragOverTimeStart = DateTime.UtcNow;
                }
                else
                {
                    var ts1 = DateTime.UtcNow.Subtract(m_DragOverTimeStart);
                    if (ts1.TotalMilliseconds >= 800 &&
                        m_BindItemList.Count > 0 &&
                        TopItem != Items[0])
                    {
                        var ts2 = curDateTime.Subtract(m_DragOverTimeScrollUp);
                        if (ts2.TotalMilliseconds >= 200)
                        {
                            // wParam 0 is SB_LINEUP; content moves down a row, so the highlight
                            // rectangle moves down one row height to stay on the same item, and is
                            // dropped once it leaves the client area.
                            _ = WindowsAPI.SendMessage(Handle, WM_VSCROLL, 0, 0);
                            m_DragOverTimeScrollUp = curDateTime;

                            m_DragOverRectangle.Y += m_DragOverRectangle.Height;

                            if (m_DragOverRectangle.Bottom <= 0 ||
                                m_DragOverRectangle.Y >= ClientSize.Height)
                            {
                                m_DragOverRectangle = Rectangle.Empty;
                            }
                        }
                    }
                }
            }
            else if (p.Y >= ClientSize.Height - 64 && p.Y <= ClientSize.Height)
            {
                if (!m_DragOverInScrollZone)
                {
                    m_DragOverInScrollZone = true;
                    m_DragOverTimeStart = DateTime.UtcNow;
                }
                else
                {
                    var ts1 = DateTime.UtcNow.Subtract(m_DragOverTimeStart);
                    // Down stops when the rows that fit below the top row reach the end: with a
                    // client height of 400 and rows 20 high, 20 rows fit, so top row 80 of 100
                    // gives 100, which is not below 100, and scrolling ends.
                    if (ts1.TotalMilliseconds >= 800 &&
                        m_BindItemList.Count > 0 &&
                        TopItem.Index + (ClientSize.Height / TopItem.Bounds.Height) < m_BindItemList.Count)
                    {
                        var ts2 = curDateTime.Subtract(m_DragOverTimeScrollDown);
                        if (ts2.TotalMilliseconds >= 200)
                        {
                            // wParam 1 is SB_LINEDOWN; the highlight moves up one row height to
                            // follow its item.
                            _ = WindowsAPI.SendMessage(Handle, WM_VSCROLL, 1, 0);
                            m_DragOverTimeScrollDown = curDateTime;

                            m_DragOverRectangle.Y -= m_DragOverRectangle.Height;

                            if (m_DragOverRectangle.Bottom <= 0 ||
                                m_DragOverRectangle.Y >= ClientSize.Height)
                            {
                                m_DragOverRectangle = Rectangle.Empty;
                            }
                        }
                    }
                }
            }
            else
            {
                m_DragOverInScrollZone = false;
            }
        }
        else
        {
            m_DragOverInScrollZone = false;
        }

        // The entity under the pointer, or an empty parameter over blank space, decides the
        // allowed effect.
        var param = item == null ? new ListViewParam() : new ListViewParam(item.ListViewBindItem.EntityItem);
        e.Effect = Facade.GetDropEffect(this, e, param);

        base.OnDragOver(e);
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        // Erases the highlight before the drop action runs.
        if (m_DragOverRectangle != Rectangle.Empty)
        {
            Invalidate(m_DragOverRectangle);
        }

        var p = PointToClient(new Point(e.X, e.Y));
        var item = (EntityListViewItem)PELDEBEX.Library.FormLibrary.Common.FindListViewItem(this, p.X, p.Y, false);
        var param = item == null ? new ListViewParam() : new ListViewParam(item.ListViewBindItem.EntityItem);
        // The drop is resolved for the row under the pointer, or for an empty parameter when there
        // is none.
        Facade.DoDropAction(this, e, param);

        base.OnDragDrop(e);
    }

    protected override void OnDragLeave(EventArgs e)
    {
        if (m_DragOverRectangle != Rectangle.Empty)
        {
            Invalidate(m_DragOverRectangle);
        }

        base.OnDragLeave(e);
    }

    #endregion

    #region 事件实现方法

    /// <summary>
    ///     获得焦点触发该事件。
    /// </summary>
    private void this_Enter(object sender, EventArgs e)
    {
        // Entering the list reports its current selection, which may be empty.
        PanelReceiveFocus?.Invoke(sender, null, SelectedEntities, ParentEntity, ItemType.None, null);
    }

    /// <summary>
    /// During a batch selection each request gets a blank item, skipping the cache rebuild and
    /// SetItem; otherwise the row's selected state comes from the cache and decides the bold font
    /// in SetItem.
    /// </summary>
    private void ListView_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
    {
        if (m_SelectingItemsInBatch)
        {
            // 批量选择期间返回空项
            e.Item = new ListViewItem();

            return;
        }

        if (m_BindItemList == null || m_BindItemList.Count <= e.ItemIndex)
        {
            return;
        }

        UpdateSelectedEntities();
        var newItem = new EntityListViewItem
        {
            Selected = m_SelectedItemIndexSet.Contains(e.ItemIndex)
        };

        var bindItem = m_BindItemList[e.ItemIndex];

        SetItem(newItem, bindItem);

        e.Item = newItem;
    }

    /// <summary>
    /// Programmatic batches set m_SettingSelected and report once themselves, so their per-row
    /// notifications are ignored here.
    /// </summary>
    private void EntityListView_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (m_SettingSelected)
        {
            return;
        }

        OnSelectedEntitiesChanged();
    }

    #endregion

    #region 定时器

    /// <summary>
    /// Fires once after a typing pause: stops itself and empties the prefix, so the next key starts
    /// a new search.
    /// </summary>
    private void Timer_Search_Tick(object sender, EventArgs e)
    {
        ls_logger.LogDebug("[1][Search] Token: {Timer}");
        m_TimerSearch.Stop();
        ls_logger.LogDebug("[2][Search] Token: {Timer}");
        m_TmpSearchString.Clear();
    }

    /// <summary>
    /// Stops first so the tick runs once per burst. The event is raised only when the selected ids
    /// differ from the last reported set, and the new set is stored before raising.
    /// </summary>
    private void Timer_SelectedEntitiesChanged_Tick(object sender, EventArgs e)
    {
        m_TimerSelectedEntitiesChanged.Stop();

        UpdateSelectedEntities();

        var selectedIdSet = new HashSet<Guid>(m_SelectedEntities.Select(ib => ib.Entity.Id));
        if (!selectedIdSet.SetEquals(m_SelectedEntityIdSet))
        {
            //出现 selectedIdSet 与之前的 m_SelectedEntityIdSet 不相等时才传递 changed 事件
            m_SelectedEntityIdSet = selectedIdSet;
            RaiseSelectedEntitiesChanged();
        }
    }

    #endregion

    /// <summary>
    /// Runs the parent panel's loader for the captured parent and relation through AsyncWorker;
    /// _Run just forwards to the delegate.
    /// </summary>
    private class LoadEntitiesWorker : AsyncWorker<object, IList<IEntityItem>>
    {
        private IEntityItem m_ParentEntity;
        private EntityRelationType m_ParentRelation;
        private Func<IEntityItem, EntityRelationType, IList<IEntityItem>> m_LoadItems;

        public LoadEntitiesWorker(IEntityItem parentEntity, EntityRelationType parentRelation,
            Func<IEntityItem, EntityRelationType, IList<IEntityItem>> loadItems)
        {
            m_ParentEntity = parentEntity;
            m_ParentRelation = parentRelation;
            m_LoadItems = loadItems;
        }

        protected override IList<IEntityItem> _Run(object arg)
        {
            return m_LoadItems(m_ParentEntity, m_ParentRelation);
        }
    }
}
