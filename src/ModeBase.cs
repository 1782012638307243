using System;
using System.Drawing;
using System.Windows.Forms;
using torneTec.Common.Keyboard;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.Layouter._internal;

namespace torneTec.Visualization.Layouter;

/// <summary>
/// Base of the user input modes (<see cref="MixedMode"/>, <see cref="LockedMode"/>): it turns the mouse,
/// keyboard, clipboard and drag-and-drop input of one layout into changes of its instruments and of
/// their variable connections.
/// </summary>
/// <remarks>
/// The host installs a mode by adding it to a layout's Client collection, which sets
/// <see cref="Container"/>; from then on the layout hands it its messages through
/// <see cref="IUserInputProcessor.OnMessage"/> and its commands through <see cref="HandleCommandMessage"/>.
/// This file holds the wiring to the host; ModeBase.Input.cs the mouse and keyboard work,
/// ModeBase.Data.cs clipboard, drop and value adjustment.
/// </remarks>
public abstract partial class ModeBase : IUserInputProcessor, IClientComponent, IContainerProcessControl
{
	/// <summary>
	/// Keyboard context of the mixed and locked mode while instruments are selected.
	/// </summary>
	protected const string KeyboardContextUipMixedInstrumentSelected = "Visualization.UipMixed.InstrumentSelected";

	/// <summary>
	/// Keyboard context of the mixed mode while 'move and resize mode' is on.
	/// </summary>
	protected const string KeyboardContextUipMixedMove = "Visualization.UipMixed.Move";

	private object container;

	private ISwitchDataSourceProvider switchDataSourceProvider;

	private IValueWriteContextMenuProvider valueWriteContextMenuProvider;

	/// <summary>
	/// Raised when dropped variables cannot be applied (no default instrument); a handler returns true
	/// when it has dealt with them.
	/// </summary>
	public event Func<IVaVariableInfos, bool> InapplicableVarInfosDropped;

	/// <summary>
	/// Raised for every drop on the empty layout before the mode handles it; a handler returns true
	/// when it has taken the data.
	/// </summary>
	public event Func<IDataObject, bool> DataDropped;

	/// <summary>
	/// Returns/sets the layout (an InstrumentManager) the mode works on.
	/// </summary>
	/// <remarks>
	/// Setting it unwires the previous layout and wires the new one: a new state, a drag-and-drop
	/// manager registered for the layout pane's drag events and answering the layout's drag data
	/// requests, and the value-write context menu service.
	/// </remarks>
	public virtual object Container
	{
		get
		{
			return container;
		}
		set
		{
			if (container == value)
			{
				return;
			}
			if (DragAndDropManager != null)
			{
				KillScrollingTimer();
				DragAndDropManager.UnregisterFromEvents();
				Container_Int.DragDataProviderInstrument = null;
				// Another layout's mode may have registered its provider since.
				if (GetServiceFromServiceProvider<IValueWriteContextMenuProvider>() == valueWriteContextMenuProvider)
				{
					ServiceProvider.RemoveService<IValueWriteContextMenuProvider>();
				}
				DragAndDropManager = null;
			}
			container = value;
			Container_Int = value as InstrumentManager;
			switchDataSourceProvider = null;
			if (Container_Int == null)
			{
				return;
			}
			StateReference = new StateInfo();
			DragAndDropManager = new DragAndDropManager(this);
			DragAndDropManager.RegisterForEvents();
			Container_Int.DragDataProviderInstrument = DragAndDropManager;
			valueWriteContextMenuProvider = new ValueWriteContextMenuProvider(this);
			ServiceProvider.AddService<IValueWriteContextMenuProvider>(valueWriteContextMenuProvider);
		}
	}

	/// <summary>
	/// Returns the keyboard context of the mode without selection; the modes layer their contexts on
	/// top of it.
	/// </summary>
	public virtual IKeyboardContext Context
	{
		get
		{
			IKeyboardContext keyboardContext = new KeyboardContext();
			keyboardContext.SetContextID("Visualization.UipMixed");
			return keyboardContext;
		}
	}

	public virtual bool MoveAndResizeModeEnabled { get; set; }

	/// <summary>
	/// Queries or sets whether clicked instruments take the properties of the apply-properties source.
	/// </summary>
	protected virtual bool ApplyPropertiesEnabled { get; set; }

	public InstrumentManager Container_Int { get; private set; }

	public StateInfo StateReference { get; private set; }

	internal DragAndDropManager DragAndDropManager { get; private set; }

	/// <summary>
	/// The process control component of the layout, whose rules decide what the user may do.
	/// </summary>
	public IInstrumentationProcessControl InstrumentationProcessControl
	{
		get
		{
			return GetComponent<IInstrumentationProcessControl>(false, Container_Int?.Client);
		}
	}

	public IInstrumentSelector InstrumentSelector
	{
		get
		{
			return GetServiceFromServiceProvider<IInstrumentSelector>();
		}
	}

	public PropertyGrid PropertyGrid
	{
		get
		{
			return GetServiceFromServiceProvider<PropertyGrid>();
		}
	}

	/// <summary>
	/// The data source switcher of the layout's context menu; only offered while the rules allow it.
	/// </summary>
	internal ISwitchDataSourceProvider SwitchDataSourceProvider
	{
		get
		{
			if (Rules?.IsSwitchDataSourceAllowed() != true)
			{
				return null;
			}
			return switchDataSourceProvider ??= new SwitchDataSourceProvider(Container_Int);
		}
	}

