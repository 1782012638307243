// Stand-in for the host layout application: services (service registry, feature level, apply-properties tool, process-control interfaces).
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using torneTec.Common.VariableAccessLib;

namespace torneTec.Visualization
{
	public interface IApplyPropertiesProvider
	{
		bool Enabled { get; set; }
		bool Checked { get; set; }
		object Source { get; }
		Cursor Cursor { get; }
	}

	/// <summary>The host's apply-properties tool: while enabled and checked, clicked instruments take Source's properties.</summary>
	public class ApplyPropertiesProvider : IApplyPropertiesProvider
	{
		public bool Enabled { get; set; }
		public bool Checked { get; set; }
		public object Source { get; set; }
		public Cursor Cursor { get; set; } = Cursors.Hand;
	}

	public interface IContainerProcessControl
	{
		bool Locked { get; }
	}

	public interface IInstrumentationProcessControl
	{
		bool IsAdjustValuesAllowed();
		bool IsInstrumentDragAllowed(object instrument);
		bool IsDropAllowed(ref DragEventArgs e, System.Windows.Forms.IDropTarget dropTarget);
		bool IsMovingAllowed(object instrument);
		bool IsVariableTypeSupported(IVaVariableInfo varInfo);
		bool IsResizingAllowed(object instrument);
		bool IsVariablePasteAllowed(object instrument);
		bool IsDeleteAllowed(object instrument);
		bool DeleteParentInstead(object instrument);
		bool IsVariableDeleteAllowed(object instrument);
		bool IsVariableCopyAllowed(object instrument);
	}

	public interface ISwitchDataSourceItem
	{
		string Name { get; }
		List<ISwitchDataSourceItem> Children { get; }
		void SwitchTo(object o, EventArgs e);
	}

	public interface ISwitchDataSourceProvider
	{
		List<ISwitchDataSourceItem> DataSources { get; }
		bool Enabled { get; }
	}

	public interface IValueWriteContextMenuProvider
	{
		ContextMenuStrip GetMenu();
	}

	/// <summary>The host's service registry, keyed by the service type.</summary>
	public static class ServiceProvider
	{
		private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

		public static void AddService<T>(T service) where T : class
		{
			services[typeof(T)] = service;
		}

		public static void RemoveService<T>() where T : class
		{
			services.Remove(typeof(T));
		}

		/// <summary>The service registered under T, else the first registered one that is a T, else null.</summary>
		public static T GetServiceFromServiceProvider<T>() where T : class
		{
			if (services.TryGetValue(typeof(T), out object service))
			{
				return service as T;
			}
			foreach (object candidate in services.Values)
			{
				if (candidate is T found)
				{
					return found;
				}
			}
			return null;
		}
	}

	/// <summary>The host's feature level; the host sets it (full features unless switched off).</summary>
	public static class VisualizationFeatures
	{
		public static bool Full { get; set; } = true;
	}
}
