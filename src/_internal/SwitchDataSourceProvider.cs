/*
 * Builds the two-level data-source switching menu from the instruments in the container. Each read
 * of DataSources rebuilds everything from the top-level instrument tree and the recorder names of
 * the variable access manager. There is one top-level item per recorded-file name used by a
 * connected variable, a Current item when some variable has no file source, and an All item when
 * there is more than one source choice. InsertSwitchDataSourceSubMenus gives each top-level item
 * child items that switch the top-level instruments from that source to each recorder name and to
 * Current. Enabled reads DataSources, so it also triggers a full rebuild. Dispose drops the
 * container, after which DataSources is empty and Enabled is false.
 */
using System.Collections.Generic;
using torneTec.Common;
using torneTec.Common.DataTypes;
using torneTec.Common.VariableAccessLib;
using torneTec.ControlDesk.VariableAccessManager;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter._internal;
using UipBase.Properties;

namespace torneTec.Visualization.Layouter._internal
{
    internal class SwitchDataSourceProvider : ISwitchDataSourceProvider
    {
        /// <summary>
        /// Items are keyed by their display name, so two items with the same name would make Add
        /// throw.
        /// </summary>
        private readonly Dictionary<string, ISwitchDataSourceItem> dataSourceList;
        private IInstrumentManager container;

        public SwitchDataSourceProvider(IInstrumentManager container)
        {
            this.container = container;
            dataSourceList = [];
        }

        public List<ISwitchDataSourceItem> DataSources
        {
            get
            {
                if (dataSourceList != null)
                {
                    // The list is cleared on every read, so the items reflect the instruments and
                    // recorders as they are now.
                    dataSourceList.Clear();
                    if (container != null)
                    {
                        IVaVariableAccessManager varAccessMgr = VariableHelpers.GetVarAccessManager();
                        if (varAccessMgr != null)
                        {
                            // This is used as a set of file names; its values are always 0.
                            var usedSourceList = new Dictionary<string, int>();
                            // nullSources is true when some connected variable that is not an
                            // unresolved placeholder either does not come from a recorded file or
                            // is a recorded signal.
                            var nullSources = GetUsedSources(container.ToplevelInstruments, usedSourceList);
                            IStrings recorderNames = varAccessMgr.RecordedDataItemNames;
                            // If there are no recorder names and no file sources, nothing is
                            // added, even when nullSources is true, so the menu stays empty.
                            if ((recorderNames != null && recorderNames.Count > 0) || usedSourceList.Count > 0)
                            {
                                foreach (KeyValuePair<string, int> pair in usedSourceList)
                                {
                                    var sourceName = pair.Key;
                                    // A key equal to the All text gets no prefix. Any other file
                                    // name, for example "run1", becomes the source prefix followed
                                    // by "run1".
                                    SwitchDataSourceItem sourceItem = new(
                                        (sourceName == UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_ALL
                                            ? string.Empty
                                            : UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_SOURCEPREFIX) + sourceName);
                                    InsertSwitchDataSourceSubMenus(
                                        pair.Key,
                                        recorderNames,
                                        sourceItem);

                                    dataSourceList.Add(sourceItem.Name, sourceItem);
                                }

                                // Insert <Current> as option only if it is used
                                if (nullSources)
                                {
                                    SwitchDataSourceItem dataSourceCurrent = new(UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_SOURCEPREFIX + UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_CURRENT);
                                    InsertSwitchDataSourceSubMenus(
                                        UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_CURRENT,
                                        recorderNames,
                                        dataSourceCurrent);
                                    dataSourceList.Add(dataSourceCurrent.Name, dataSourceCurrent);
                                }

                                // Insert <All> option only if some Sources are already defined
                                if ((usedSourceList.Count > 1) || (nullSources && (usedSourceList.Count == 1)))
                                {
                                    SwitchDataSourceItem dataSourceAll = new(UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_ALL);
                                    InsertSwitchDataSourceSubMenus(
                                        UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_ALL,
                                        recorderNames,
                                        dataSourceAll);
                                    dataSourceList.Add(dataSourceAll.Name, dataSourceAll);
                                }

                            }
                        }
                    }
                }

                // Returns a new list, so callers can change it without touching dataSourceList.
                return
                    [
                        .. dataSourceList.Values,
                    ];
            }
        }

        public bool Enabled
        {
            get
            {
                bool result = false;
                if (container != null)
                {
                    // This rebuilds the whole menu just to see whether it has any top-level item.
                    result = (DataSources.Count > 0);
                }

                return result;
            }
        }

