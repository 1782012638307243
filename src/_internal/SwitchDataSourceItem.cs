using System;
using System.Collections.Generic;
using torneTec.Common;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.Instruments;

namespace torneTec.Visualization.Layouter._internal
{
    internal class SwitchDataSourceItem : ISwitchDataSourceItem
    {
        private readonly IInstrumentList instruments;
        private readonly string source;
        private readonly string target;

        /// <summary>
        /// This constructor builds a menu group node only. Its source, target and instrument list
        /// stay null, so calling SwitchTo on it makes SwitchDataSourceInInstruments return at once.
        /// </summary>
        public SwitchDataSourceItem(string itemName)
        {
            Name = itemName;
        }

        public SwitchDataSourceItem(string source, string target, IInstrumentList instruments)
        {
            this.source = source;
            this.target = target;
            this.instruments = instruments;
            Name = UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_TARGETPREFIX + this.target;
        }

        public List<ISwitchDataSourceItem> Children { get; private set; }

        public string Name
        {
            get;
        }

        public void SwitchTo(object o, EventArgs e)
        {
            SwitchTo();
        }

        public void SwitchTo()
        {
            // Start and end notifications bracket the whole recursive switch, so listeners see one
            // UI-triggered modification. If the service is missing, the switch still runs without
            // notifications.
            IConnectionModificationNotifier connectionNotifier = ModeBase.GetServiceFromServiceProvider<IConnectionModificationNotifier>();
            connectionNotifier?.StartConnectionModification(ConnectionModificationType.UITriggeredModification);
            SwitchDataSourceInInstruments(instruments);
            if (connectionNotifier is not null)
            {
                connectionNotifier.EndConnectionModification(ConnectionModificationType.UITriggeredModification);
            }
        }

        internal void Add(SwitchDataSourceItem targetItem)
        {
            if (Children == null)
            {
                Children = new List<ISwitchDataSourceItem>();
            }
            Children.Add(targetItem);
        }

        /// <summary>Switching DataSource in the given instruments by recursive method</summary>
        /// <param name="instrumentList">An instrument list</param>
        private void SwitchDataSourceInInstruments(IInstrumentList instrumentList)
        {
            if (instrumentList != null)
            {
                foreach (IInstrumentCore instrument in instrumentList)
                {
                    if (instrument is IConnectableInstrument connectableInstrument)
                    {
                        // The <Current> menu label is mapped to an empty string before it is
                        // passed to SwitchVariables, so the label text never reaches the
                        // connection object as a file name.
                        var currentSource =
                            source == UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_CURRENT
                            ? string.Empty
                            : source;
                        var currentTarget =
                            target == UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_CURRENT
                            ? string.Empty
                            : target;

                        if (source == UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_ALL)
                        {
                            // Note: SwitchVariables(string) (deprecated) differs from
                            // SwitchVariables(string, string)
                            // in not having a behavior for Target == "" => it switches only the
                            // variables,
                            // which have a valid target set.
                            
                            // switch all variable sources to the target source
                            connectableInstrument.ConnectionObject.SwitchVariables(currentTarget);
                        }
                        else
                        {
                            // Note: SwitchVariables(string, string) is not deprecated and thus
                            // explicitly
                            // switches all sources to the target, even if variable target
                            // info is missing.

                            // switch all variable sources from the given source
                            // to the target source
                            connectableInstrument.ConnectionObject.SwitchVariables(currentSource, currentTarget);
                        }
                    }
                    // The recursion runs for every instrument, connectable or not, so connectable
                    // instruments nested inside groups are switched as well.
                    SwitchDataSourceInInstruments(instrument.Childs);
                }
            }
        }
    }
}
