/*
 * Packs a dragged selection of instruments into a Windows Forms DataObject under the instrument
 * selection format. MergeIntoDataObject first builds a list of the dragged instruments with no
 * duplicates. It then detaches each child whose parent is not being dragged, and serializes the
 * list in Z order along with its connections. It also gathers the variables of connectable
 * instruments. Invalidation of the container's transparent window is turned off and the detached
 * parents are cleared before serialization, and both are undone afterwards, so each pair of steps
 * must stay together.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using torneTec.Common.VariableAccessLib;
using VariantAdaption;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.DragAndDrop;

namespace torneTec.Visualization.Layouter
{
    public class DragDataMergerInstrumentSelection : DragDataMerger
    {
        /// <summary>
        /// Container the drag starts from; its client temporarily hosts the connection serializer
        /// and its window is locked while serializing.
        /// </summary>
        private readonly InstrumentManager currentContainer;
        private readonly Point dragStartPoint;

        public DragDataMergerInstrumentSelection(InstrumentManager currentContainer, Point dragStartPoint)
        {
            this.currentContainer = currentContainer;
            this.dragStartPoint = dragStartPoint;
        }

        public override string Format
        {
            get
            {
                return ClipboardDataFormats.InstrumentSelectionData;
            }
        }

        public override void MergeIntoDataObject(DataObject dataObject)
        {
            // fill all needed data containers
            DragDataMergerSelectionList sList = new DragDataMergerSelectionList();

            // iterate through all selected items
            foreach (InstrumentCore instr in (object[])Data)
            {
                // Add skips instruments whose UniqueID is already listed, so an instrument
                // appearing twice in Data is stored once.
                sList.Add(instr);
            }

            // Checking every instrument parent has its required parent instrument
            sList.Verify(true);

            // extend data object: set current point and container
            ClipboardDataContainer clipboardContainer = dataObject as ClipboardDataContainer;
            // Only a ClipboardDataContainer carries the drag origin; any other DataObject receives
            // the payload without it.
            if (clipboardContainer != null)
            {
                clipboardContainer.DraggingStartPoint = dragStartPoint;
                clipboardContainer.DraggingStartContainer = currentContainer;
            }

            // get data object to fill
            InstrumentClipboardData clipboardData = new InstrumentClipboardData(Format);

            // avoid invalidation during serialization
            currentContainer.ContainerWindow.TransparentWindow.AllowInvalidate = false;

            ConnectionSerializer connectionSerializer = new ConnectionSerializer();
            // The serializer is appended as the last client component, which is why the removal
            // below takes index Count - 1.
            currentContainer.Client.AddComponent(connectionSerializer);

            // fill data stream
            MultiAccessStream managedStreamInstrument = new MultiAccessStream();
            BinaryFormatter formatter = new BinaryFormatter();
            // The Z-ordered list is written first, and SerializeList then appends the instrument
            // data to the same stream.
            formatter.Serialize(managedStreamInstrument, sList.ByZOrder);

            // serialize all instrument data
            currentContainer.SerializeList(sList.ByZOrder, ref managedStreamInstrument);
            connectionSerializer.Flush();

            // Rewinds the stream so a reader starts at the list written above.
            managedStreamInstrument.Position = 0;
            clipboardData.ConnectionStream = connectionSerializer.ManagedStream;

            InstrumentData instrumentData = new InstrumentData(managedStreamInstrument, sList.Position, 0);

            // associate instrument to object
            clipboardData.AddItem(instrumentData);

            IVaVariableInfos variables = null;
            foreach (object item in sList.ByZOrder)
            {
                IConnectableInstrument connectableInstrument = item as IConnectableInstrument;
                if (connectableInstrument != null)
                {
                    // The first connectable instrument's ConnectedVariables collection becomes the
                    // accumulator, and later instruments' variables are added to it.
                    if (variables == null)
                    {
                        variables = connectableInstrument.ConnectionObject.ConnectedVariables;
                    }
                    else
                    {
                        foreach (IVaVariableInfo varInfo in connectableInstrument.ConnectionObject.ConnectedVariables)
                        {
                            variables.Add(varInfo);
                        }
                    }
                }
            }

            if (variables != null)
            {
                var varAccessManager = VariableHelpers.GetVarAccessManager();
                // Variables are put into the data object only when a variable access manager
                // exists.
                if (varAccessManager != null)
                    varAccessManager.FillDataObject(variables, dataObject);
            }
 
            // Checking every instrument parent has its required parent instrument
            sList.Verify(false);

            // Removes the connection serializer added above, which relies on no other component
            // having been appended in between.
            currentContainer.Client.RemoveComponent(currentContainer.Client.Count - 1);

            // deactivate invalidation locking
            currentContainer.ContainerWindow.TransparentWindow.AllowInvalidate = true;

            // set data object
            dataObject.SetData(Format, clipboardData);
        }

        private class DragDataMergerSelectionList : SelectionList
        {
            /// <summary>
            /// Children detached by Verify(true), each with its former parent, so that
            /// Verify(false) can reattach them.
            /// </summary>
            private readonly List<KeyValuePair<InstrumentCore, IInstrumentCore>> childParentList = new List<KeyValuePair<InstrumentCore, IInstrumentCore>>();

            public void Add(InstrumentCore instrument)
            {
                if (Find(instrument.UniqueID) == null)
                {
                    AddElement(instrument);
                }
            }

            internal void Verify(bool remove)
            {
                if (remove)
                {
                    // A child whose parent is not in this list has its parent cleared for
                    // serialization and is remembered here. For example, if a child is dragged
                    // without its group, the child's parent is set to null until restore.
                    for (int i = Count - 1; i >= 0; i--)
                    {
                        InstrumentCore instrument = GetItem(i) as InstrumentCore;
                        if (instrument != null && instrument.Parent != null && Find(instrument.Parent.UniqueID) == null)
                        {
                            childParentList.Add(new KeyValuePair<InstrumentCore, IInstrumentCore>(instrument, instrument.Parent));

                            instrument.RestoreInvalidParent(null);
                        }
                    }
                }
                else
                {
                    // Reattaches every child detached earlier, so the live instruments end up with
                    // their original parents again.
                    foreach (KeyValuePair<InstrumentCore, IInstrumentCore> pair in childParentList)
                    {
                        pair.Key.RestoreInvalidParent(pair.Value);
                    }
                }
            }
        }
    }
}