	/// <summary>
	/// An element is selected in the host's instrument selector, so a click on the layout places it.
	/// </summary>
	protected bool InstrumentSelectorItemSelected
	{
		get
		{
			return InstrumentSelector?.GetSelectedInstrument() != null;
		}
	}

	/// <summary>
	/// The instrument selector keeps its element selected after it has been placed.
	/// </summary>
	internal bool InstrumentSelectorSelPinned
	{
		get
		{
			return InstrumentSelector?.SelectionPinned == true;
		}
	}

	/// <summary>
	/// The rules of the process control; they are members of the class, not of its interface.
	/// </summary>
	private InstrumentationProcessControl Rules
	{
		get
		{
			return InstrumentationProcessControl as InstrumentationProcessControl;
		}
	}

	object IClientComponent.InstrumentManager
	{
		get
		{
			return Container;
		}
		set
		{
			Container = value;
		}
	}

	bool IContainerProcessControl.Locked
	{
		get
		{
			return this is ILockedMode;
		}
	}

	internal static T GetServiceFromServiceProvider<T>() where T : class
	{
		return ServiceProvider.GetServiceFromServiceProvider<T>();
	}

	/// <summary>
	/// Finds a component of the given client collection; with <paramref name="includeServices"/> a
	/// service of the host stands in when the collection has none.
	/// </summary>
	internal static T GetComponent<T>(bool includeServices, IClientComponentCollection client) where T : class
	{
		T component = client?.Component<T>();
		if (component == null && includeServices)
		{
			component = GetServiceFromServiceProvider<T>();
		}
		return component;
	}

	/// <summary>
	/// The host's entry: key messages go to ProcessKeyboardMessage, all others to ProcessMessage.
	/// </summary>
	bool IUserInputProcessor.OnMessage(object sender, ref IMessageEventArgs e)
	{
		if (Container_Int == null)
		{
			return false;
		}
		if (e.Msg >= Win32.WM_KEYFIRST && e.Msg <= Win32.WM_KEYLAST)
		{
			ProcessKeyboardMessage(sender, ref e);
		}
		else if (!ProcessMessage(sender, ref e))
		{
			e.MessageNotHandled = true;
		}
		return !e.MessageNotHandled;
	}

	/// <summary>
	/// AbortAction ends the current action and clears the selection, SelectAllInstruments selects the
	/// top-level instruments; every other command is left to the modes.
	/// </summary>
	public virtual bool HandleCommandMessage(string command)
	{
		switch (command)
		{
		case "Visualization.UipBase.AbortAction":
			Reset(allowInteract: true);
			Container_Int.Selection.DeselectAll();
			TryUpdatePropertyGrid();
			return true;
		case "Visualization.UipBase.SelectAllInstruments":
			foreach (InstrumentCore instrument in Container_Int.ToplevelInstruments)
			{
				if (Rules?.SelectChildrenInsteadWhenKeybSelectAll(instrument) == true && instrument.Childs != null)
				{
					foreach (InstrumentCore child in instrument.Childs)
					{
						child.Select(processParents: false);
					}
				}
				else
				{
					instrument.Select(processParents: false);
				}
			}
			TryUpdatePropertyGrid();
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// The drop target for drops on the empty layout.
	/// </summary>
	protected internal virtual IExtendedDropTarget CreateContainerDropTarget()
	{
		return new ContainerDropTarget(this);
	}

	/// <summary>
	/// Ends the current action: scrolling stops, the mouse is released and the state is reset; with
	/// <paramref name="allowInteract"/> false a running drag survives, so it can still complete.
	/// </summary>
	internal void Reset(bool allowInteract)
	{
		KillScrollingTimer();
		((Control)Container_Int.ContainerWindow).Capture = false;
		StateReference.Reset(allowInteract);
	}

	/// <summary>
	/// Converts a screen point into a client point of the layout pane (scrolling not added).
	/// </summary>
	internal void ScreenToClient(ref Point p)
	{
		p = ((Control)Container_Int.ContainerWindow).PointToClient(p);
	}

	internal void ActivateContainerWindow()
	{
		Control containerWindow = (Control)Container_Int.ContainerWindow;
		containerWindow.FindForm()?.Activate();
		containerWindow.Focus();
	}

	/// <summary>
	/// Lets the host's property grid show the current selection.
	/// </summary>
	internal void TryUpdatePropertyGrid()
	{
		PropertyGrid propertyGrid = PropertyGrid;
		if (propertyGrid != null)
		{
			propertyGrid.SelectedObjects = Container_Int.Selection.ToArray();
		}
	}

	/// <summary>
	/// Gives the host the chance to deal with dropped variables that fit no instrument; unhandled,
	/// the user is told that there is no default instrument.
	/// </summary>
	internal bool CallInapplicableVarInfosDropped(IVaVariableInfos vvi)
	{
		bool handled = InapplicableVarInfosDropped?.Invoke(vvi) == true;
		if (!handled)
		{
			MessageBox.Show(UipBase.Properties.Resources.DROP_NO_DEFAULT, UipBase.Properties.Resources.MESSAGEBOX_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		return handled;
	}

	internal bool FireDataDropped(IDataObject data)
	{
		return DataDropped?.Invoke(data) == true;
	}
}
