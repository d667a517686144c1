/*
 * Shows entity items in a borderless, single-column details ListView, turns user selection changes
 * into entity events, and acts as both a drag source and a drop target. Selection changes are
 * bolded at once but reported later: on mouse up, or by a short timer after a key is released. A
 * report whose selected indices match the previously reported set is suppressed unless forced.
 * SelectedEntities caches the entity array until a report marks it stale, and entering the control
 * starts a second timer that raises PanelReceiveFocus unless a user selection change cancels it
 * first. Loading, selection reports and dragging all call into ParentPanel, so it must be set
 * before any of them run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Timers;
using log4net;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.Library.WindowsAPI;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Panel;
using PELDEBEX.Client.Framework.ListViewPanel;
using PELDEBEX.Client.Framework.Global;
using PELDEBEX.Client.Framework.Global.Config;
using PELDEBEX.Client.DragDrop;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Entity
{
	public class ctrlListView : ListView
	{
		private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger( MethodInfo.GetCurrentMethod().DeclaringType );

		/// <summary>
		/// Holds the parent entity, relation and loader delegate from construction and hands them
		/// to the loader when the worker runs; the run parameter itself is ignored. loadItems
		/// builds one around ParentPanel._LoadItems.
		/// </summary>
		public class LoadWorker : AsyncWorker<object, IList<IEntityItem>>
		{
			public IEntityItem ParentEntity { get; private set; }
			public EntityRelationType ParentRelation { get; private set; }
			public Func<IEntityItem, EntityRelationType, IList<IEntityItem>> LoadItems { get; private set; }
		
		
			public LoadWorker(IEntityItem parentEntity, EntityRelationType parentRelation, Func<IEntityItem, EntityRelationType, IList<IEntityItem>> loadItems)
			{
				ParentEntity = parentEntity;
				ParentRelation = parentRelation;
                LoadItems = loadItems;
			}
			
			
			protected override IList<IEntityItem> _Run( object param )
			{
				return LoadItems(ParentEntity, ParentRelation);
			}
		}

		/// <summary>
		/// Subtracted from the control width in OnSizeChanged to size the only column; for example,
		/// a width of 300 gives a column 279 wide.
		/// </summary>
		private const int ColumnWidthOffset = 21;
		/// <summary>
		/// Measured in pixels inward from the top and bottom client edges in OnDragOver, and only
		/// counts while the pointer is also within the client width.
		/// </summary>
		private const int AutoScrollRegion = 64;            // if provides auto scrolling when dragging
		private const int AutoScrollDelay = 800;            // within x millisecond of idle mouse movement
		private const double MinimumScrollDuration = 200;   // minimum of x millisecond per step

		private static readonly Color HighlightColor = Color.FromKnownColor(KnownColor.Highlight);
		/// <summary>
		/// Alpha on a 0 to 255 scale for the drag-over fill, so the row text stays readable under
		/// the translucent system highlight colour.
		/// </summary>
		private const int HighlightAlpha = 64;
		
		private System.Timers.Timer m_timerKeyUpChangeSelection;
		/// <summary>
		/// Milliseconds after a key release before a keyboard selection change is reported.
		/// OnKeyDown stops the timer and OnKeyUp restarts it, so held or repeated keys produce a
		/// single report.
		/// </summary>
		private double KeyUpChangeSelectionDuration = 200;
		/// <summary>
		/// Indices from the last report, used to drop duplicate reports. They are cleared after a
		/// load and rebuilt by selectItems.
		/// </summary>
		private ArrayList m_prevSelectedIndices = new ArrayList();
		/// <summary>
		/// Items currently shown in bold, so the next selection change can set them back to
		/// regular.
		/// </summary>
		private List<ListViewItem> m_prevSelectedItems = new List<ListViewItem>();
		private Action<bool> m_raiseSelectedEntitiesChanged = null;
		/// <summary>
		/// When true, the next read of SelectedEntities rebuilds m_selectedEntities; otherwise the
		/// cached array is returned.
		/// </summary>
		private bool m_ifSelectedEntitiesRefresh = true;
		private IEntityItem[] m_selectedEntities;
		private Func<IEntityItem[]> m_getSelectedEntitiesDelegate = null;
		
		
		private System.Timers.Timer m_timerPanelEnter;
		/// <summary>
		/// Milliseconds after Enter before PanelReceiveFocus is raised, giving a click that also
		/// changes the selection time to cancel it.
		/// </summary>
		private double PanelEnterDuration = 500;
		private MultiEntityEventHandler m_panelReceiveFocus = null;

		// State Members
		
		public IEntityItem ParentEntity = null;
		public EntityRelationType ParentRelation;
		
		/// <summary>
		/// True only while loadItems is clearing and refilling Items; it is exposed through
		/// IfLoadingList.
		/// </summary>
		private bool m_ifLoadingList = false;
		/// <summary>
		/// Set on the first DragOver inside either scroll band and cleared outside both bands. The
		/// delay is measured from m_dateTimeEnterScrollRegion, and scroll steps are throttled
		/// separately for each direction.
		/// </summary>
		private bool m_ifEnterScrollRegion = false;
		private DateTime m_dateTimeEnterScrollRegion;
		private DateTime m_dateTimeLastScrollDown = DateTime.UtcNow;
		private DateTime m_dateTimeLastScrollUp = DateTime.UtcNow;
		/// <summary>
		/// Bounds of the highlight painted directly on the window during a drag. Empty means there
		/// is nothing to erase.
		/// </summary>
		private Rectangle m_rectHighlighted = Rectangle.Empty;
		/// <summary>
		/// Screen position of the last mouse down, used to place the drag cursor images.
		/// </summary>
		private Point m_posMouseDown;
		private bool m_ifMouseLeftButtonPressed = false;
		private Cursor m_cursorPrevious;
		private Cursor m_cursorAllow;
		private Cursor m_cursorDeny;
		
		/// <summary>
		/// Set by a user selection change and cleared once it is reported or the panel-enter timer
		/// fires.
		/// </summary>
		private bool m_ifSelectionChanged = false;
		private bool m_ifSelectingItems = false;       // if the control is selecting items but not by user input
		
		// Controls
		public IList<IListViewBindItem> BindItems;
		
		public IListViewParent ParentPanel { get; set; }
		
		
		/// <summary>
		/// InitializeComponent must run first to create the components container; initControls then
		/// builds the timers, and only then is Enter hooked.
		/// </summary>
		public ctrlListView()
		{
			InitializeComponent();

			initControls();
			initControlEvents();
		}
		
		private void initControls()
		{
			this.SuspendLayout();
			
			BorderStyle				= System.Windows.Forms.BorderStyle.None;
			View                    = View.Details;
			FullRowSelect           = true;
			this.AllowDrop          = true;
			HeaderStyle             = ColumnHeaderStyle.None;
			HideSelection           = false;
			
			this.Columns.Add("Name", 60, HorizontalAlignment.Left);
			this.Width               = 0;  // fill the space of the container initially
			
			// EnableNotifyMessage is what makes the OnNotifyMessage override receive window
			// messages at all.
			this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			this.SetStyle(ControlStyles.EnableNotifyMessage, true);
			
			m_timerKeyUpChangeSelection				= new System.Timers.Timer(KeyUpChangeSelectionDuration);
			// With this control as SynchronizingObject, Elapsed is marshalled to the UI thread, so
			// the handlers can touch the control directly.
			m_timerKeyUpChangeSelection.SynchronizingObject = this;
			m_timerKeyUpChangeSelection.Elapsed    += new ElapsedEventHandler(m_timerKeyUpChangeSelection_Elapsed);
			
			m_timerPanelEnter						= new System.Timers.Timer(PanelEnterDuration);
			m_timerPanelEnter.SynchronizingObject	= this;
			m_timerPanelEnter.Elapsed			   += new ElapsedEventHandler(m_timerPanelEnter_Elapsed);
			
			// Item ImageIndex values copied from bind items index into this shared list.
			SmallImageList          				= ControlIconList.ImageList;
			
			this.ResumeLayout(false);
		}
		
		#region Overrided
		
		/// <summary>
		/// A notification hook only: skipping base here hides the message from notification but
		/// does not stop the control from processing it.
		/// </summary>
		protected override void OnNotifyMessage(Message m)
		{
			if(m.Msg != 0x14)   // don't notify background erase messages
				base.OnNotifyMessage(m);
		}

		#endregion
		
		#region Events

		/// <summary>
		/// Raise when the selected entities on the listview has been changed by user input
		/// </summary>
		public event MultiEntityEventHandler SelectedEntitiesChanged;
		
		/// <summary>
		/// Raise when the items (entities) are required to open
		/// </summary>
		public event MultiEntityEventHandler OpenEntities;
		
		/// <summary>
		/// Raise when the items (entities) are required to delete
		/// </summary>
		public event MultiEntityEventHandler DeleteEntities;

		/// <summary>
		/// Raise when this ListView gets focus
		/// </summary>
		public event MultiEntityEventHandler PanelReceiveFocus;
		
		/// <summary>
		/// Raise when an entity item on the listview is double clicked
		/// </summary>
		public event MultiEntityEventHandler DoubleClickEntity;
		
		#endregion

		#region ToProtected
		
		private void initControlEvents()
		{
			this.Enter += new EventHandler(ctrlListView_Enter);
		}

		/// <summary>
		/// Base is not called here. The base SelectedIndexChanged event is raised only when the
		/// change is reported, from _raiseSelectedEntitiesChanged. Each restyle creates a new Font
		/// from the item's current one.
		/// </summary>
		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			foreach(ListViewItem item in m_prevSelectedItems)
				item.Font									= new Font(item.Font, FontStyle.Regular);
			m_prevSelectedItems.Clear();
			foreach(ListViewItem item in this.SelectedItems)
			{
				item.Font									= new Font(item.Font, FontStyle.Bold);
				m_prevSelectedItems.Add(item);
			}

			// handle on KeyUp event
			if(m_ifSelectingItems)
				return;

			// indicates that a selection has been changed by user when the timer elapses
			m_timerPanelEnter.Enabled                       = false;
			m_ifSelectionChanged                            = true;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// Any pending keyboard report is dropped, because the mouse path reports on mouse up
			// instead.
			m_timerKeyUpChangeSelection.Enabled = false;

			if (!m_ifMouseLeftButtonPressed)
				m_posMouseDown = Cursor.Position;

			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			m_timerKeyUpChangeSelection.Enabled = false;
			// The report is not forced, so clicking an item that is already the whole selection
			// raises no SelectedEntitiesChanged.
			if (m_ifSelectionChanged)
			{
				raiseSelectedEntitiesChanged(false);
				m_ifSelectionChanged = false;
			}
			m_ifMouseLeftButtonPressed = false;
			
			base.OnMouseUp(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			m_timerKeyUpChangeSelection.Enabled = false;

			// Selecting each item fires OnSelectedIndexChanged once per item and sets
			// m_ifSelectionChanged. The key-up timer then produces a single report for all of
			// them.
			if (e.KeyCode == Keys.A && e.Control)
			{
				this.SelectedItems.Clear();
				foreach (ListViewItem item in this.Items)
					item.Selected = true;
			}

			else if(e.KeyCode == Keys.Return)
			{
				// SelectedEntities returns the selection as of the last report, so a keyboard
				// change still waiting on the timer is not included.
				if(OpenEntities != null)
					OpenEntities(this, null, this.SelectedEntities, ParentEntity);
			}

			else if (e.KeyCode == Keys.Delete)
			{
				if (DeleteEntities != null)
					DeleteEntities(this, null, this.SelectedEntities, ParentEntity);
			}

			base.OnKeyDown(e);
		}
		
		protected override void OnKeyUp(KeyEventArgs e)
		{
			// Restarting only when a change is pending keeps plain key presses, such as modifiers,
			// from raising reports.
			m_timerKeyUpChangeSelection.Enabled = false;
			if (m_ifSelectionChanged)
				m_timerKeyUpChangeSelection.Enabled = true;

			base.OnKeyUp(e);
		}
		
		/// <summary>
		/// The timer's SynchronizingObject is this control, so this runs on the UI thread.
		/// </summary>
		private void m_timerKeyUpChangeSelection_Elapsed(object sender, ElapsedEventArgs e)
		{
			// The timer is stopped first so it fires once per key release, not every interval.
			m_timerKeyUpChangeSelection.Enabled = false;
			raiseSelectedEntitiesChanged(false);
			m_ifSelectionChanged = false;
			
			// make sure that the top item of the listview is visible
			try
			{
				// The item is scrolled to the top only when exactly one item is selected. Errors
				// are logged so they do not escape the timer callback.
				if (this.SelectedItems.Count == 1)
					this.TopItem = this.SelectedItems[0];
			}
			
			catch (Exception ex)
			{
				m_logger.Error(ex);
			}
		}
		
		/// <summary>
		/// Marshals to the UI thread through a cached delegate when called from another thread and
		/// the handle exists; otherwise it runs inline. ifForce true skips the duplicate check.
		/// </summary>
		public void raiseSelectedEntitiesChanged(bool ifForce)
		{
			if (this.InvokeRequired && this.Created && this.IsHandleCreated)
			{
				if (m_raiseSelectedEntitiesChanged == null)
					m_raiseSelectedEntitiesChanged = _raiseSelectedEntitiesChanged;
				this.Invoke(m_raiseSelectedEntitiesChanged, ifForce);
			}
			else _raiseSelectedEntitiesChanged(ifForce);
		}
		
		private void _raiseSelectedEntitiesChanged(bool ifForce)
		{
			// The base event fires on every call, even when the duplicate check below then
			// suppresses SelectedEntitiesChanged.
			base.OnSelectedIndexChanged(new EventArgs());   // raise the base SelectedIndexChanged event
			
			if (!ifForce)
			{
				// Same count and every current index found means nothing changed. For example,
				// previous {2,5} and current {5,2} return early, while current {2,6} fails on 6
				// and is reported.
				if(this.SelectedIndices.Count == m_prevSelectedIndices.Count)
				{
					bool ifEquals = true;
					foreach(int selectedIndex in this.SelectedIndices)
					{
						if (!m_prevSelectedIndices.Contains(selectedIndex))
						{
							ifEquals = false;
							break;
						}
					}
					if (ifEquals) return;
				}
			}
			
			m_prevSelectedIndices.Clear();
			foreach (int index in this.SelectedIndices)
				m_prevSelectedIndices.Add(index);
			
			// Marks the cache stale so the SelectedEntities read on the next line rebuilds it from
			// the control.
			m_ifSelectedEntitiesRefresh = true;
			_SelectedEntitiesChanged(this, null, this.SelectedEntities, ParentEntity);
		}
		
		private void _SelectedEntitiesChanged(object sender, ISinglePanel panel, IEntityItem[] entities, IEntityItem parentEntity)
		{
			if (SelectedEntitiesChanged != null)
				SelectedEntitiesChanged(sender, panel, entities, parentEntity);

			// Runs after the event subscribers, and assumes ParentPanel is set.
			ParentPanel._SetButtons(true);

		}
		
		/// <summary>
		/// Before the handle exists this returns an empty array and leaves the refresh flag set, so
		/// the first read after creation still rebuilds the cache.
		/// </summary>
		public IEntityItem[] SelectedEntities
		{
			get
			{
				if (!m_ifSelectedEntitiesRefresh)
					return m_selectedEntities;

				if (!this.Created || !this.IsHandleCreated)
					return new IEntityItem[] {};

				if (this.InvokeRequired)
				{
					if (m_getSelectedEntitiesDelegate == null)
						m_getSelectedEntitiesDelegate = GetSelectedEntities;
					m_selectedEntities = (IEntityItem[])this.Invoke(
						m_getSelectedEntitiesDelegate);
				}
				else m_selectedEntities = GetSelectedEntities();
				
				m_ifSelectedEntitiesRefresh = false;
				
				return m_selectedEntities;
			}
		}
		
		/// <summary>
		/// CopyTo into an EntityListViewItem array requires every selected item to be an
		/// EntityListViewItem. Entities keep the order of SelectedItems.
		/// </summary>
		private IEntityItem[] GetSelectedEntities()
		{
			int size = this.SelectedItems.Count;
			IEntityItem[] entities = new IEntityItem[size];
			
			EntityListViewItem[] items = new EntityListViewItem[size];
			this.SelectedItems.CopyTo(items, 0);

			for (int i = 0; i < items.Length; i++)
			{
				entities[i] = items[i].ListViewBindItem.EntityItem;
			}
			
			return entities;
		}

        protected override void OnDoubleClick( EventArgs e )
        {
			// Looks up the item under the current cursor position instead of using the event
			// arguments. A double click on empty space raises nothing, and the event carries only
			// that one entity.
			EntityListViewItem item = (EntityListViewItem)Common.findListViewItem(this, Cursor.Position.X, Cursor.Position.Y, true);
			if (item != null)
			{
				if (DoubleClickEntity != null)
					DoubleClickEntity(this, null, new IEntityItem[] {item.ListViewBindItem.EntityItem}, ParentEntity);
			}
        	
            base.OnDoubleClick( e );
        }
		
		private void ctrlListView_Enter(object sender, EventArgs e)
		{
			// Restarted on each Enter; a user selection change within PanelEnterDuration stops it
			// in OnSelectedIndexChanged.
			m_timerPanelEnter.Enabled = true;
		}

		private void m_timerPanelEnter_Elapsed(object sender, ElapsedEventArgs e)
		{
			m_timerPanelEnter.Enabled = false;
			
			raisePanelReceiveFocus();
			
			// Clears any pending change so the next mouse up or key up does not report it again
			// after the focus event has already carried the current selection.
			m_ifSelectionChanged = false;
		}

		private void raisePanelReceiveFocus()
		{
			// Uses the same marshalling pattern as raiseSelectedEntitiesChanged, with the focus
			// handler cached as a delegate.
			if (this.InvokeRequired && this.Created && this.IsHandleCreated)
			{
				if (m_panelReceiveFocus == null)
					m_panelReceiveFocus = panelReceiveFocus;
				this.Invoke(m_panelReceiveFocus, this, null, this.SelectedEntities, ParentEntity);
			}
			else panelReceiveFocus(this, null, this.SelectedEntities, ParentEntity);
		}
		
		private void panelReceiveFocus(object sender, ISinglePanel panel, IEntityItem[] entities, IEntityItem parentEntity)
		{
			if (PanelReceiveFocus != null)
				PanelReceiveFocus(sender, null, entities, parentEntity);
		}
		
		protected override void OnSizeChanged(EventArgs e)
		{
			// Keeps the single column just narrower than the control; this skips the resize when
			// no column exists yet.
			if (this.Columns.Count != 0)
				this.Columns[0].Width     = this.Width - ColumnWidthOffset;
			
			base.OnSizeChanged(e);
		}
		
		#endregion
		
		#region Load
		
		public bool IfLoadingList
		{
			get
			{
				return m_ifLoadingList;
			}
		}

		public void loadItems(IEntityItem parentEntity, EntityRelationType parentRelation)
		{
			// Parent and relation are stored before loading, so they stay updated even when the
			// load is cancelled or throws.
			ParentEntity         = parentEntity;
			ParentRelation       = parentRelation;

			try
			{
                LoadWorker worker = new LoadWorker(parentEntity, parentRelation,
                    new Func<IEntityItem, EntityRelationType, IList<IEntityItem>>(this.ParentPanel._LoadItems));
				IList<IEntityItem> entityItems = worker.Run(null, true, false, PELDEBEX.Client.Global.Global.FrmMain);
				if (entityItems == null)       // canceled or failed
				{
					// The control is disabled and its existing items are left in place; it is
					// enabled again only by a later successful load.
					this.Enabled = false;
					return;
				}
				else
				{
					this.Enabled = true;
			
					using (new MeasureExecutionTime(String.Format("Add entities to ListView: {0} items", entityItems.Count)))
					{
						// A bind item is created for every loaded entity, including disabled ones
						// that the display filter skips below, so BindItems can hold more entries
						// than Items.
						BindItems = new List<IListViewBindItem>();
						foreach (IEntityItem entityItem in entityItems)
						{
							IListViewBindItem bindItem = ParentPanel._NewBindItem();
							bindItem.EntityItem             = entityItem;
							bindItem.EntityComparer			= ParentPanel._GetEntityComparer();
							BindItems.Add(bindItem);
						}
						
						this.BeginUpdate();
						try
						{
							// The finally block always resets this flag and calls EndUpdate, even
							// if building items throws.
							m_ifLoadingList = true;
							this.Items.Clear();
							
							ArrayList listItems = new ArrayList();
							
							foreach(IListViewBindItem bindItem in BindItems)
							{
								// Filter for entity that is disabled
								if(ControlOptions.DisableDisplayOnly != (PELDEBEX.Client.Config.DisplaySort.ViewOptions & ControlOptions.DisableDisplayOnly)
								   && bindItem.EntityItem.IfDisabled)
								{
									// Disabled entities are skipped only when the
									// DisableDisplayOnly bit is clear in ViewOptions. With the bit
									// set they stay in the list and are greyed out below.
									continue;
								}
								
								EntityListViewItem item = new EntityListViewItem(bindItem);
								item.ImageIndex         = bindItem.ImageIndex;
								item.Text               = bindItem.Text;
								
								// Disabled items use the control font and background with dark
								// grey text. A custom style copies only the bind-item properties
								// that are non-null or non-Empty, and the default style copies the
								// control's own.
								if (bindItem.EntityItem.IfDisabled)
								{
									item.Font       = this.Font;
									item.ForeColor  = Color.DarkGray;
									item.BackColor  = this.BackColor;
								}
								else
								{
									if (!bindItem.IfUseDefaultStyle)
									{
										if (bindItem.Font != null)
											item.Font       = bindItem.Font;
										if (bindItem.ForeColor != Color.Empty)
											item.ForeColor  = bindItem.ForeColor;
										if (bindItem.BackColor != Color.Empty)
											item.BackColor  = bindItem.BackColor;
									}
									else
									{
										item.Font       = this.Font;
										item.ForeColor  = this.ForeColor;
										item.BackColor  = this.BackColor;
									}
								}
								listItems.Add(item);
							}
							
							// All items are added in one call while updating is suspended.
							this.Items.AddRange((ListViewItem[])listItems.ToArray(typeof(ListViewItem)));
							// With Sorting set to Ascending or Descending the control orders items
							// itself. With None, a custom sorter is applied here once.
							if(this.Sorting == SortOrder.None && this.ListViewItemSorter != null)
								this.Sort();
							
							// The old indices referred to replaced items; clearing them keeps the
							// next report from being wrongly suppressed as a duplicate.
							m_prevSelectedIndices.Clear();
						}
						
						finally
						{
							this.EndUpdate();
							m_ifLoadingList = false;
						}
					}
				}
			}
			
			catch (Exception ex)
			{
				m_logger.Error("Failed to load data!", ex);
				PELDEBEXMessageBox.Show(this, "Failed to load data!", "Load Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		
		/// <summary>
		/// Re-reads text, image and style from each item's existing bind item without rebuilding
		/// the list or reapplying the disabled filter. An empty list returns before BeginUpdate.
		/// </summary>
		public void reloadItems()
		{
			if (this.Items.Count == 0)
				return;

			this.BeginUpdate();
			
			foreach (EntityListViewItem item in this.Items)
			{
				item.ImageIndex = item.ListViewBindItem.ImageIndex;
				item.Text       = item.ListViewBindItem.Text;
				
				if (item.ListViewBindItem.EntityItem.IfDisabled)
				{
					item.Font       = this.Font;
					item.ForeColor  = Color.DarkGray;
					item.BackColor  = this.BackColor;
				}
				else
				{
					if (!item.ListViewBindItem.IfUseDefaultStyle)
					{
						if (item.ListViewBindItem.Font != null)
							item.Font       = item.ListViewBindItem.Font;
						if (item.ListViewBindItem.ForeColor != Color.Empty)
							item.ForeColor  = item.ListViewBindItem.ForeColor;
						if (item.ListViewBindItem.BackColor != Color.Empty)
							item.BackColor  = item.ListViewBindItem.BackColor;
					}
					else
					{
						item.Font       = this.Font;
						item.ForeColor  = this.ForeColor;
						item.BackColor  = this.BackColor;
					}
				}
			}

			this.EndUpdate();
		}

        public void selectItems(IEntityItem[] entities)
        {
			// While this is set, OnSelectedIndexChanged still bolds items but does not mark a user
			// change or stop the panel-enter timer. The finally block always resets it, including
			// when entities is null and the selection is simply cleared.
			m_ifSelectingItems = true;
			
			try
			{
				this.SelectedItems.Clear();
				m_prevSelectedIndices.Clear();
				
				if (entities == null)
					return;
				ArrayList bufferEntities = new ArrayList(entities);
				
				for (int i = 0; i < Items.Count; i++)
				{
					EntityListViewItem item = (EntityListViewItem)Items[i];

					// Matches on Entity.Equals, and each matched entity is removed from the
					// buffer. So each requested entity selects at most one list item, the first in
					// list order.
					for (int n = 0; n < bufferEntities.Count; n++)
					{
						IEntityItem entity = (IEntityItem)bufferEntities[n];
						if (entity.Entity.Equals(item.ListViewBindItem.EntityItem.Entity))
						{
							item.Selected = true;
							m_prevSelectedIndices.Add(item.Index);
							bufferEntities.RemoveAt(n);
							break;
						}
					}
				}
				
				if (this.SelectedItems.Count != 0)
				{
					this.Focus();
					this.SelectedItems[0].ListView.Focus();
					this.SelectedItems[0].Focused = true;
					this.SelectedItems[0].EnsureVisible();
				
					// Only a single selection is reported, and it is forced. With several matches,
					// m_prevSelectedIndices is updated but no event is raised.
					if (this.SelectedItems.Count == 1)
						raiseSelectedEntitiesChanged(true);
				}
			}
			
			finally
			{
				m_ifSelectingItems = false;
			}
        }
		
		/// <summary>
		/// Returns false if the entity is filtered out as disabled or is already listed, compared
		/// by Entity.Equals. Otherwise it appends the item without calling Sort and scrolls it into
		/// view.
		/// </summary>
		public bool addItem(IListViewBindItem bindItem)
		{
			// Filter for entity that is disabled
			if(ControlOptions.DisableDisplayOnly != (PELDEBEX.Client.Config.DisplaySort.ViewOptions & ControlOptions.DisableDisplayOnly)
			   && bindItem.EntityItem.IfDisabled)
			{
				return false;
			}

			// return if this entity is already in the list
			for (int i = 0; i < Items.Count; i++)
			{
				EntityListViewItem item = (EntityListViewItem)Items[i];
				if (item.ListViewBindItem.EntityItem.Entity.Equals(bindItem.EntityItem.Entity))
					return false;
			}

			EntityListViewItem lvi = new EntityListViewItem(bindItem);
			lvi.ImageIndex  = bindItem.ImageIndex;
			lvi.Text        = bindItem.Text;

			if (bindItem.EntityItem.IfDisabled)
			{
				lvi.Font       = this.Font;
				lvi.ForeColor  = Color.DarkGray;
				lvi.BackColor  = this.BackColor;
			}
			else
			{
				if (!bindItem.IfUseDefaultStyle)
				{
					if (bindItem.Font != null)
						lvi.Font       = bindItem.Font;
					if (bindItem.ForeColor != Color.Empty)
						lvi.ForeColor  = bindItem.ForeColor;
					if (bindItem.BackColor != Color.Empty)
						lvi.BackColor  = bindItem.BackColor;
				}
				else
				{
					lvi.Font       = this.Font;
					lvi.ForeColor  = this.ForeColor;
					lvi.BackColor  = this.BackColor;
				}
			}
			
			Items.Add(lvi);
						
			lvi.EnsureVisible();
			return true;
		}
		
		/// <summary>
		/// If the entity is now filtered out, matching items are removed with a forced report for
		/// each removal, and false is returned. Otherwise the first match takes the new bind item,
		/// is restyled, the list is re-sorted and true is returned; false means no match.
		/// </summary>
		public bool updateItem(IListViewBindItem bindItem)
		{
			// Filter for entity that is disabled
			if(ControlOptions.DisableDisplayOnly != (PELDEBEX.Client.Config.DisplaySort.ViewOptions & ControlOptions.DisableDisplayOnly)
			   && bindItem.EntityItem.IfDisabled)
			{
				for (int i = 0; i < Items.Count; i++)
				{
					EntityListViewItem item = (EntityListViewItem)Items[i];
					if (item.ListViewBindItem.EntityItem.Entity.Equals(bindItem.EntityItem.Entity))
					{
						item.Remove();
						raiseSelectedEntitiesChanged(true);
					}
				}

				return false;
			}
			
			for (int i = 0; i < Items.Count; i++)
			{
				EntityListViewItem item = (EntityListViewItem)Items[i];
				if (item.ListViewBindItem.EntityItem.Entity.Equals(bindItem.EntityItem.Entity))
				{
					item.ListViewBindItem            = bindItem;
					item.ImageIndex  = bindItem.ImageIndex;
					item.Text        = bindItem.Text;

					if (bindItem.EntityItem.IfDisabled)
					{
						item.Font       = this.Font;
						item.ForeColor  = Color.DarkGray;
						item.BackColor  = this.BackColor;
					}
					else
					{
						if (!bindItem.IfUseDefaultStyle)
						{
							if (bindItem.Font != null)
								item.Font       = bindItem.Font;
							if (bindItem.ForeColor != Color.Empty)
								item.ForeColor  = bindItem.ForeColor;
							if (bindItem.BackColor != Color.Empty)
								item.BackColor  = bindItem.BackColor;
						}
						else
						{
							item.Font       = this.Font;
							item.ForeColor  = this.ForeColor;
							item.BackColor  = this.BackColor;
						}
					}
					
					Sort();
					item.EnsureVisible();
					return true;
				}
			}
			
			return false;
		}
		
		/// <summary>
		/// Removes only the first item whose entity equals the argument and raises no selection
		/// report.
		/// </summary>
		public bool removeItem(EntityBase entity)
		{
			for (int i = 0; i < Items.Count; i++)
			{
				EntityListViewItem item = (EntityListViewItem)Items[i];
				if (item.ListViewBindItem.EntityItem.Entity.Equals(entity))
				{
					item.Remove();
					return true;
				}
			}
			
			return false;
		}
		#endregion

		#region Drag & Drop
		/// <summary>
		/// Drag cursor images are built from the dragged item, the mouse-down position and the
		/// selected count, in allow and deny variants. A null DataObject from ParentPanel cancels
		/// the drag. DoDragDrop does not return until the drag ends.
		/// </summary>
		protected override void OnItemDrag(ItemDragEventArgs e)
		{
			// only single item can be dragged
			if (e.Button != System.Windows.Forms.MouseButtons.Left) return;
			if (e.Item == null) return;
			
			m_cursorPrevious = Cursor.Current;
			m_cursorAllow    = ImageCursorDrag.drawDragCursor((ListViewItem)e.Item, m_posMouseDown, this.SelectedItems.Count, true);
			m_cursorDeny     = ImageCursorDrag.drawDragCursor((ListViewItem)e.Item, m_posMouseDown, this.SelectedItems.Count, false);

			try
			{
				DataObject data = ParentPanel._DragItem(this, e);
				if(data != null)
					this.DoDragDrop(data, DragDropEffects.Link);
				
				base.OnItemDrag(e);
			}
			
			finally
			{
				// Restores the cursor and frees both drag cursors, even if the drag throws.
				Cursor.Current = m_cursorPrevious;
				m_cursorAllow.Dispose();
				m_cursorDeny.Dispose();
			}
		}

		protected override void OnGiveFeedback(GiveFeedbackEventArgs e)
		{
			// Default cursors are turned off so the custom images show: any effect other than None
			// gets the allow cursor.
			e.UseDefaultCursors = false;

			if (e.Effect != DragDropEffects.None)
				Cursor.Current = m_cursorAllow;
			else
				Cursor.Current = m_cursorDeny;

			base.OnGiveFeedback(e);
		}

		protected override void OnDragEnter(DragEventArgs drgevent)
		{
			// Resets the highlight so the first DragOver always paints one and does not invalidate
			// a stale rectangle.
			m_rectHighlighted = Rectangle.Empty;
			
			base.OnDragEnter(drgevent);
		}
		
		protected override void OnDragOver(DragEventArgs e)
		{
			Point point = this.PointToClient(new Point(e.X, e.Y));
			
			// highlight over item
			ListViewItem itemOver = Common.findListViewItem(this, point.X, point.Y, false);
			
			// The highlight is painted straight onto the window, not in OnPaint. The previous
			// rectangle is invalidated so the normal paint erases it.
			if(itemOver != null && m_rectHighlighted != itemOver.Bounds)
			{
				if (m_rectHighlighted != Rectangle.Empty)
					this.Invalidate(m_rectHighlighted);
								
				m_rectHighlighted = itemOver.Bounds;
				using (Graphics graphics = Graphics.FromHwnd(this.Handle))
				using (SolidBrush brush = new SolidBrush(Color.FromArgb(HighlightAlpha, ctrlListView.HighlightColor)))
					graphics.FillRectangle(brush, m_rectHighlighted);
			}
			
			// scroll when over the auto scroll region
			DateTime timeNow = DateTime.UtcNow;
			// The top band covers client y from 0 through AutoScrollRegion, inclusive.
			if (point.X >= 0 && point.X <= this.ClientSize.Width && point.Y >= 0 && point.Y <= AutoScrollRegion)
			{
				// first time enter auto scroll region
				if (!m_ifEnterScrollRegion)
				{
					m_ifEnterScrollRegion     = true;
					m_dateTimeEnterScrollRegion    = DateTime.UtcNow;
				}
				// still in the auto scroll region
				else
				{
					TimeSpan duration = DateTime.UtcNow.Subtract(m_dateTimeEnterScrollRegion);
					// idling in the region, will auto scroll
					if (duration.TotalMilliseconds >= AutoScrollDelay)
					{
						if(Items.Count != 0 && this.TopItem != Items[0])
						{
							TimeSpan durationScroll = timeNow.Subtract(m_dateTimeLastScrollUp);
							if (durationScroll.TotalMilliseconds >= MinimumScrollDuration)
							{
								// WM_VSCROLL with SB_LINEUP (0) scrolls one row up. The painted
								// highlight moves down by one row with the content and is dropped
								// once it leaves the client area.
								WindowsAPI.SendMessage(this.Handle, WindowsAPI.WM_VSCROLL, 0, 0);
								m_dateTimeLastScrollUp = timeNow;

								m_rectHighlighted.Y += m_rectHighlighted.Height;
								if (m_rectHighlighted.Bottom <= 0 || m_rectHighlighted.Y >= this.ClientSize.Height)
									m_rectHighlighted = Rectangle.Empty;
							}
						}
					}
				}
			}
			else if(point.X >= 0 && point.X <= this.ClientSize.Width && point.Y >= this.ClientSize.Height - AutoScrollRegion
			        && point.Y <= this.ClientSize.Height)
			{
				// first time enter auto scroll region
				if (!m_ifEnterScrollRegion)
				{
					m_ifEnterScrollRegion     = true;
					m_dateTimeEnterScrollRegion    = DateTime.UtcNow;
				}
				// still in the auto scroll region
				else
				{
					TimeSpan duration = DateTime.UtcNow.Subtract(m_dateTimeEnterScrollRegion);
					// idling in the region, will auto scroll
					if (duration.TotalMilliseconds >= AutoScrollDelay)
					{
						// ClientSize.Height divided by the row height estimates the visible rows.
						// For example, with top index 10, height 200 and rows 20 high, 10 + 10 =
						// 20 must be below Items.Count for another row to exist below.
						if(Items.Count != 0 && (this.TopItem.Index + this.ClientSize.Height / this.TopItem.Bounds.Height) < Items.Count)
						{
							TimeSpan durationScroll = timeNow.Subtract(m_dateTimeLastScrollDown);
							if (durationScroll.TotalMilliseconds >= MinimumScrollDuration)
							{
								// SB_LINEDOWN (1) scrolls one row down, so the highlight moves up
								// one row.
								WindowsAPI.SendMessage(this.Handle, WindowsAPI.WM_VSCROLL, 1, 0);
								m_dateTimeLastScrollDown = timeNow;

								m_rectHighlighted.Y -= m_rectHighlighted.Height;
								if (m_rectHighlighted.Bottom <= 0 || m_rectHighlighted.Y >= this.ClientSize.Height)
									m_rectHighlighted = Rectangle.Empty;
							}
						}
					}
				}
			}
			else
			{
				// Leaving both bands resets the delay, so re-entering a band waits the full
				// AutoScrollDelay again.
				m_ifEnterScrollRegion              = false;
			}
			
			// Notice drop effect
			ListViewParam param;
			if (itemOver == null)
				param = new ListViewParam();
			else
				param = new ListViewParam(itemOver);
			// The drop effect, and so the allow or deny cursor shown in OnGiveFeedback, comes from
			// Facade. An empty ListViewParam means the pointer is not over an item.
			e.Effect = Facade.getDropEffect(this, e, param);

			base.OnDragOver(e);
		}
		
		protected override void OnDragDrop(DragEventArgs e)
		{
			// stop highlight over item
			if (m_rectHighlighted != Rectangle.Empty)
				this.Invalidate(m_rectHighlighted);
			
			// Process drop action
			Point point = this.PointToClient(new Point(e.X, e.Y));
			ListViewItem itemDrop = Common.findListViewItem(this, point.X, point.Y, false);
			ListViewParam param;
			if (itemDrop == null)
				param = new ListViewParam();
			else
				param = new ListViewParam(itemDrop);
			// The drop target is the item under the drop point, or an empty parameter when the
			// drop lands on blank space.
			Facade.doDropAction(this, e, param);

			base.OnDragDrop(e);
		}

		protected override void OnDragLeave(EventArgs e)
		{
			// stop highlight over item
			if (m_rectHighlighted != Rectangle.Empty)
				this.Invalidate(m_rectHighlighted);

			// The highlight rectangle is left as is here; OnDragEnter resets it before the next
			// drag paints.
			base.OnDragLeave(e);
		}
		#endregion
		
		#region Components
		/// <summary> 
		/// 필수 디자이너 변수입니다.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		#endregion

		/// <summary> 
		/// 사용 중인 모든 리소스를 정리합니다.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Both timers are disposed only on an explicit dispose, so no Elapsed callback
				// reaches a destroyed control.
				m_timerKeyUpChangeSelection.Dispose();
				m_timerPanelEnter.Dispose();
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region 디자이너에서 생성한 코드
		/// <summary> 
		/// 디자이너 지원에 필요한 메서드입니다. 
		/// 이 메서드의 내용을 코드 편집기로 수정하지 마십시오.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
