/*
 * Wraps one docked list view as a single panel that its parent multi-panel can drive and listen
 * to. The constructor that takes a parent builds the list view, gives it a back-reference to this
 * panel and subscribes to its five entity events, re-raising each with this panel as both sender
 * and panel. Loading and each selection change recompute the cached menus and content items
 * through protected virtual hooks. The hooks return empty or null by default, so subclasses supply
 * the loading, menus, buttons and drag data for their entity type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using PELDEBEX.Client.Entity;
using PELDEBEX.Client.Framework.Entity.EntityPanel.Types;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Main.BusinessPanel;

namespace PELDEBEX.Client.Entity
{
    public class ctrlListViewPanel : UserControl, IListViewParent, ISinglePanel
    {
        #region control
        System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Does not call InitializeComponent, so CtrlListView stays unset and no list view events
        /// are wired; only the constructor taking a parent builds the child control.
        /// </summary>
        public ctrlListViewPanel()
        {
        }

        public ctrlListViewPanel(IMultiPanel parent)
        {
            // Must run first because it creates CtrlListView, which the following lines
            // dereference.
            InitializeComponent();

            this.ParentPanel = parent;
            // Gives the list view a back-reference to this panel.
            this.CtrlListView.ParentPanel = this;

            // Each subscription routes to a handler that re-raises the event from this panel, so
            // listeners see the panel rather than the inner list view.
            CtrlListView.SelectedEntitiesChanged += new MultiEntityEventHandler(CtrlListView_SelectedEntitiesChanged);
            CtrlListView.OpenEntities += new MultiEntityEventHandler(CtrlListView_OpenEntities);
            CtrlListView.DeleteEntities += new MultiEntityEventHandler(CtrlListView_DeleteEntities);
            CtrlListView.PanelReceiveFocus += new MultiEntityEventHandler(CtrlListView_PanelReceiveFocus);
            CtrlListView.DoubleClickEntity += new MultiEntityEventHandler(CtrlListView_DoubleClickEntity);
        }

        /// <summary>
        /// Only the designer container is disposed here; the list view sits in Controls and is
        /// disposed by the base Control disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.CtrlListView = new PELDEBEX.Client.Entity.CtrlListView();
            this.SuspendLayout();
            // 
            // CtrlListView
            // 
            this.CtrlListView.AllowDrop = true;
            this.CtrlListView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.CtrlListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.CtrlListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.CtrlListView.HideSelection = false;
            this.CtrlListView.Location = new System.Drawing.Point(0, 0);
            this.CtrlListView.Name = "CtrlListView";
            this.CtrlListView.Size = new System.Drawing.Size(232, 344);
            this.CtrlListView.TabIndex = 0;
            this.CtrlListView.View = System.Windows.Forms.View.Details;
            // 
            // ctrlListViewPanel
            // 
            this.Controls.Add(this.CtrlListView);
            this.Name = "ctrlListViewPanel";
            this.Size = new System.Drawing.Size(232, 344);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The default returns an empty list rather than null.
        /// </summary>
        public virtual IList<IEntityItem> _LoadItems(IEntityItem parentEntity, EntityRelationType parentRelation)
        {
            return new List<IEntityItem>();
        }

        public virtual IListViewBindItem _NewBindItem()
        {
            return null;
        }

        public virtual EntityComparer _GetEntityComparer()
        {
            return null;
        }

        public virtual DataObject _DragItem(object sender, ItemDragEventArgs e)
        {
            return null;
        }

        /// <summary>
        /// Reached through SetButtons, which LoadItems calls with false after every load.
        /// </summary>
        public virtual void _SetButtons(bool ifRaiseEvent)
        { 
        }

        protected virtual void _ClickItem(object itemTag) 
        {            
        }

        protected virtual void _RaiseItemStateChanged() 
        {
        }

        /// <summary>
        /// Called after every load and on every selection change; the result is cached in
        /// m_panelMenus and exposed by PanelMenus.
        /// </summary>
        protected virtual PanelMenus _GetPanelMenus(IEntityItem parentEntity, EntityRelationType parentRelation, IEntityItem[] selectedItems)
        {
            return null;
        }

        /// <summary>
        /// Read only through the lazy ChildPanelRelations getter.
        /// </summary>
        protected virtual IDictionary<EntityType, IList<EntityRelationType>> _GetChildPanelRelations()
        {
            return null;
        }

        protected virtual IList<ItemType> _GetPanelContentItems(IEntityItem parentEntity, EntityRelationType parentRelation, IEntityItem[] selectedItems)
        {
            return null;
        }

        public virtual void DeleteItem(IEntityItem entity)
        { 
        }

        public virtual void EnableDisable(EntityType entityType, IList<Guid> ids, bool ifDisable)
        { 
        }
        #endregion

        #region ISinglePanel Members

        /// <summary>
        /// Protected so subclasses can read the parent panel directly; it is set only by the
        /// constructor that takes a parent.
        /// </summary>
        protected IMultiPanel m_parentPanel;
        private CtrlListView m_listView;
        private PanelLocation m_panelLocation;
        private bool m_ifShowDisabled;

        public CtrlListView CtrlListView
        {
            get { return m_listView; }
            private set { m_listView = value; }
        }

        protected IMultiPanel ParentPanel
        {
            get { return m_parentPanel; }
            private set { m_parentPanel = value; }
        }

        public IEntityItem ParentEntity
        {
            get { return CtrlListView.ParentEntity; }
        }

        public EntityRelationType ParentRelation
        {
            get { return CtrlListView.ParentRelation; }
        }

        public virtual EntityType PanelEntityType
        {
            get { return EntityType.System; }
        }

        public PanelLocation PanelLocation
        {
            get { return m_panelLocation; }
            set { m_panelLocation = value; }
        }

        public bool IfShowDisabled 
        {
            get { return m_ifShowDisabled; }
            set { m_ifShowDisabled = value; }
        }

        public PanelMenus PanelMenus
        {
            get { return m_panelMenus; }
        }

        public IList<ItemType> PanelContentItems
        {
            get { return m_panelContentItems; }
        }

        public IDictionary<EntityType, IList<EntityRelationType>> ChildPanelRelations
        {
            get 
            {
                // Caches the first non-null result. While the hook returns null, as the default
                // does, every read calls the hook again.
                if (m_childPanelRelations == null) m_childPanelRelations = this._GetChildPanelRelations();
                return m_childPanelRelations; 
            }
        }

        public virtual EntityType ChildPanelDefaultEntityType
        {
            get { return EntityType.System; }
        }

        public virtual EntityRelationType ChildPanelDefaultRelationType
        {
            get { return EntityRelationType.System; }
        }

        /// <summary>
        /// Asks the parent multi-panel about this panel, so it needs the constructor that sets
        /// ParentPanel.
        /// </summary>
        public bool IfVisible
        {
            get { return ParentPanel.IfVisible(this); }
        }

        private PanelMenus m_panelMenus;
        private IDictionary<EntityType, IList<EntityRelationType>> m_childPanelRelations;
        private IList<ItemType> m_panelContentItems;

        /// <summary>
        /// The list view loads first so that its ParentEntity, ParentRelation and selection reflect
        /// the new data before menus and content items are computed from them.
        /// </summary>
        public void LoadItems(IEntityItem parentEntity, EntityRelationType parentRelation)
        {
            CtrlListView.LoadItems(parentEntity, parentRelation);

            // Each ToArray call builds a separate snapshot of the current selection for its hook.
            this.m_panelMenus = this._GetPanelMenus(CtrlListView.ParentEntity, CtrlListView.ParentRelation, CtrlListView.SelectedEntities.ToArray());
            this.m_panelContentItems = this._GetPanelContentItems(CtrlListView.ParentEntity, CtrlListView.ParentRelation, CtrlListView.SelectedEntities.ToArray());
            // Passing false refreshes button state without asking for a state-change event.
            SetButtons(false);
        }

        public void SelectItems(IEntityItem[] entities)
        {
            // Selects with ItemType.None as the content type.
            CtrlListView.SelectItems(entities, ItemType.None);
        }

        public void ClickItem(object itemTag)
        {
            this._ClickItem(itemTag);
        }

        public void SetButtons(bool ifRaiseEvent)
        {
            this._SetButtons(ifRaiseEvent);
        }

        public void RaiseItemStateChanged()
        {
            this._RaiseItemStateChanged();
        }

        public void RaiseSelectedEntitiesChanged()
        {
            // Unlike LoadItems, this does not recompute menus here; the list view's event does.
            CtrlListView.RaiseSelectedEntitiesChanged();
        }

        public IEntityItem[] SelectedEntities 
        {            
            get 
            {
                // Returns a new array on each read, so changing it does not alter the list view's
                // selection.
                return CtrlListView.SelectedEntities.ToArray();            
            }
        }

        public event MultiEntityEventHandler SelectedEntitiesChanged;

        void CtrlListView_SelectedEntitiesChanged(object sender, ISinglePanel panel, IList<IEntityItem> entities, IEntityItem parentEntity, ItemType contentType, Item item) 
        {
            // Copying the delegate to a local before the null check keeps the call valid if a
            // handler unsubscribes between the check and the invocation.
            MultiEntityEventHandler s = SelectedEntitiesChanged;
            // Menus and content items are refreshed before subscribers are notified, so handlers
            // that read PanelMenus or PanelContentItems see values for the new selection.
            this.m_panelMenus = this._GetPanelMenus(CtrlListView.ParentEntity, CtrlListView.ParentRelation, CtrlListView.SelectedEntities.ToArray());
            this.m_panelContentItems = this._GetPanelContentItems(CtrlListView.ParentEntity, CtrlListView.ParentRelation, CtrlListView.SelectedEntities.ToArray());
            if (s != null) s(this, this, entities, parentEntity, contentType, item);
        }

        public event MultiEntityEventHandler OpenEntities;

        void CtrlListView_OpenEntities(object sender, ISinglePanel panel, IList<IEntityItem> entities, IEntityItem parentEntity, ItemType contentType, Item item)
        {
            MultiEntityEventHandler s = OpenEntities;
            if (s != null) s(this, this, entities, parentEntity, contentType, item);
        }

        public event MultiEntityEventHandler DeleteEntities;

        void CtrlListView_DeleteEntities(object sender, ISinglePanel panel, IList<IEntityItem> entities, IEntityItem parentEntity, ItemType contentType, Item item)
        {
            MultiEntityEventHandler s = DeleteEntities;
            if (s != null) s(this, this,entities, parentEntity, contentType, item);
        }

        public event MultiEntityEventHandler PanelReceiveFocus;

        void CtrlListView_PanelReceiveFocus(object sender, ISinglePanel panel, IList<IEntityItem> entities, IEntityItem parentEntity, ItemType contentType, Item item)
        {
            MultiEntityEventHandler s = PanelReceiveFocus;
            if (s != null) s(this, this, entities, parentEntity, contentType, item);
        }

        public event MultiEntityEventHandler DoubleClickEntity;

        void CtrlListView_DoubleClickEntity(object sender, ISinglePanel panel, IList<IEntityItem> entities, IEntityItem parentEntity, ItemType contentType, Item item)
        {
            MultiEntityEventHandler s = DoubleClickEntity;
            if (s != null) s(this, this, entities, parentEntity, contentType, item);
        }

        public event ItemStateEventHandler ItemStateChanged;

        /// <summary>
        /// The sender argument is not forwarded. Subscribers receive this panel as both sender and
        /// panel, as with the entity events.
        /// </summary>
        public void raiseItemStateChanged(ISinglePanel sender, IDictionary<ItemButtonType, bool> itemStates)
        {
            ItemStateEventHandler s = ItemStateChanged;
            if (s != null) s(this, this, itemStates);
        }

        #endregion
    }
}