        internal bool SourcesUsed
        {
            get
            {
                // Requires container to be set; after Dispose this access throws.
                return GetUsedSources(container.ToplevelInstruments);
            }
        }

        internal void Dispose()
        {
            container = null;
        }

        /// <summary>
        /// Returns true on the first connected variable that is not file-recorded, searching
        /// depth-first through Childs. Unlike the two-argument overload, it does not skip
        /// unresolved placeholders.
        /// </summary>
        private bool GetUsedSources(IInstrumentList instruments)
        {
            var result = false;
            if (instruments != null && instruments.Count > 0)
            {
                foreach (IInstrumentCore instrument in instruments)
                {
                    if (instrument is IConnectableInstrument connectableInstrument)
                    {
                        foreach (IVaVariableInfo variableInfo in connectableInstrument.ConnectionObject.ConnectedVariables)
                        {
                            // Determine if Variable is of type recorded
                            if (variableInfo is not IVaRecordedVariableInfo recordedVariableInfo ||
                                string.IsNullOrEmpty(recordedVariableInfo.FileName) ||
                                variableInfo.VariableCharacteristics == VaVariableCharacteristicsConstants.VaVariableCharacteristicRecordedSignal)
                            {
                                // Variable is not recorded or does not have a filename
                                return true;
                            }
                        }
                    }
                    result |= GetUsedSources(instrument.Childs);
                    if (result)
                    {
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Walks the whole tree without stopping early, because every file name has to be
        /// collected. The return value is true if any variable that is not a placeholder, or is a
        /// resolved one, lacks a file source.
        /// </summary>
        private bool GetUsedSources(IInstrumentList instruments, Dictionary<string, int> toFill)
        {
            var result = false;
            if (toFill != null && instruments != null)
            {
                foreach (IInstrumentCore instrument in instruments)
                {
                    if (instrument is IConnectableInstrument connectableInstrument)
                    {
                        foreach (IVaVariableInfo variableInfo in connectableInstrument.ConnectionObject.ConnectedVariables)
                        {

                            // Do not consider unresolved placeholders => not possible to switch target/source
                            // Variable is either not a placeholder or it is already resolved
                            if (variableInfo is not IVariablePathSerialization serializable || !serializable.IsMappingVariableInfo || serializable.IsMappingResolvedToVariable)
                            {
                                // Determine if Variable is of type recorded
                                if (variableInfo is IVaRecordedVariableInfo recordedVariableInfo &&
                                    !string.IsNullOrEmpty(recordedVariableInfo.FileName) &&
                                    variableInfo.VariableCharacteristics != VaVariableCharacteristicsConstants.VaVariableCharacteristicRecordedSignal)
                                {
                                    // The check avoids the exception Dictionary.Add throws on a
                                    // duplicate key when several variables share one file.
                                    if (!toFill.ContainsKey(recordedVariableInfo.FileName))
                                    {
                                        toFill.Add(recordedVariableInfo.FileName, 0);
                                    }
                                }
                                else
                                {
                                    result = true;
                                }
                            }
                        }
                    }
                    // OR-ing the children's result keeps a true found anywhere in the subtree.
                    result |= GetUsedSources(instrument.Childs, toFill);
                }
            }
            return result;
        }

        /// <summary>
        /// For each recorder name other than the source and the parent's name, this adds a child
        /// that switches sourceName to that target. A Current child is added unless the source is
        /// Current. Example: source "a" with targets {"a", "b"} gives the children a→b and
        /// a→Current. Source Current with targets {"a", "b"} gives Current→a and Current→b.
        /// </summary>
        private void InsertSwitchDataSourceSubMenus(string sourceName, IStrings targets, SwitchDataSourceItem parentItem)
        {
            if ((targets != null) && (targets.Count > 0) && (parentItem != null))
            {
                foreach (string target in targets)
                {
                    if ((target != sourceName) && (parentItem.Name != target))
                    {
                        // Target do not have the same name as the source
                        SwitchDataSourceItem targetItem = new(sourceName, target, container.ToplevelInstruments);
                        parentItem.Add(targetItem);
                    }
                }
            }
            if (sourceName != UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_CURRENT)
            {

                // Add the submenu to switch the current sourceName to <Current>
                SwitchDataSourceItem curSubDataSource = new(sourceName,
                    UipBase.Properties.Resources.SWITCHDATASOURCE_MENU_CURRENT,
                    container.ToplevelInstruments);
                parentItem?.Add(curSubDataSource);
            }
        }
    }
}
