// Stand-in for the host layout application: common services (connection-modification notifier, undo and keyboard interfaces, strings, automation flag, event configuration).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using torneTec.Visualization;

namespace torneTec.Common
{
	public enum ConnectionModificationType
	{
		Add,
		Delete,
		DataSourceSwitched,
		UITriggeredModification
	}

	public interface IConnectionModificationNotifier
	{
		void StartConnectionModification(ConnectionModificationType type);
		void EndConnectionModification(ConnectionModificationType type);
	}

	/// <summary>Records every bracket of connection changes ("Start Add", "End Add", ...).</summary>
	public class ConnectionModificationNotifier : IConnectionModificationNotifier
	{
		public List<string> Records { get; } = new List<string>();

		/// <summary>Modifications started and not yet ended.</summary>
		public int OpenModifications { get; private set; }

		public void StartConnectionModification(ConnectionModificationType type)
		{
			Records.Add("Start " + type);
			OpenModifications++;
		}

		public void EndConnectionModification(ConnectionModificationType type)
		{
			Records.Add("End " + type);
			OpenModifications--;
		}
	}
}

namespace torneTec.Common.Keyboard
{
	public interface IKeyboardContext
	{
		void SetContextID(string contextId);
		void SetParent(IKeyboardContext keyboardContext);
	}
}

namespace torneTec.Common.UndoService
{
	public interface IUndoStack
	{
		void StopRecording();
		void Add(object undoObject);
	}
}

namespace torneTec.Common.DataTypes
{
	public interface IStrings : IEnumerable
	{
		int Count { get; }
	}

	public class Strings : List<string>, IStrings
	{
		public Strings() { }
		public Strings(IEnumerable<string> items) : base(items) { }
	}
}

namespace torneTec.Common.Automation
{
	public static class AutomationFlag
	{
		/// <summary>True while the host is driven by automation; false unless the host sets it.</summary>
		public static bool IsAutomated { get; set; }
	}
}

namespace torneTec.Common.Automation.Events
{
	public interface IEventSourceConfiguration
	{
		void ConfigureEventSource(IEventSourceInformation source);
	}

	public interface IEventSourceInformation
	{

	}

	/// <summary>A layout client component; ConfigureEventSource shows the events of the given source.</summary>
	public class EventSourceConfiguration : IEventSourceConfiguration, IClientComponent
	{
		public object InstrumentManager { get; set; }

		/// <summary>The window opened by the last ConfigureEventSource call.</summary>
		public Form LastWindow { get; private set; }

		public void ConfigureEventSource(IEventSourceInformation source)
		{
			string name = source == null ? "(none)"
				: (source.GetType().GetProperty("Name")?.GetValue(source) as string) ?? source.GetType().Name;
			var list = new ListBox { Dock = DockStyle.Fill };
			if (source != null)
			{
				foreach (var ev in source.GetType().GetEvents().OrderBy(ev => ev.Name))
				{
					list.Items.Add(ev.Name);
				}
			}
			if (list.Items.Count == 0)
			{
				list.Items.Add("(no events)");
			}
			var window = new Form { Text = "Events - " + name, ClientSize = new Size(260, 200), StartPosition = FormStartPosition.CenterScreen };
			window.Controls.Add(list);
			LastWindow = window;
			window.Show();
		}
	}
}

namespace LayoutGenerationLib
{
	public class LayoutGenerationTypeConverter
	{
		public class CrossTypeConverter
		{
		}
	}
}

namespace eu.auto.common.Layouting.LibraryMgmtInterfaces
{
	public interface ILibraryManager
	{

	}
}

// Namespaces of the host that src imports but takes no type from.
namespace torneTec.Common.Layouter { internal static class NamespaceMarker { } }
namespace torneTec.Common.Layouter.Internal { internal static class NamespaceMarker { } }
namespace torneTec.Common.Layouter.Instruments { internal static class NamespaceMarker { } }
namespace torneTec.Common.ConnectionDataProvider { internal static class NamespaceMarker { } }
namespace torneTec.Visualization.Core { internal static class NamespaceMarker { } }
namespace torneTec.Visualization.VisuVarTypes { internal static class NamespaceMarker { } }
namespace VariantAdaption { internal static class NamespaceMarker { } }
