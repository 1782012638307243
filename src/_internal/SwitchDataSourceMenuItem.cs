/*
 * A menu item that, when clicked, switches the data source of every connectable instrument in a
 * list and in all of their nested children. The switch runs between start and end calls on the
 * connection-modification notifier when that service is available. The item's text is a resource
 * prefix followed by the target name.
 */
using System.Windows.Forms;

using torneTec.Common;
using torneTec.Visualization.Instruments;

namespace torneTec.Visualization.Layouter._internal
{
    using UipBase.Properties;

    internal sealed class SwitchDataSourceMenuItem : ToolStripMenuItem
    {
        #region Members
        private readonly IInstrumentList instruments;
        private readonly string source;
        private readonly string target;
        #endregion

        public SwitchDataSourceMenuItem(string source, string target, IInstrumentList instruments)
        {
            this.source = source;
            this.target = target;
            this.instruments = instruments;
            this.Text = Resources.SWITCHDATASOURCE_MENU_TARGETPREFIX + this.target;
        }

        protected override void OnClick(System.EventArgs e)
        {
            base.OnClick(e);

            // When no notifier service is found, the switch still runs but without notifications.
            IConnectionModificationNotifier? notifier = ModeBase.GetServiceFromServiceProvider<IConnectionModificationNotifier>();

            notifier?.StartConnectionModification(ConnectionModificationType.DataSourceSwitched);

            this.SwitchDataSourceInInstruments(this.instruments);

            notifier?.EndConnectionModification(ConnectionModificationType.DataSourceSwitched);
        }

        private void SwitchDataSourceInInstruments(IInstrumentList instrumentList)
        {
            if (instrumentList is null)
            {
                return;
            }

            foreach (IInstrumentCore instrument in instrumentList)
            {
                if (instrument is IConnectableInstrument connectableInstrument)
                {
                    // The "current" menu text stands for the current source and is passed on as an
                    // empty string.
                    string sourceStr = this.source == Resources.SWITCHDATASOURCE_MENU_CURRENT ? string.Empty : this.source;
                    string targetStr = this.target == Resources.SWITCHDATASOURCE_MENU_CURRENT ? string.Empty : this.target;
                    // When the source is the "all" menu text, the single-argument overload is used
                    // and the source is ignored.
                    if (this.source == Resources.SWITCHDATASOURCE_MENU_ALL)
                    {
                        connectableInstrument.ConnectionObject.SwitchVariables(targetStr);
                    }
                    else
                    {
                        connectableInstrument.ConnectionObject.SwitchVariables(sourceStr, targetStr);
                    }
                }

                // Recurses for every instrument, connectable or not; a null Childs list ends that
                // branch at the null check.
                this.SwitchDataSourceInInstruments(instrument.Childs);
            }
        }
    }
}
