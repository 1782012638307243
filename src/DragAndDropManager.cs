/*
 * Runs drag-and-drop for a layout container: it supplies instrument selections as drag data, picks
 * the drop target under the cursor and routes the Windows Forms drag events of the container
 * window to it. OnDragEnter, OnDragOver, OnDragLeave and OnDragDrop share CurrentDropTarget, and
 * StartNewDropTarget keeps the enter/leave pairing when the target changes. Hit tests go through
 * the owning mode, and mouse-button and context-menu flags live in its StateReference. For dropped
 * variables, GetVariableInfos caches the infos, GetDefaultInstrument picks a common library
 * element, and the drop-list methods build the context menu whose close handlers reset the mode.
 * RegisterForEvents must run before any event arrives, and UnregisterFromEvents undoes it on the
 * same control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Layouter._internal;

namespace torneTec.Visualization.Layouter
{
  internal class DragAndDropManager : IDragDataProviderInstrument
  {
    /// <summary>
    /// Owning mode; it supplies the container, hit testing, coordinate conversion, state flags and
    /// Reset.
    /// </summary>
    private ModeBase uipMode;
    /// <summary>
    /// Drag data container checked at the end of StartDrag; it is cleared whenever the drag ends
    /// without an open context menu.
    /// </summary>
    private IClipboardDataContainer currentDataObject;

    #region Constructor

    /// <summary>
    /// The container drop target is created once from the owner and is the fallback target whenever
    /// no instrument is hit.
    /// </summary>
    internal DragAndDropManager(ModeBase owner)
    {
      this.uipMode = owner;
      this.ContainerDropTarget = owner.CreateContainerDropTarget();
      CurrentDropTarget = null;
    }

    #endregion  //Constructor
    #region Properties

    internal IExtendedDropTarget ContainerDropTarget { get; private set; }
    internal IDropTarget CurrentDropTarget { get; set; }
    internal IVaVariableGroups CurrentVariableGroups { get; set; }
    internal IVaVariableInfos CurrentVariableInfos { get; set; }
    internal IDragImage DragImage { get; set; }

    #endregion

    #region IDragDataProvider members

    /// <summary>
    /// Returns null for any format other than the two instrument-selection formats; both mergers
    /// get the container and the point where the mouse button went down.
    /// </summary>
    public IDragDataMerger CreateDragDataMerger(string format)
    {
      IDragDataMerger dataMerger = null;
      if (format == ClipboardDataFormats.InstrumentSelectionData)
      {
        dataMerger = new DragDataMergerInstrumentSelection(uipMode.Container_Int,
          uipMode.StateReference.ButtonDownPoint);
      }
      if (format == ClipboardDataFormats.InstrumentSelectionReference)
      {
        dataMerger = new DragDataMergerInstrumentSelectionReference(uipMode.Container_Int,
          uipMode.StateReference.ButtonDownPoint);
      }
      return dataMerger;
    }

    /// <summary>
    /// A null instrument yields an empty array; otherwise only the selection-reference format is
    /// offered, never the full selection data.
    /// </summary>
    public string[] GetSupportedDragFormats(object instrument)
    {
      List<string> supportedFormats = new List<string>();
      if (instrument != null)
      {
        supportedFormats.Add(ClipboardDataFormats.InstrumentSelectionReference);
      }
      return supportedFormats.ToArray();
    }

    /// <summary>
    /// Only InstrumentCore instances are appended, and only for the two selection formats; anything
    /// else is silently ignored.
    /// </summary>
    public void InsertDragData(IDragDataMerger data, object instrument)
    {
      if (data != null)
      {
        if (data.Format == ClipboardDataFormats.InstrumentSelectionData ||
          data.Format == ClipboardDataFormats.InstrumentSelectionReference)
        {
          InstrumentCore instrumentCore = instrument as InstrumentCore;
          if (instrumentCore != null)
          {
            data.Append(instrumentCore);
          }
        }
      }
    }

    #endregion

    #region Internals

    /// <summary>
    /// Does nothing when no variable access manager is available.
    /// </summary>
    internal void ClearVariableSelection()
    {
      IVaVariableAccessManager varAccessManager = VariableHelpers.GetVarAccessManager();
      if (varAccessManager != null)
      {
        varAccessManager.VariableSelection.ClearGUISelection();
      }
    }

    /// <summary>
    /// The container is set before Initialize, and the rectangles are handed over as an array copy
    /// of the list.
    /// </summary>
    internal IDragImage CreateDragImage(List<Rectangle> rectList)
    {
      Rectangle[] rectArray = rectList.ToArray();

      DragImage dragImage = new DragImage();
      dragImage.Container = uipMode.Container_Int;
      dragImage.Initialize(rectArray, true);
      return dragImage;
    }

    /// <summary>
    /// Returns an instrument, a ConnectionAssignmentManager wrapping it, or ContainerDropTarget
    /// when nothing is hit. Example: client point (40,20) with scroll offset (0,300) is hit-tested
    /// at layout point (40,320).
    /// </summary>
    internal IDropTarget DetermineDropTarget(Point point, System.Windows.Forms.DragEventArgs e)
    {
      IDropTarget dropTarget;
      InstrRegionType rt;
      dropTarget = (uipMode.QueryHitPointEx(Point.Add(point, new Size(uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset)), out rt) as IDropTarget); // client point + scroll = layout point

      // A drop target is found
      if (dropTarget != null)
      {
        //if the drag object is not an InstrumentSelectorItem, 
        //processes based on ICA-assignment
        if (!IsDropTargetData(e) &&
          ConnectionAssignmentManager.IsAssignmentPossible(dropTarget))
        {
          // Variable drags onto an instrument that accepts assignment are routed through an
          // assignment wrapper; instrument-selector drags keep the plain instrument as target.
          dropTarget = ConnectionAssignmentManager.Create(dropTarget);
        }
      }
      else
      {
        // No dropTarget found, so switch to PositioningPointContainer.
        dropTarget = ContainerDropTarget;
      }

      return dropTarget;
    }

    /// <summary>
    /// Creates the default instrument centred on the mouse. Example: mouse at client (200,150),
    /// default size 100x40 and scroll offset (0,300) give the rectangle at (150,430) sized 100x40.
    /// </summary>
    internal void DropWithDefaultInstrument(ILibraryElement defaultInstrument)
    {
      Point p = Control.MousePosition;
      this.uipMode.ScreenToClient(ref p);

      InstrumentManager mic = uipMode.Container_Int;

      // Half the default size is subtracted so the mouse lands in the middle of the new
      // instrument.
      p.X = p.X - defaultInstrument.DefaultSize.Width / 2;
      p.Y = p.Y - defaultInstrument.DefaultSize.Height / 2;

      IContainerWindowPosition2 cwpos = mic.ContainerWindow as IContainerWindowPosition2;
      if (cwpos != null)
      {
        p.X = p.X + cwpos.ScrollManager.ScrollOffset.X;
        p.Y = p.Y + cwpos.ScrollManager.ScrollOffset.Y;
      }

      // The handler is attached only for this one creation call and detached right after, so it
      // only sees instruments created here.
      mic.CreatedInstrumentReadyForVarDrop += uipMode.OnCreateInstrumentVarDrop;

      defaultInstrument.CreateInstrument(uipMode.Container_Int,
        new Rectangle(p, defaultInstrument.DefaultSize), null);

      mic.CreatedInstrumentReadyForVarDrop -= uipMode.OnCreateInstrumentVarDrop;

      // Runs after the handler is removed, so finishing creation does not raise it again through
      // this handler.
      mic.FinishCreatingInstruments();
    }

    internal Control GetControlForDragAndDrop()
    {
      // Casts the container window to Control; every drag event subscription and DoDragDrop call
      // uses this control.
      return (Control)this.uipMode.Container_Int.ContainerWindow;
    }

    /// <summary>
    /// An empty COMDataObject is returned when no variable access manager is available.
    /// </summary>
    internal object GetDataObject(IVaVariableInfos vvi)
    {
      COMDataObject comDataObject = new COMDataObject();
      IVaVariableAccessManager varAccessManager = VariableHelpers.GetVarAccessManager();
      if (varAccessManager != null)
      {
        varAccessManager.FillDataObject(vvi, comDataObject);
      }
      return comDataObject;
    }

    /// <summary>
    /// Returns one library element only if every dragged variable maps to the same default
    /// instrument and that instrument can take them all; otherwise returns null.
    /// </summary>
    internal ILibraryElement GetDefaultInstrument(IVaVariableInfos vvi)
    {
      ILibraryElement dropInstrument = null;
      IDefaultInstrumentsUDO defInstUdo = null;

      LibraryManager libMng = (LibraryManager)ServiceProvider
                   .GetServiceFromServiceProvider<eu.auto.common.Layouting.LibraryMgmtInterfaces.ILibraryManager>();

      if (libMng != null)
      {
        defInstUdo = libMng.DefaultInstrumentsUDO;
      }

      // An empty info list or a missing default-instruments store leaves the result null.
      if (defInstUdo != null && vvi.Count > 0)
      {
        bool comparedTypeEquality = true;
        IVaVariableInfo currentVarInfo = vvi.Item(0);
        dropInstrument = defInstUdo.GetDefaultInstrument(currentVarInfo);

        // Stops at the first variable whose default instrument differs from the first one's; the
        // comparison is by reference.
        for (int i = 1; i < vvi.Count && comparedTypeEquality; i++)
        {
          currentVarInfo = vvi.Item(i);
          if (dropInstrument != defInstUdo.GetDefaultInstrument(currentVarInfo))
          {
            comparedTypeEquality = false;
            dropInstrument = null;
          }
        }
        if (dropInstrument != null && vvi.Count > 1)
        {
          // The connection limit applies only to instruments without a required array instrument,
          // and -1 disables the limit check. Example: 3 variables and MaxConnections 2 yield null;
          // with MaxConnections -1 the element is kept.
          if (dropInstrument.RequiredArrayInstrument == null
            && dropInstrument.MaxConnections < vvi.Count
            && dropInstrument.MaxConnections != -1)
          {
            //dropInstrument cannot handle all dragged variables
            dropInstrument = null;
          }
        }
      }

      return dropInstrument;
    }

    /// <summary>
    /// Builds the drop menu for a list of instruments, then appends a separator and a check item
    /// controlling the default drop list.
    /// </summary>
    internal ContextMenuStrip GetDropList(List<ILibraryElement> instruments,
      object data, out bool containsItems)
    {
      ContextMenuStrip dropList =
        uipMode.GetContextMenuDropList(instruments, data, out containsItems);

      ToolStripMenuItem tsmShowDefaultList;
      dropList.Closing += ContextMenuDropList_Closing;
      dropList.Closed += ContextMenuDropList_Closed;

      dropList.Items.Add(new ToolStripSeparator());
      // A right-button drop offers "always show", checked from the stored preference; a
      // left-button drop offers "don't show again", initially unchecked.
      if (uipMode.StateReference.RBDown)
      {
        tsmShowDefaultList =
          new ToolStripMenuItem(
            UipBase.Properties.Resources.TOOLSTRIP_SHOW_DROPLIST_ALWAYS);
        tsmShowDefaultList.Checked =
          uipMode.InstrumentSelector.ShowDefaultDropList;
      }
      else
      {
        tsmShowDefaultList =
          new ToolStripMenuItem(
            UipBase.Properties.Resources.TOOLSTRIP_DONT_SHOW_AGAIN);
        tsmShowDefaultList.Checked = false;
      }
      // CheckState is kept in step with Checked before CheckOnClick lets a click flip it.
      tsmShowDefaultList.CheckState =
        (tsmShowDefaultList.Checked)
        ? CheckState.Checked : CheckState.Unchecked;
      tsmShowDefaultList.CheckOnClick = true;

      tsmShowDefaultList.Click += tsmContextMenuDrop_Click;

      dropList.Items.Add(tsmShowDefaultList);

      return dropList;
    }

    /// <summary>
    /// Same menu layout as the instrument-list overload, but the entries come from the default
    /// instrument and the variable infos.
    /// </summary>
    internal ContextMenuStrip GetDropList(ILibraryElement defaultInstrument,
      IVaVariableInfos vvi, out bool containsItems)
    {
      ContextMenuStrip dropList =
        uipMode.GetContextMenuDropList(defaultInstrument, vvi, out containsItems);

      ToolStripMenuItem tsmShowDefaultList;
      dropList.Closing += ContextMenuDropList_Closing;
      dropList.Closed += ContextMenuDropList_Closed;

      dropList.Items.Add(new ToolStripSeparator());
      if (uipMode.StateReference.RBDown)
      {
        tsmShowDefaultList =
          new ToolStripMenuItem(
            UipBase.Properties.Resources.TOOLSTRIP_SHOW_DROPLIST_ALWAYS);
        tsmShowDefaultList.Checked =
          uipMode.InstrumentSelector.ShowDefaultDropList;
      }
      else
      {
        tsmShowDefaultList =
          new ToolStripMenuItem(
            UipBase.Properties.Resources.TOOLSTRIP_DONT_SHOW_AGAIN);
        tsmShowDefaultList.Checked = false;
      }
      tsmShowDefaultList.CheckState =
        (tsmShowDefaultList.Checked)
        ? CheckState.Checked : CheckState.Unchecked;
      tsmShowDefaultList.CheckOnClick = true;

      tsmShowDefaultList.Click += tsmContextMenuDrop_Click;

      dropList.Items.Add(tsmShowDefaultList);

      return dropList;
    }

    /// <summary>
    /// Replaces the cached groups and infos; on any failure the cache stays empty and null is
    /// returned.
    /// </summary>
    internal IVaVariableInfos GetVariableInfos(System.Runtime.InteropServices.ComTypes.IDataObject data)
    {
      ReleaseCurrentVariableInfos();

      IVaVariableAccessManager varAccessManager = VariableHelpers.GetVarAccessManager();
      if (varAccessManager != null)
      {
        IVaVariableDataObject varDataObj = null;
        // Exceptions from reading the data object are swallowed, so an unreadable drag payload
        // just yields no variables.
        try
        {
          varDataObj = varAccessManager.GetVariableDataObject(data);
        }
        catch (Exception)
        {
          // cannot get the variable infos, so the variable infos are empty
        }
        if (varDataObj != null)
        {
          CurrentVariableGroups = varDataObj.VariableGroups;
          // The extracted infos are converted to the info list that later steps such as
          // GetDefaultInstrument and the drop lists read.
          CurrentVariableInfos = varDataObj.ExtractVariableInfos(true, false).
                                    ToVariableInfos();
        }
      }
      return this.CurrentVariableInfos;
    }

    /// <summary>
    /// A data object that is not a COM data object is passed on as null.
    /// </summary>
    internal IVaVariableInfos GetVariableInfos(System.Windows.Forms.IDataObject data)
    {
      return GetVariableInfos(data as System.Runtime.InteropServices.ComTypes.IDataObject);
    }

    /// <summary>
    /// Subscribes all four drag events on the container window control.
    /// </summary>
    internal void RegisterForEvents()
    {
      Control c = GetControlForDragAndDrop();
      c.DragDrop += OnDragDrop;
      c.DragEnter += OnDragEnter;
      c.DragLeave += OnDragLeave;
      c.DragOver += OnDragOver;
    }

    /// <summary>
    /// Entries are removed from the last index down so that the remaining indices stay valid while
    /// removing; the groups are cleared even when no infos are cached.
    /// </summary>
    internal void ReleaseCurrentVariableInfos()
    {
      if (this.CurrentVariableInfos != null)
      {
        for (int i = (this.CurrentVariableInfos.Count - 1);
          i >= 0; i--)
        {
          this.CurrentVariableInfos.Remove(i);
        }
        this.CurrentVariableInfos = null;
      }
      this.CurrentVariableGroups = null;
    }

    /// <summary>
    /// The menu is shown only when it has entries; ShowingContextMenu is set before showing so
    /// StartDrag and drag leave handling see the open menu.
    /// </summary>
    internal void ShowDropList(List<ILibraryElement> instruments, DataObject data)
    {
      ContextMenuStrip dropList;
      bool containsItems;

      dropList = GetDropList(instruments, data, out containsItems);
      if (containsItems)
      {
        this.uipMode.StateReference.ShowingContextMenu = true;

        dropList.Show(Cursor.Position);

        // The drop point is stored in screen coordinates, read after the menu is shown.
        uipMode.StateReference.DropPoint = Control.MousePosition;
      }
    }

    /// <summary>
    /// Shows the drop list.
    /// </summary>
    /// <param name="defaultInstrument">The default instrument.</param>
    /// <param name="vvi">The VVI.</param>
    internal void ShowDropList(ILibraryElement defaultInstrument, IVaVariableInfos vvi)
    {
      ContextMenuStrip dropList;
      bool containsItems;

      dropList = GetDropList(defaultInstrument, vvi, out containsItems);
      // Besides a non-empty menu, a single dragged variable or a false result from
      // CallInapplicableVarInfosDropped also shows the menu.
      if (containsItems || vvi.Count == 1 || (!uipMode.CallInapplicableVarInfosDropped(vvi)))
      {
        uipMode.StateReference.ShowingContextMenu = true;

        dropList.Show(Cursor.Position);

        uipMode.StateReference.DropPoint = Control.MousePosition;
      }
    }

    /// <summary>
    /// Shown unconditionally, without setting ShowingContextMenu.
    /// </summary>
    internal void ShowDropListForLayoutGeneration(IEnumerable<LayoutGenerationDragDropInfo> items)
    {
      ContextMenuStrip dropList = this.uipMode.GetDropListForLayoutGeneration(items);
      dropList.Show(Cursor.Position);
      uipMode.StateReference.DropPoint = Control.MousePosition;
    }

    /// <summary>
    /// Starts a drag from the hit region and cleans up afterwards; returns false in every case.
    /// </summary>
    internal bool StartDrag(Point point, InstrRegionType region, InstrumentCore hitInstrument)
    {
      DragDropEffects dragDropEffect = DragDropEffects.None;
      switch (region)
      {
        case InstrRegionType.Instrument:
        case InstrRegionType.GroupInstrument:
          //drag and drop a group or a single instrument
          List<IDragDataProvider> dataProviderList = new List<IDragDataProvider>();
          InstrumentManager mic = uipMode.Container_Int;
          List<GroupInstrumentCore> draggedGroups =
            new List<GroupInstrumentCore>();
          // Null entries in the selection are skipped; each group is marked as layout-dragged so
          // it can be told apart during the drag.
          foreach (InstrumentCore instr in mic.Selection)
          {
            if (instr != null)
            {
              if (instr is GroupInstrumentCore group)
              {
                group.IsLayoutDragged = true;
                draggedGroups.Add(group);
              }
              dataProviderList.Add(instr);
            }
          }
          if (dataProviderList.Count > 0)
          {
            IContainerWindowPosition2 cwp2 = uipMode?.Container_Int?.ContainerWindow as IContainerWindowPosition2;
            if (cwp2 != null)
            {
              // The scroll offset at drag start is handed to the container drop target so it can
              // account for scrolling while the drag runs.
              if (this.ContainerDropTarget is ContainerDropTarget cdt)
              {
                cdt.ScrollOffsetStart = cwp2.ScrollManager.ScrollOffset;
              }
            }
            DragDataManager.DoDragDrop(GetControlForDragAndDrop(), dataProviderList.ToArray());
          }
          // The group flags, the container drag flag and the current target are cleared after the
          // drag call regardless of its outcome, followed by a mode reset.
          foreach (GroupInstrumentCore gi in draggedGroups)
          {
            gi.IsLayoutDragged = false;
          }
          draggedGroups.Clear();
          mic.DragStarted = false;
          this.CurrentDropTarget = null;

          uipMode?.Reset(true);
          break;
        // Dragging from a connection-variable area is allowed only when a process control exists
        // and permits it for the hit instrument.
        case InstrRegionType.ConnectionVariableBmp:
          if (hitInstrument != null)
          {
            IInstrumentationProcessControl processControl =
              uipMode.InstrumentationProcessControl;
            bool isAllowed = (processControl != null) &&
              processControl.IsInstrumentDragAllowed(hitInstrument);

            if (isAllowed == true)
            {
              IDragDataProvider[] dragDataProvider =
                hitInstrument.GetContextRelatedDragDataProvider(point);
              if (dragDataProvider != null)
              {
                if (dragDataProvider.Length > 0)
                {
                  DragDataManager.DoDragDrop(GetControlForDragAndDrop(), dragDataProvider);

                  // After the drag call the instrument still recorded as target gets its sensitive
                  // region disabled.
                  InstrumentCore dropTargetInstrument = CurrentDropTarget as InstrumentCore;
                  if (dropTargetInstrument != null)
                    dropTargetInstrument.SensitiveRegion.Enabled = false;
                }
              }
            }
            //When nothing has happened, there was no drop in a valid target.
            //Perhaps the drag started but was interrupted in this case the statemachine
            //needs to be reset.
            if (!uipMode.StateReference.ShowingContextMenu)
            {
              //After the DoDragDrop there is a current data object.
              this.currentDataObject = null;
              // Reset only when no context menu was opened by the drop; an open menu keeps the
              // state until it closes.
              uipMode.Reset(true);
            }
          }
          break;
      }
      // Notifies the used drag source of the drop effect only when a data container is still held
      // and no context menu is open, then drops the reference.
      if ((currentDataObject != null) && (uipMode != null) &&
         !(uipMode.StateReference.ShowingContextMenu))
      {
        ((ClipboardDataContainer)currentDataObject).UsedDragSource?.NotifyDropEffect(dragDropEffect);
        this.currentDataObject = null;
      }
      return false;
    }

    /// <summary>
    /// Must remove the same handlers from the same control that RegisterForEvents subscribed.
    /// </summary>
    internal void UnregisterFromEvents()
    {
      Control c = GetControlForDragAndDrop();
      c.DragDrop -= OnDragDrop;
      c.DragEnter -= OnDragEnter;
      c.DragLeave -= OnDragLeave;
      c.DragOver -= OnDragOver;
    }

    #endregion //Internals

    #region Implementations

    /// <summary>
    /// Closing the drop-on-instrument menu ends the pending drop: an instrument target gets its
    /// DragLeave and is forgotten, while the container target stays set.
    /// </summary>
    private void CmsDropOnInstrument_Closed(object sender,
      ToolStripDropDownClosedEventArgs e)
    {
      uipMode.StateReference.ShowingContextMenu = false;
      if ((CurrentDropTarget != null) &&
        (CurrentDropTarget != ContainerDropTarget))
      {
        CurrentDropTarget.OnDragLeave(EventArgs.Empty);
        CurrentDropTarget = null;
        this.currentDataObject = null;
      }
    }

    /// <summary>
    /// Only a close without an item click resets the mode and drops the cached variable infos;
    /// after a click both are left for the chosen item.
    /// </summary>
    private void ContextMenuDropList_Closed(object sender, ToolStripDropDownClosedEventArgs e)
    {
      if (e.CloseReason != ToolStripDropDownCloseReason.ItemClicked)
      {
        uipMode.Reset(true);
        ReleaseCurrentVariableInfos();
      }
      uipMode.StateReference.ShowingContextMenu = false;
    }

    /// <summary>
    /// A click on an item of the top-level menu keeps it open; menus that belong to an owner item
    /// close normally.
    /// </summary>
    private void ContextMenuDropList_Closing(object sender, ToolStripDropDownClosingEventArgs e)
    {
      ContextMenuStrip cms = sender as ContextMenuStrip;
      if ((e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) &&
        (cms.OwnerItem == null))
      {
        e.Cancel = true;
      }
    }

    /// <summary>
    /// True only when the data carries an instrument-selection reference or instrument-selector
    /// data; null arguments count as false.
    /// </summary>
    private bool IsDropTargetData(System.Windows.Forms.DragEventArgs e)
    {
      if (e != null)
      {
        if (e.Data != null)
        {
          if (!(e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference) ||
                 e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectorData)))
          {
            return false;
          }
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// False when the container window lacks position support. Example with a fixed content size of
    /// 800x600: (799,10) is inside, (800,10) is not, because Rectangle.Contains excludes the right
    /// and bottom edges.
    /// </summary>
    private bool IsInsideContentArea(Point p)
    {
      bool inside = false;
      IContainerWindowPosition2 cwp2 = uipMode.Container_Int.ContainerWindow as IContainerWindowPosition2;
      if (cwp2 != null)
      {
        IContentSizeManager csmgr = cwp2.ContentSizeManager;
        if ((csmgr == null) || (!csmgr.ContentSizeFixed))
        {
          //if no csmgr or no fixed ContnetSize, everything (inside of the container) is ok
          inside = true;
        }
        else
        {
          //Check, if the point to help region is inside of content size.
          Rectangle r = new Rectangle(Point.Empty, cwp2.ContentSize);
          if (r.Contains(p))
          {
            inside = true;
          }
        }
      }

      return inside;
    }

    /// <summary>
    /// Handles the drop: a right-button drop on an instrument opens a menu instead of dropping,
    /// otherwise the drop goes to the current target; the target always gets DragLeave at the end.
    /// </summary>
    private void OnDragDrop(object sender, System.Windows.Forms.DragEventArgs e)
    {
      // Cached variable infos from the drag are discarded before the drop is handled.
      ReleaseCurrentVariableInfos();
      Point p = new Point(e.X, e.Y);
      uipMode.ScreenToClient(ref p);

      bool validTarget = true;
      // With the right button down and a non-container target, the drop turns into a context menu
      // and is not delivered to the target.
      if ((CurrentDropTarget != ContainerDropTarget) &&
        uipMode.StateReference.RBDown)
      {
        ContextMenuStrip cms = new ContextMenuStrip();
        InstrumentCore ic = CurrentDropTarget as InstrumentCore;
        // When the target is an assignment wrapper, the instrument beneath the point is hit-tested
        // again so its own drag-drop menu can be offered.
        if ((ic == null) && (CurrentDropTarget is ConnectionAssignmentManager))
        {
          InstrumentCore hit;
          InstrRegionType rt;
          //Item dropped above instrument with active ICA
          hit = uipMode.QueryHitPointEx(Point.Add(p, new Size(uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset)), out rt) as InstrumentCore; // client point + scroll = layout point
          
          if (hit != null &&  !IsDropTargetData(e) &&
          ConnectionAssignmentManager.IsAssignmentPossible(hit))
          {
            ic = hit;
          }
        }
        if (ic != null)
        {
          ContextMenuStrip cmsDragDrop = ic.GetContextMenuDragDrop(p, e);
          if (cmsDragDrop.Items.Count > 0)
          {
            // Always takes index 0 because adding a ToolStripItem to another strip removes it from
            // its old owner, so the source collection shrinks on each pass.
            for (int i = cmsDragDrop.Items.Count - 1; i >= 0; i--)
            {
              cms.Items.Add(cmsDragDrop.Items[0]);
            }
            cms.Items.Add(new ToolStripSeparator());
          }
          ContextMenuStrip cmsDropOnInstr =
            new ContextMenuDropOnInstrument(uipMode);
          cms.Items.AddRange(cmsDropOnInstr.Items);

          uipMode.StateReference.ShowingContextMenu = true;
          // The menu is shown at the screen position of the drop, and the effect is set to None so
          // the source sees no completed drop.
          cms.Show(new Point(e.X, e.Y));
          cms.Closed += CmsDropOnInstrument_Closed;
          e.Effect = DragDropEffects.None;
        }

        // Even when no instrument menu was built, a right-button drop on a non-container target is
        // not delivered and the mode is reset.
        validTarget = false;
        uipMode.Reset(true);
      }


      // The target instrument is selected before the drop, through the process control when one
      // exists.
      InstrumentCore dropTargetInstrument = CurrentDropTarget as InstrumentCore;
      if (dropTargetInstrument != null)
        if (!dropTargetInstrument.IsSelected())
        {
          if (uipMode.InstrumentationProcessControl != null)
          {
            uipMode.QueryAndSelectInstrument(dropTargetInstrument, false, false,
              InstrRegionType.ControlBmpRange, MouseButtons.None, false);
          }
          else
          {
            dropTargetInstrument.Select(false);
          }
        }

      if (validTarget)
      {
        //Delegate the drop to the current drop target. Then, implicitely everything is done, like decision of 
        //DropEffect, when the connecting was ok or not...
        if (this.CurrentDropTarget != null)
        {
          // The target decides the drop effect itself and carries out the drop.
          this.CurrentDropTarget.OnDragDrop(e);

          IClipboardDataContainer dataContainer = e.Data as IClipboardDataContainer;
          if (dataContainer != null)
          {
            // When the data was dragged in from a different container, the target instrument's
            // sensitive region is switched off after the drop.
            if (dataContainer.DraggingStartContainer != this.uipMode.Container_Int)
            {
              // second Drag Test
              InstrumentCore ic = CurrentDropTarget as InstrumentCore;
              if (ic != null)
              {
                ISensitiveRegion sr = ic.SensitiveRegion;
                if (sr != null)
                {
                  if (sr.Enabled)
                    ic.SensitiveRegion.Enabled = false;
                }
              }
            }
          }
        }
      }

      //To do something, when dropping the element inside the content
      //of the container, but outside of an instrument - we need always a dropTarget
      //So it is intercepted before that the manager sends an empty dropTarget
      if (!uipMode.StateReference.DragStarted)
      {
        //Early dropping - before mic.DragStarted is set to true - 
        //So the drag with the instrumentselector was successful.
        uipMode.StateReference.DraggingInsideContainer = false;
      }

      //Forget the old TargetDropInstrument and send DragLeave after drop has occured
      if (this.CurrentDropTarget != null)
      {
        // Sent even after a successful drop so every DragEnter is matched by a DragLeave.
        this.CurrentDropTarget.OnDragLeave(e);
        this.CurrentDropTarget = null;
      }
    }

    /// <summary>
    /// Picks the first target on entry; nothing is accepted unless full features are on and the
    /// point lies in the content area.
    /// </summary>
    private void OnDragEnter(object sender, System.Windows.Forms.DragEventArgs e)
    {
      // Only DragEnter of TargetDropBase objects are processed, because other objects don't
      // implement this functionality.

      e.Effect = DragDropEffects.None;

      if (VisualizationFeatures.Full)
      {
        Point p = new Point(e.X, e.Y);
        uipMode.ScreenToClient(ref p);

        if (IsInsideContentArea(p))
        {
          e.Effect = DragDropEffects.None;

          uipMode.StateReference.DraggingInsideContainer = true;

          // Hit-tests at the entry point; the result may be an instrument, an assignment wrapper
          // or the container target.
          IDropTarget currentValidTarget = DetermineDropTarget(p, e);

          IInstrumentationProcessControl operationProcessControl =
            uipMode.InstrumentationProcessControl;
          // An assignment wrapper is never set as target on entry; it falls to the container
          // branch below.
          if ((operationProcessControl != null) &&
            (operationProcessControl.IsDropAllowed(ref e, currentValidTarget)) &&
            !(currentValidTarget is ConnectionAssignmentManager))
          {
            CurrentDropTarget = currentValidTarget;
            CurrentDropTarget.OnDragEnter(e);
            //start a new target only if the current target is not the container (i.e. it is an Instrument)
            if ((CurrentDropTarget != ContainerDropTarget) &&
              ((e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference) == true &&
                   e.Data.GetDataPresent(ClipboardDataFormats.VariableDescription) == false &&
                   e.Data.GetDataPresent(ClipboardDataFormats.MeasurementVariableDescription) == false &&
                   e.Effect == DragDropEffects.None) ||
                   (e.Data.GetDataPresent(ClipboardDataFormats.LibraryElementData) &&
                   e.Data.GetDataPresent(ClipboardDataFormats.VariableDescription) == false &&
                   e.Data.GetDataPresent(ClipboardDataFormats.MeasurementVariableDescription) == false &&
                   e.Effect == DragDropEffects.None) ||
                   (e.Effect != DragDropEffects.None)))
            {
              //last chance to give effect to a InstrumentSelectionReference-InstrumentSelectorData
              //or LibraryelementData-InstrumentSelectorData
              StartNewDropTarget(e, ContainerDropTarget);
            }
          }
          else if ((currentValidTarget != ContainerDropTarget) && operationProcessControl != null)
          {
            // With the process control's consent the container becomes the target; the same data
            // test then decides whether it is entered through StartNewDropTarget.
            if (operationProcessControl.IsDropAllowed
              (ref e, ContainerDropTarget))
            {
              CurrentDropTarget = ContainerDropTarget;
              if ((e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference) == true &&
                   e.Data.GetDataPresent(ClipboardDataFormats.VariableDescription) == false &&
                   e.Data.GetDataPresent(ClipboardDataFormats.MeasurementVariableDescription) == false &&
                   e.Effect == DragDropEffects.None) ||
                   (e.Data.GetDataPresent(ClipboardDataFormats.LibraryElementData) &&
                   e.Data.GetDataPresent(ClipboardDataFormats.VariableDescription) == false &&
                   e.Data.GetDataPresent(ClipboardDataFormats.MeasurementVariableDescription) == false &&
                   e.Effect == DragDropEffects.None) ||
                   (e.Effect != DragDropEffects.None))
              {
                //last chance to give effect to a InstrumentSelectionReference-InstrumentSelectorData
                //or LibraryelementData-InstrumentSelectorData
                StartNewDropTarget(e, ContainerDropTarget);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Forwards the leave to the current target, stops auto-scrolling and resets the mode unless a
    /// drag started inside this container is still running.
    /// </summary>
    private void OnDragLeave(object sender, System.EventArgs e)
    {
      if (CurrentDropTarget != null)
      {
        // just routing
        CurrentDropTarget.OnDragLeave(e);
        CurrentDropTarget = null;
      }

      uipMode.StateReference.DraggingInsideContainer = false;

      uipMode.KillScrollingTimer();

      if (!uipMode.StateReference.DragStarted)
      {
        uipMode.Reset(true);
      }

    }

    /// <summary>
    /// Called repeatedly while dragging: scrolls the view, tracks the mouse button, switches
    /// targets when the hit changes and forwards DragOver.
    /// </summary>
    private void OnDragOver(object sender, System.Windows.Forms.DragEventArgs e)
    {
      e.Effect = DragDropEffects.None;

      if (VisualizationFeatures.Full)
      {
        Point p = new Point(e.X, e.Y);
        uipMode.ScreenToClient(ref p);
        if (IsInsideContentArea(p))
        {
          // Scrolling is updated before the hit test, so the target is determined at the current
          // scroll offset.
          uipMode.UpdateScrollOffset(p, true);

          // Bit 0x02 of KeyState is the right mouse button and 0x01 the left; right wins when both
          // are held, and the flags stay unchanged when neither is set.
          if ((e.KeyState & 0x02) == 2)
          {
            uipMode.StateReference.RBDown = true;
            uipMode.StateReference.LBDown = false;
          }
          else
            if ((e.KeyState & 0x01) == 1)
          {
            uipMode.StateReference.LBDown = true;
            uipMode.StateReference.RBDown = false;
          }

          IDropTarget dropTargetFound = DetermineDropTarget(p, e);
          // Target switching only happens when the hit target differs from the current one or no
          // target is set yet.
          if ((dropTargetFound != null && !dropTargetFound.Equals(CurrentDropTarget)) || CurrentDropTarget == null)
          {
            e.Effect = DragDropEffects.Scroll | DragDropEffects.Copy | DragDropEffects.Move;

            IInstrumentationProcessControl operationProcessControl =
              uipMode.InstrumentationProcessControl;
            // StartNewDropTarget also runs when the process control's check left the effect at
            // None; without a process control the effect stays nonzero and the fallback below is
            // used.
            if ((operationProcessControl != null &&
              operationProcessControl.IsDropAllowed(ref e, dropTargetFound)) || e.Effect == DragDropEffects.None)
            {
              StartNewDropTarget(e, dropTargetFound);
            }
            else
            {
              if (dropTargetFound is InstrumentCore hitInstrument)
              {
                // A hit instrument that refuses the drop may hand it to its drop parent, if that
                // parent is not already the target and accepts the data.
                InstrumentCore parent = hitInstrument.InstrumentDropParent;
                if (parent != null)
                {
                  if ((CurrentDropTarget != parent) && parent.IsDropAllowed(e.Data))
                  {
                    dropTargetFound = parent;
                    StartNewDropTarget(e, dropTargetFound);
                  }
                  else if (CurrentDropTarget != parent)
                  {
                    e.Effect = DragDropEffects.None;
                  }
                }
                else
                {
                  e.Effect = DragDropEffects.None;
                }
              }
              else
              {
                e.Effect = DragDropEffects.None;
              }
            }
          }

          bool callDropTargetObjects = true;
          // With no current target, the found one is only entered and given DragOver if the
          // process control allows the drop.
          if ((CurrentDropTarget == null) && (dropTargetFound != null))
          {
            // event-handler of current drop target cannot received 
            // call of onDragOver method, so try to route to the right one
            callDropTargetObjects = false;
            IInstrumentationProcessControl operationProcessControl =
              uipMode.InstrumentationProcessControl;
            if ((operationProcessControl != null) && (operationProcessControl.IsDropAllowed(ref e, dropTargetFound)))
            {
              callDropTargetObjects = true;
              CurrentDropTarget = dropTargetFound;
              CurrentDropTarget.OnDragEnter(e);
            }
          }

          if (callDropTargetObjects)
          {
            if (CurrentDropTarget != null)
            {
              CurrentDropTarget.OnDragOver(e);
            }
            //start a new target only if an InstrumentSelectionData instrument is dragged onto the UI
            //and the current target is not the container (i.e. it is an Instrument)
            //and the drop is not allowed through the current target
            if ((CurrentDropTarget != ContainerDropTarget) &&
              (e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference) == true) &&
              (e.Effect == DragDropEffects.None))
            {
              //last chance to give effect to a DragOver
              StartNewDropTarget(e, ContainerDropTarget);
            }
          }
        }
        else
        {
          // Outside the content area the drag image is hidden.
          IDragImage di = this.DragImage;
          if (di != null)
          {
            if (di.Enabled)
              this.DragImage.Enabled = false;
          }
        }
      }
    }

    /// <summary>
    /// Ends the old target with DragLeave before entering the new one; a null target means the
    /// container target.
    /// </summary>
    private void StartNewDropTarget(System.Windows.Forms.DragEventArgs e, IDropTarget dt)
    {
      if (CurrentDropTarget != null)
      {
        CurrentDropTarget.OnDragLeave(e);
      }
      if (dt == null)
      {
        dt = ContainerDropTarget;
      }
      this.CurrentDropTarget = dt;
      CurrentDropTarget.OnDragEnter(e);
    }

    private void tsmContextMenuDrop_Click(object sender, EventArgs e)
    {
      // "Don't show again" turns the stored preference off, "Always" sets it to its check mark,
      // which CheckOnClick has already flipped.
      if (sender is ToolStripMenuItem item)
      {
        uipMode.InstrumentSelector.ShowDefaultDropList =
          item.Checked && item.Text == UipBase.Properties.Resources.TOOLSTRIP_SHOW_DROPLIST_ALWAYS;
      }
    }

    #endregion //Implementations
  }
}
