/*
 * Builds the right-click menu for an instrument in the layout editor and wires its items to
 * editing actions. The constructor first creates the items in InitializeComponent, then enables,
 * disables or removes each one. Those decisions use the clicked instrument, the current selection,
 * variables on the clipboard and the permissions from the mode's process control. Click handlers
 * act either on the whole selection or on the clicked instrument, through the clipboard helpers,
 * the mode and each instrument's connection object. Adding and deleting variables are wrapped in
 * start/end notifications of a connection-modification service when one is available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torneTec.Common;
using torneTec.Common.Automation.Events;
using torneTec.Common.ConnectionDataProvider;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.VisuVarTypes;

namespace torneTec.Visualization.Layouter._internal
{
  internal sealed class ContextMenuInstrument : ContextMenuStrip
  {
    /// <summary>
    /// The instrument under the cursor when the menu opened; variable permissions and paste target
    /// are checked against it, not against each selected instrument.
    /// </summary>
    private readonly InstrumentCore hitInstrument;
    /// <summary>
    /// The editor mode that supplies the selection, container, process control and the drop-down
    /// menus for "change to" and "copy to".
    /// </summary>
    private readonly ModeBase uipMode;

    private ToolStripMenuItem menuItemAddVariables;
    private ToolStripMenuItem menuItemChangeTo;
    private ToolStripMenuItem menuItemCopy;
    private ToolStripMenuItem menuItemCopyToInstrument;
    private ToolStripMenuItem menuItemCopyVariables;
    private ToolStripMenuItem menuItemCreateConnectionAssignmentGroup;
    private ToolStripMenuItem menuItemCut;
    private ToolStripMenuItem menuItemCutVariables;
    private ToolStripMenuItem menuItemDelete;
    private ToolStripMenuItem menuItemEvents;
    private ToolStripMenuItem menuItemInstruments;
    private ToolStripMenuItem menuItemInstrumentScript;
    private ToolStripMenuItem menuItemPasteVariables;
    private ToolStripMenuItem menuItemSelectInVarBrowser;
    private ToolStripMenuItem menuItemVariablesDelete;
    private ToolStripSeparator toolStripSeparatorScriptAndEvents;

    public ContextMenuInstrument(ModeBase uipMode, InstrumentCore hitInstrument)
    {
      // Must be assigned before InitializeComponent, because ShowAddVariable reads the mode's
      // selection to decide whether the Add item goes into the Variables submenu.
      this.uipMode = uipMode;

      //
      // Required designer support
      //
      InitializeComponent();

      this.hitInstrument = hitInstrument;

      menuItemCut.Click += Cut_Click;
      menuItemCopy.Click += Copy_Click;
      menuItemDelete.Click += Delete_Click;

      // These items start disabled and are switched on below only when the checks pass.
      menuItemChangeTo.Enabled = false;
      menuItemCopyToInstrument.Enabled = false;

      menuItemVariablesDelete.Click += VariablesDelete_Click;
      menuItemVariablesDelete.Enabled = false;

      menuItemCopyVariables.Enabled = false;
      menuItemCopyVariables.Click += CopyVariables_Click;

      menuItemAddVariables.Enabled = false;
      // Oemplus is the main-keyboard plus key, so the shown text is set by hand to read "Ctrl++".
      menuItemAddVariables.ShortcutKeys = Keys.Control | Keys.Oemplus;
      menuItemAddVariables.ShortcutKeyDisplayString = "Ctrl++";
      menuItemAddVariables.Click += VariablesAdd_Click;

      menuItemCutVariables.Enabled = false;
      menuItemCutVariables.Click += CutVariables_Click;

      menuItemSelectInVarBrowser.Enabled = false;
      menuItemSelectInVarBrowser.Click += SelectInVarBrowser_Click;

      menuItemPasteVariables.Enabled = false;
      menuItemPasteVariables.Click += PasteVariables_Click;

      IInstrumentationProcessControl processControl =
        uipMode.InstrumentationProcessControl;

      // Paste is considered only when the clicked instrument has attributes and the clipboard
      // holds variable infos.
      if (hitInstrument?.InstrumentAttributes != null)
      {
        IVaVariableInfos varInfos = VariableHelpers.GetVarInfosFromClipboard();

        if (varInfos != null)
        {
          // One variable is always a candidate; several are only when MaxConnections is -1. For
          // example, three clipboard variables on an instrument with MaxConnections 2 leave Paste
          // disabled.
          if ((varInfos.Count == 1) ||
            (this.hitInstrument.InstrumentAttributes.MaxConnections == -1 &&
            varInfos.Count > 1))
          {
            if (processControl != null &&
              processControl.IsVariablePasteAllowed(hitInstrument))
            {
              IConnectionObject connectionObject =
                (hitInstrument as IConnectableInstrument)?.ConnectionObject;

              if (connectionObject != null)
              {
                // The connection object makes the final call on whether the clipboard variables
                // can serve as its main variable.
                menuItemPasteVariables.Enabled =
                  connectionObject.VariablesAreSupportedAsMainVariable(varInfos);
              }
            }
          }
        }
      }

      // When the clicked instrument itself may not be deleted, Cut and Delete stay enabled only if
      // it is selected or its parent may be deleted, and DeleteParentInstead also returns true.
      if (processControl != null && !processControl.IsDeleteAllowed(this.hitInstrument))
      {
        if (!this.hitInstrument.IsSelected() &&
          !processControl.IsDeleteAllowed(this.hitInstrument.Parent))
        {
          menuItemCut.Enabled = false;
          menuItemDelete.Enabled = false;
        }
        else
        {
          if (!processControl.DeleteParentInstead(this.hitInstrument))
          {
            menuItemCut.Enabled = false;
            menuItemDelete.Enabled = false;
          }
        }
      }

      // Snapshot of the current selection; it feeds both the variable lookup and the permission
      // loop below.
      List<InstrumentCore> selectedInstruments = new List<InstrumentCore>();
      selectedInstruments.AddRange(this.uipMode.Container_Int.Selection.ToArray());

      // The "copy to" and "change to" submenus need the full feature set, an unlocked mode and at
      // least one selected instrument with variables.
      if (VisualizationFeatures.Full)
      {
        List<KeyValuePair<InstrumentCore, IVaVariableInfos>> varInfosByInstrument =
          VariableHelpers.GetVariablesForInstruments(selectedInstruments.ToArray(), false, true);

        if (varInfosByInstrument.Count > 0 && !(this.uipMode is ILockedMode))
        {
          if (varInfosByInstrument.Count > 0)
          {
            InstrumentCore[] instrumentsWithVariables = varInfosByInstrument.ToArray().Select(i =>
            {
              return i.Key;
            }).ToArray();

            // we need a complete new context menu
            // so it does not contain the instrument where we copy TO and FROM
            ContextMenuStrip copyToContextMenu =
              this.uipMode.GetDropListCopyToInstrument(instrumentsWithVariables);

            if (copyToContextMenu != null && copyToContextMenu.Items.Count > 0)
            {
              // The item takes the drop-down's Enabled state and gets it as its submenu only when
              // that menu has entries; otherwise it stays disabled.
              menuItemCopyToInstrument.Enabled = copyToContextMenu.Enabled;
              menuItemCopyToInstrument.DropDown = copyToContextMenu;
            }

            // "Change to" is offered only for top-level instruments that are not groups, so nested
            // children and group instruments are filtered out.
            instrumentsWithVariables = instrumentsWithVariables.Where(i => i.Parent == null && !(i is IGroupInstrumentCore)).ToArray();

            ContextMenuStrip contextMenu = uipMode.GetContextMenuDropListChangeTo(instrumentsWithVariables);
            if (contextMenu != null && contextMenu.Items.Count > 0)
            {
              menuItemChangeTo.Enabled = contextMenu.Enabled;
              menuItemChangeTo.DropDown = contextMenu;
            }
          }
        }
      }

      IConnectableInstrument connectableInstrument =
      this.hitInstrument as IConnectableInstrument;

      // Selecting in the variable browser needs a selected variable on the clicked instrument, and
      // its first one must not be a recorded variable.
      if (connectableInstrument?.ConnectionObject != null)
      {
        if (connectableInstrument.ConnectionObject.SelectedVariables.Count > 0)
        {
          if (!(connectableInstrument.ConnectionObject.SelectedVariables.Item(0)
            is IVaRecordedVariableInfo))
          {
            menuItemSelectInVarBrowser.Enabled = true;
          }
        }
      }

      // Each permission below is asked for the clicked instrument, while the loop only checks
      // whether some selected connectable instrument has selected variables.
      foreach (InstrumentCore instrument in selectedInstruments)
      {
        if (instrument is IConnectableInstrument connectable)
        {
          if (connectable.ConnectionObject != null)
          {
            IVaVariableInfos varInfos = connectable.ConnectionObject.SelectedVariables;
            if (varInfos != null && varInfos.Count > 0)
            {
              if (connectable.ConnectionObject != null)
              {
                if (processControl != null &&
                  processControl.IsVariableDeleteAllowed(hitInstrument))
                {
                  // Delete needs variable-delete permission; Cut needs both delete and copy
                  // permission.
                  menuItemVariablesDelete.Enabled = true;
                  if (processControl.IsVariableCopyAllowed(hitInstrument))
                  {
                    menuItemCutVariables.Enabled = true;
                  }
                }
              }

              if (processControl != null && processControl.IsVariableCopyAllowed(hitInstrument))
              {
                menuItemCopyVariables.Enabled = true;
              }

              if (processControl != null && processControl.IsVariablePasteAllowed(hitInstrument))
              {
                menuItemAddVariables.Enabled = true;
              }

              if (menuItemVariablesDelete.Enabled)
              {
                // Every check uses the clicked instrument, so later instruments cannot change the
                // outcome once Delete is enabled.
                break; // we have everything, we do not need to read more
              }
            }
            else
            {
              // An instrument with a connection but no selected variables can still enable Add,
              // given paste permission.
              if (processControl != null &&
                processControl.IsVariablePasteAllowed(hitInstrument))
              {
                menuItemAddVariables.Enabled = true;
              }
            }
          }
        }
      }

      // Events and Script refer to one instrument, so with any other selection count both items
      // and their separator are removed.
      if (uipMode != null && uipMode.Container != null &&
        this.uipMode.Container_Int.Selection.Count == 1)
      {
        IEventSourceConfiguration eventConfig =
          ModeBase.GetComponent<IEventSourceConfiguration>(true, this.uipMode.Container_Int.Client);

        if (eventConfig != null)
        {
          menuItemEvents.Click += Events_Click;
        }
        else
        {
          // Without an event-source configuration component the Events item is removed instead of
          // being left without a handler.
          Items.Remove(menuItemEvents);
        }

        menuItemInstrumentScript.Click += InstrumentScript_Click;
      }
      else
      {
        Items.Remove(menuItemEvents);
        Items.Remove(menuItemInstrumentScript);
        Items.Remove(toolStripSeparatorScriptAndEvents);
      }

      if (IsConnectionAssignmentGroupingPossible)
      {
        menuItemCreateConnectionAssignmentGroup.Click += ConfigureConnectionAssignmentGroup_Click;
      }
      else
      {
        // The grouping item lives in the Variables submenu, so it is removed from there rather
        // than from the top-level items.
        MenuItemVariables.DropDownItems.Remove(menuItemCreateConnectionAssignmentGroup);
      }
    }

    /// <summary>
    /// Exposed so callers can reach the Variables submenu; it is assigned in InitializeComponent.
    /// </summary>
    public ToolStripMenuItem MenuItemVariables { get; private set; }
    /// <summary>
    /// False when there is no selection or the mode is locked; otherwise the connection assignment
    /// manager decides from the selection.
    /// </summary>
    private bool IsConnectionAssignmentGroupingPossible
    {
      get
      {
        bool canCreateConnectionAssignmentGroup = false;

        ISelectionList selection = uipMode?.Container_Int?.Selection;

        if (selection != null)
        {
          if (!(uipMode is ILockedMode))
          {
            canCreateConnectionAssignmentGroup =
              ConnectionAssignmentManager.IsConfigureConnectionAssignmentGroupPossible(selection);
          }
        }

        return canCreateConnectionAssignmentGroup;
      }
    }

    /// <summary>
    /// Creates all items, fills the Instruments and Variables submenus and applies texts from
    /// resources. The Add item joins the Variables submenu only when ShowAddVariable returns true.
    /// Top-level order is Instruments, Variables, separator, Script, Events.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources =
        new global::System.ComponentModel.ComponentResourceManager(
        typeof(torneTec.Visualization.Layouter._internal.ContextMenuInstrument));

      this.menuItemInstruments =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemCut =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemCopy =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemDelete =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemChangeTo =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.MenuItemVariables =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemAddVariables =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemCutVariables =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemCopyVariables =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemPasteVariables =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemVariablesDelete =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemSelectInVarBrowser =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemCopyToInstrument =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemCreateConnectionAssignmentGroup =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.menuItemEvents =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparatorScriptAndEvents =
        new global::System.Windows.Forms.ToolStripSeparator();
      this.menuItemInstrumentScript =
        new global::System.Windows.Forms.ToolStripMenuItem();
      this.SuspendLayout();

      this.menuItemInstruments.DropDownItems.AddRange(
        new global::System.Windows.Forms.ToolStripItem[]
        {
          this.menuItemCut,
          this.menuItemCopy,
          this.menuItemDelete,
        });

      this.menuItemInstruments.Name = "toolStripMenuItemInstruments";
      resources.ApplyResources(this.menuItemInstruments, "toolStripMenuItemInstruments");

      resources.ApplyResources(this.menuItemCut, "toolStripMenuItemCut");
      this.menuItemCut.Name = "toolStripMenuItemCut";
      resources.ApplyResources(this.menuItemCopy, "toolStripMenuItemCopy");
      this.menuItemCopy.Name = "toolStripMenuItemCopy";
      resources.ApplyResources(this.menuItemDelete, "toolStripMenuItemDelete");
      this.menuItemDelete.Name = "toolStripMenuItemDelete";
      this.menuItemChangeTo.Name = "toolStripMenuItemChangeTo";
      resources.ApplyResources(this.menuItemChangeTo, "toolStripMenuItemChangeTo");

      if (ShowAddVariable())
      {
        this.MenuItemVariables.DropDownItems.AddRange(
          new global::System.Windows.Forms.ToolStripItem[]
          {
            this.menuItemAddVariables,
            this.menuItemCutVariables,
            this.menuItemCopyVariables,
            this.menuItemPasteVariables,
            this.menuItemVariablesDelete,
            this.menuItemSelectInVarBrowser,
            this.menuItemChangeTo,
            this.menuItemCopyToInstrument,
            this.menuItemCreateConnectionAssignmentGroup,
          });

        this.MenuItemVariables.Name = "MenuItemVariables";
        resources.ApplyResources(this.MenuItemVariables, "toolStripMenuItemVariables");
      }
      else
      {
        this.MenuItemVariables.DropDownItems.AddRange(
          new global::System.Windows.Forms.ToolStripItem[]
          {
            this.menuItemCutVariables,
            this.menuItemCopyVariables,
            this.menuItemPasteVariables,
            this.menuItemVariablesDelete,
            this.menuItemSelectInVarBrowser,
            this.menuItemChangeTo,
            this.menuItemCopyToInstrument,
            this.menuItemCreateConnectionAssignmentGroup,
          });

        this.MenuItemVariables.Name = "MenuItemVariables";
        resources.ApplyResources(this.MenuItemVariables, "toolStripMenuItemVariables");
      }

      resources.ApplyResources(this.menuItemAddVariables, "toolStripMenuItemAddVariables");
      this.menuItemAddVariables.Name = "toolStripMenuItemAddVariables";
      resources.ApplyResources(this.menuItemCutVariables, "toolStripMenuItemCutVariables");
      this.menuItemCutVariables.Name = "toolStripMenuItemCutVariables";
      resources.ApplyResources(this.menuItemCopyVariables, "toolStripMenuItemCopyVariables");
      this.menuItemCopyVariables.Name = "toolStripMenuItemCopyVariables";
      resources.ApplyResources(this.menuItemPasteVariables, "toolStripMenuItemPasteVariables");
      this.menuItemPasteVariables.Name = "toolStripMenuItemPasteVariables";
      resources.ApplyResources(this.menuItemVariablesDelete,
        "toolStripMenuItemVariablesDelete");
      this.menuItemVariablesDelete.Name = "toolStripMenuItemVariablesDelete";
      this.menuItemSelectInVarBrowser.Name = "toolStripMenuItemSelectInVarBrowser";
      resources.ApplyResources(this.menuItemSelectInVarBrowser,
        "toolStripMenuItemSelectInVarBrowser");
      this.menuItemCopyToInstrument.Name = "toolStripMenuItemCopyToInstrument";
      resources.ApplyResources(this.menuItemCopyToInstrument,
         "toolStripMenuItemCopyToInstrument");

      resources.ApplyResources(this.menuItemCreateConnectionAssignmentGroup,
        "toolStripMenuItemCreateConnectionAssignmentGroup");
      this.menuItemCreateConnectionAssignmentGroup.Name =
        "toolStripMenuItemCreateConnectionAssignmentGroup";

      resources.ApplyResources(this.menuItemEvents, "toolStripMenuItemEvents");
      this.menuItemEvents.Name = "toolStripMenuItemEvents";
      this.toolStripSeparatorScriptAndEvents.Name = "toolStripSeparatorScriptAndEvents";
      resources.ApplyResources(this.toolStripSeparatorScriptAndEvents, "toolStripSeparatorScriptAndEvents");
      resources.ApplyResources(this.menuItemInstrumentScript, "toolStripMenuItemInstrumentScript");
      this.menuItemInstrumentScript.Name = "toolStripMenuItemInstrumentScript";

      this.Items.AddRange(new global::System.Windows.Forms.ToolStripItem[]
      {
        this.menuItemInstruments,
        this.MenuItemVariables,
        this.toolStripSeparatorScriptAndEvents,
        this.menuItemInstrumentScript,
        this.menuItemEvents,
       });

      resources.ApplyResources(this, "$this");
      this.ResumeLayout(false);
    }

    /// <summary>
    /// True only for a non-empty selection in which every item has AddVariableEnabled set; a
    /// missing or empty selection gives false.
    /// </summary>
    private bool ShowAddVariable()
    {
      ISelectionList selection = uipMode?.Container_Int?.Selection;

      if (selection != null && selection.Count > 0)
      {
        for (int i = 0;
        i < uipMode.Container_Int.Selection.Count;
        i++)
        {
          if (!uipMode.Container_Int.Selection.GetItem(i).AddVariableEnabled)
          {
            return false;
          }
        }

        return true;
      }

      return false;
    }

    private void ConfigureConnectionAssignmentGroup_Click(object sender, EventArgs e)
    {
      // Checked again at click time, so the selection or lock state may have changed since the
      // menu was built.
      if (IsConnectionAssignmentGroupingPossible)
      {
        ISelectionList selection = uipMode?.Container_Int?.Selection;

        if (selection != null)
        {
          ConnectionAssignmentManager.ConfigureConnectionAssignmentGroup(selection);
        }
      }
    }

    private void Copy_Click(object sender, EventArgs e)
    {
      ClipboardDataHelper.AddInstrumentSelectionToClipboard(uipMode);
    }

    private void CopyVariables_Click(object sender, EventArgs e)
    {
      ClipboardDataHelper.AddVariablesToClipboard(uipMode);
    }

    private void Cut_Click(object sender, EventArgs e)
    {
      // Copy runs first so the selection reaches the clipboard before Delete removes it.
      Copy_Click(sender, e);
      Delete_Click(sender, e);
    }

    private void CutVariables_Click(object sender, EventArgs e)
    {
      // Same order as Cut: variables are copied before they are disconnected.
      CopyVariables_Click(sender, e);
      VariablesDelete_Click(sender, e);
    }

    private void Delete_Click(object sender, EventArgs e)
    {
      // Removes every selected instrument, not only the one that was clicked.
      uipMode.RemoveAllSelectedInstruments();
    }

    private void Events_Click(object sender, EventArgs e)
    {
      if (uipMode?.Container != null &&
        uipMode.Container_Int.Selection.Count == 1)
      {
        IEventSourceConfiguration eventConfig =
          ModeBase.GetComponent<IEventSourceConfiguration>(true, uipMode.Container_Int.Client);

        // The configuration component is looked up again, and the selected item goes through an
        // as-cast, so a non-event-source item is passed as null.
        eventConfig?.ConfigureEventSource(
          uipMode.Container_Int.Selection.GetItem(0) as IEventSourceInformation);
      }
    }

    private void InstrumentScript_Click(object sender, EventArgs e)
    {
      if (hitInstrument != null)
      {
        // The script is created on first use; if it is still null afterwards, no editor opens.
        if (hitInstrument.InstrumentScript == null)
        {
          hitInstrument.InitializeInstrumentScript(true, false);
        }

        hitInstrument.InstrumentScript?.ShowEditor();
      }
    }

    private void PasteVariables_Click(object sender, EventArgs e)
    {
      if (hitInstrument != null)
      {
        // The clipboard is read again at click time, and the variables go only to the clicked
        // instrument's connection.
        IVaVariableInfos varInfos = VariableHelpers.GetVarInfosFromClipboard();

        if (varInfos != null)
        {
          IConnectableInstrument connectableInstrument =
            hitInstrument as IConnectableInstrument;

          if (connectableInstrument != null)
          {
            connectableInstrument.ConnectionObject?.ConnectWithVariables(varInfos);
          }
        }
      }
    }

    private void SelectInVarBrowser_Click(object sender, EventArgs e)
    {
      // Copies the selection into a list for SelectInVarBrowser and clears the list once that call
      // returns.
      List<InstrumentCore> selectedInstruments = new List<InstrumentCore>();
      foreach (InstrumentCore instrument in uipMode.Container_Int.Selection)
      {
        selectedInstruments.Add(instrument);
      }

      uipMode.SelectInVarBrowser(selectedInstruments, true);

      selectedInstruments.Clear();
    }

    /// <summary>
    /// The filter starts from the main-variable characteristics of the first selected instrument,
    /// or its general characteristics when that list is missing or empty. It is then intersected with each
    /// other selected instrument's characteristics. For example, {A,B,C} and {B,C,D} leave {B,C}.
    /// </summary>
    private void VariablesAdd_Click(object sender, EventArgs e)
    {
      ISelectionList selection = uipMode?.Container_Int?.Selection;

      if (selection != null && selection.Count > 0)
      {
        IInstrumentCore firstInstrument = selection.GetItem(0);

        InstrumentAttributes instrumentAttributes =
          firstInstrument.InstrumentAttributes as InstrumentAttributes;
        if (instrumentAttributes != null)
        {
          // Starts from the first instrument's multi-connection flag and stays true only while
          // every other selected instrument with attributes has MaxConnections -1; the dialog
          // receives its negation.
          bool multiselection = firstInstrument.AddVariableMultiConnections;

          List<VaVariableCharacteristicsConstants> filter =
           instrumentAttributes.SupportedMainVariable?.VariableCharacteristics?.ToList();

          if (filter == null || filter.Count == 0)
          {
            filter = instrumentAttributes.SupportedVariableCharacteristics?.VariableCharacteristics?.ToList();
          }

          if (filter != null)
          {
            for (int i = 1; i < uipMode.Container_Int.Selection.Count; i++)
            {
              InstrumentAttributes insAtt =
                uipMode.Container_Int.Selection.GetItem(i).InstrumentAttributes as InstrumentAttributes;

              if (insAtt != null)
              {
                List<VaVariableCharacteristicsConstants> supFilter =
                  insAtt.SupportedVariableCharacteristics?.VariableCharacteristics?.ToList();

                multiselection = multiselection && insAtt.MaxConnections == -1;

                // A missing characteristics list on another instrument leaves the filter
                // unchanged.
                if (supFilter != null)
                {
                  filter = filter.Intersect(supFilter).ToList();
                }
              }
              else
              {
                // A selected item without InstrumentAttributes clears the filter, so no dialog is
                // shown.
                filter.Clear();
              }
            }

            // No dialog opens when the intersection is empty, e.g. {A} and {B}.
            if (filter.Count > 0)
            {
              IVaVariableInfos varInfos =
                VariableHelpers.GetVarAccessManager()?.ShowAddVariableDialog(filter,
                  filter, !multiselection, true, false, false);

              if (varInfos != null && varInfos.Count > 0)
              {
                // The notifier brackets the connection changes; without it the variables are still
                // connected, just without notification.
                IConnectionModificationNotifier connModNotifier =
                  ModeBase.GetServiceFromServiceProvider<IConnectionModificationNotifier>();

                if (connModNotifier != null)
                {
                  connModNotifier.StartConnectionModification(ConnectionModificationType.Add);
                }

                // The same chosen variables are connected to every connectable instrument in the
                // selection.
                foreach (InstrumentCore instrument in uipMode.Container_Int.Selection)
                {
                  IConnectableInstrument connectableInstrument =
                  instrument as IConnectableInstrument;

                  if (connectableInstrument != null)
                  {
                    connectableInstrument.ConnectionObject?.ConnectWithVariables(varInfos);
                  }
                }

                if (connModNotifier != null)
                {
                  connModNotifier.EndConnectionModification(ConnectionModificationType.Add);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Disconnects the selected variables of every selected connectable instrument, wrapped in
    /// Delete start/end notifications when the notifier exists.
    /// </summary>
    private void VariablesDelete_Click(object sender, EventArgs e)
    {
      IConnectionModificationNotifier connModNotifier =
        ModeBase.GetServiceFromServiceProvider<IConnectionModificationNotifier>();

      if (connModNotifier != null)
      {
        connModNotifier.StartConnectionModification(ConnectionModificationType.Delete);
      }

      foreach (InstrumentCore instrument in uipMode.Container_Int.Selection)
      {
        IConnectableInstrument connectableInstrument =
        instrument as IConnectableInstrument;

        if (connectableInstrument != null)
        {
          IConnectionObject connectionObject = connectableInstrument.ConnectionObject;

          if (connectionObject != null)
          {
            IVaVariableInfos selectedVarInfos = connectionObject.SelectedVariables;

            // Only connections that currently have selected variables are asked to disconnect.
            if ((selectedVarInfos != null && selectedVarInfos.Count > 0))
            {
              connectableInstrument.ConnectionObject?.DisconnectSelectedVariables();
            }
          }
        }
      }

      if (connModNotifier != null)
      {
        connModNotifier.EndConnectionModification(ConnectionModificationType.Delete);
      }
    }
  }
}
