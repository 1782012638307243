// Test fixture: does the host's part as example/ does (services, a layout with its process control and
// mode in Client) so that each test drives the first commit's classes as the program joins them.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using eu.auto.common.Layouting.LibraryMgmtInterfaces;
using torneTec.Common;
using torneTec.Common.Automation.Events;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UipBase.Tests
{
	/// <summary>
	/// Owns every service object and the form for one test. The constructor registers the services
	/// in the static ServiceProvider before it builds the layout. Dispose closes all open forms and
	/// clears the clipboard, so the next test starts without leftover windows or copied data.
	/// </summary>
	internal sealed class TestHost : IDisposable
	{
		public readonly VariableAccessManager Variables = new VariableAccessManager();
		public readonly LibraryManager Library = new LibraryManager();
		public readonly InstrumentSelector Selector = new InstrumentSelector();
		public readonly ApplyPropertiesProvider ApplyProperties = new ApplyPropertiesProvider { Enabled = true };
		public readonly ConnectionModificationNotifier Notifier = new ConnectionModificationNotifier();
		public readonly DropDataExtractorCollection Extractors = new DropDataExtractorCollection();
		public readonly PropertyGrid PropertyGrid = new PropertyGrid();
		/// <summary>
		/// The library manager's defaults by data type: Double maps to Gauge, and Bool maps to
		/// Lamp, which is limited to one connection.
		/// </summary>
		public readonly LibraryElement Gauge = new LibraryElement("Gauge", new Size(96, 96));
		public readonly LibraryElement Lamp = new LibraryElement("Lamp", new Size(32, 32), maxConnections: 1);
		public readonly InstrumentManager Layout;
		public readonly ContainerWindow Window;
		public readonly ModeBase Mode;
		/// <summary>
		/// The process control of the first layout. NewLayout installs this instance only while
		/// Layout is still null; every later layout gets a new one.
		/// </summary>
		public readonly InstrumentationProcessControl Rules = new InstrumentationProcessControl();
		public readonly Form Form = new Form { Size = new Size(640, 480) };

		public TestHost(bool locked = false)
		{
			// The feature switch is static and some tests turn it off, so each host sets it back
			// to true.
			VisualizationFeatures.Full = true;
			// Live scalar variables, plus two recorded Speed entries told apart by file name.
			Variables.Variables.AddRange(new IVaVariableInfo[]
			{
				new VaVariableInfo("Speed", VaDataType.Double, VaVariableCharacteristicsConstants.vaScalarVariable, 12.5),
				new VaVariableInfo("Counter", VaDataType.Int, VaVariableCharacteristicsConstants.vaScalarVariable, 3),
				new VaVariableInfo("Enabled", VaDataType.Bool, VaVariableCharacteristicsConstants.vaScalarVariable, true),
				new VaRecordedVariableInfo("Speed", VaDataType.Double, 10.0, "run1.mf4"),
				new VaRecordedVariableInfo("Speed", VaDataType.Double, 11.0, "run2.mf4"),
			});
			Library.DefaultByDataType[VaDataType.Double] = Gauge;
			Library.DefaultByDataType[VaDataType.Bool] = Lamp;
			Selector.FavoriteInstruments.AddRange(new ILibraryElement[] { Gauge, Lamp });
			ServiceProvider.AddService<IVaVariableAccessManager>(Variables);
			ServiceProvider.AddService<ILibraryManager>(Library);
			ServiceProvider.AddService<IInstrumentSelector>(Selector);
			ServiceProvider.AddService<IApplyPropertiesProvider>(ApplyProperties);
			ServiceProvider.AddService<IConnectionModificationNotifier>(Notifier);
			ServiceProvider.AddService<IDropDataExtractorCollection>(Extractors);
			ServiceProvider.AddService<PropertyGrid>(PropertyGrid);
			// The window is docked into the form and the form is shown, so the clicks and drags
			// sent through Window hit instrument coordinates on a live control.
			Layout = NewLayout(locked, out Window, out Mode);
			Window.Dock = DockStyle.Fill;
			Form.Controls.Add(Window);
			Form.Show();
		}

		/// <summary>A layout as the host sets it up: process control, event configuration, then the mode.</summary>
		public InstrumentManager NewLayout(bool locked, out ContainerWindow window, out ModeBase mode)
		{
			var layout = new InstrumentManager();
			// Layout is still unassigned while the constructor runs, so the first layout receives
			// Rules. Components go in the order process control, event configuration, then mode.
			layout.Client.AddComponent(Layout == null ? Rules : new InstrumentationProcessControl());
			layout.Client.AddComponent(new EventSourceConfiguration());
			// The locked flag alone chooses between LockedMode and MixedMode.
			mode = locked ? new LockedMode() : new MixedMode();
			layout.Client.AddComponent(mode);
			window = (ContainerWindow)layout.ContainerWindow;
			return layout;
		}

		/// <summary>
		/// A null file matches entries with no recorded file name. Var("Speed") therefore returns
		/// the live scalar, while Var("Speed", "run2.mf4") picks the second recording.
		/// </summary>
		public IVaVariableInfo Var(string name, string file = null) =>
			Variables.Variables.First(v => v.Name == name && (v as IVaRecordedVariableInfo)?.FileName == file);

		public InstrumentCore Add(string name, Rectangle rect, params IVaVariableInfo[] variables)
		{
			// Without variables the result is a plain InstrumentCore. With any variables it is a
			// ConnectableInstrument, connected to all of them in one call.
			InstrumentCore ic = variables.Length == 0 ? new InstrumentCore(name, rect) : new ConnectableInstrument(name, rect);
			(ic as ConnectableInstrument)?.ConnectionObject.ConnectWithVariables(new VaVariableInfos(variables));
			Layout.AddInstrument(ic);
			return ic;
		}

		/// <summary>Sends a mouse message to the mode as the layout pane does.</summary>
		public bool Mouse(int msg, int x, int y, MouseButtons button = MouseButtons.Left) =>
			Window.DispatchMessage(msg, new Point(x, y), button);

		public void Click(int x, int y)
		{
			// 513 and 514 are the Win32 left-button-down and left-button-up message codes, both
			// sent at the same point.
			Mouse(513, x, y);
			Mouse(514, x, y);
		}

		public void Drag(int x1, int y1, int x2, int y2)
		{
			// 512 is the mouse-move code. The drag passes through the midpoint with integer
			// division, so (10,10) to (31,50) moves via (20,30).
			Mouse(513, x1, y1);
			Mouse(512, (x1 + x2) / 2, (y1 + y2) / 2);
			Mouse(512, x2, y2);
			Mouse(514, x2, y2);
		}

		public void Dispose()
		{
			// Disposes the host form, then every form still open. The list is copied with ToArray
			// first, so disposing does not change the collection being walked.
			Form.Dispose();
			foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
			{
				f.Dispose();
			}
			// Copy tests leave the instrument selection on the clipboard, so it is emptied here.
			Clipboard.Clear();
		}
	}
}
