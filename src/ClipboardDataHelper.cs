/*
 * Moves instrument selections and variable selections between the layouter and the Windows
 * clipboard. Copying first promotes grouped children to their group and serializes the z-ordered
 * selection with its connections into a single data object. Connected variables are added to that
 * same object through the variable access manager. Reading accepts either an already typed
 * InstrumentClipboardData or a MemoryStream that starts with ManagedDataStamp. Such a stream is
 * deserialized only through a binder that restricts which types may be bound.
 */
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;

namespace torneTec.Visualization.Layouter
{
    internal static class ClipboardDataHelper
    {
        [SuppressMessage("Interoperability", "CA1416:Plattformkompatibilität überprüfen", Justification = "<Ausstehend>")]
        public static void AddInstrumentSelectionToClipboard(ModeBase uipMode)
        {
            // Paste stays disabled until FillDataObject has put at least one item into the
            // clipboard data.
            Clipboard.Clear();
            DataObjectTransport.PasteAllowed = false;
            var dataObj = new DataObject();
            FillDataObject(dataObj, uipMode.Container_Int);
            Clipboard.SetDataObject(dataObj);
        }

        public static void AddVariablesToClipboard(ModeBase uipMode)
        {
            Clipboard.Clear();
            DataObjectTransport.PasteAllowed = false;
            var container = new ClipboardDataContainer();
            var manager = VariableHelpers.GetVarAccessManager();

            IVaVariableInfos variables = null;
            // The first connectable instrument supplies the SelectedVariables collection, and the
            // variables of later instruments are added into that same collection object.
            foreach (var instrumentCore in (SelectionList)uipMode.Container_Int.Selection)
            {
                if (((InstrumentCore)instrumentCore) is IConnectableInstrument connectableInstrument)
                {
                    if (variables == null)
                    {
                        variables = connectableInstrument.ConnectionObject.SelectedVariables;
                    }
                    else
                    {
                        foreach (var variable in connectableInstrument.ConnectionObject.SelectedVariables)
                        {
                            variables.Add(variable);
                        }
                    }
                }
            }

            // With no manager or no connectable instrument, an empty container still replaces the
            // clipboard contents.
            if (manager != null && variables != null)
            {
                manager.FillDataObject(variables, container);
            }

            Clipboard.SetDataObject(container);
        }


        /// <summary>
        /// Returns null when the clipboard holds no data object, or when the instrument selection
        /// format is absent or holds another type.
        /// </summary>
        public static InstrumentClipboardData GetInstrumentSelectionFromClipboard()
        {
            InstrumentClipboardData data = null;

            var dataObj = (DataObject)Clipboard.GetDataObject();
            if (dataObj != null)
            {
                data = dataObj.GetData(ClipboardDataFormats.InstrumentSelectionData) as InstrumentClipboardData;
            }

            return data;
        }

        /// <summary>
        /// Accepts a typed object directly. A MemoryStream must start with the stamp bytes,
        /// followed by a serialized Type and then the object itself. Any other input gives null.
        /// </summary>
        public static InstrumentClipboardData GetInstrumentSelectionFromDataObject(object data)
        {
            InstrumentClipboardData result = null;

            InstrumentClipboardData cbData = data as InstrumentClipboardData;
            if (cbData != null)
            {
                result = cbData;
            }
            else
            {
                if (data is MemoryStream stream)
                {
                    // A Guid is 16 bytes, so the stream must hold at least 16 bytes and the read
                    // must return all of them.
                    int size = Marshal.SizeOf(typeof(Guid));
                    byte[] bytes = new byte[size];

                    if (stream.Length >= size && size == stream.Read(bytes, 0, size))
                    {
                        Guid stamp = new Guid(bytes);
                        if (ManagedDataStamp.Equals(stamp))
                        {
                            try
                            {
                                Type type;
                                var formatter = new BinaryFormatter { Binder = new ClipboardDataBinder() };
                                // Both objects come from the same stream, in the order they were
                                // written: first the expected Type, then the payload.
                                type = (Type)formatter.Deserialize(stream);
                                object deserialized = formatter.Deserialize(stream);

                                // The payload is kept only if its runtime type exactly matches the
                                // recorded Type, so a derived type is not accepted.
                                if (deserialized.GetType() == type)
                                {
                                    result = deserialized as InstrumentClipboardData;
                                }
                            }
                            catch (Exception) { }
                        }

                        // Rewinds the stream after a successful stamp read, whether or not the
                        // stamp matched, so other readers start at offset 0.
                        if (stream.CanSeek)
                        {
                            stream.Position = 0;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Depth first: each instrument's children are deselected before the instrument itself.
        /// </summary>
        internal static void DeselectChildren(IInstrumentList startList)
        {
            if (startList != null)
            {
                foreach (InstrumentCore instr in startList)
                {
                    DeselectChildren(instr.Childs);
                    instr.Deselect();
                }
            }
        }

        private static void FillDataObject(IDataObject dataObj, InstrumentManager currentContainer)
        {
            // Runs backwards because selecting a group parent shrinks the selection. For example,
            // with 5 items at index 4, if the count drops to 2, index is clamped to 2 and the loop
            // continues at 1.
            for (var index = currentContainer.Selection.Count - 1; index >= 0; index--)
            {
                var instrCore = currentContainer.Selection.GetItem(index) as InstrumentCore;
                if (instrCore?.Parent != null && instrCore.Parent.GetType() == typeof(GroupInstrumentCore))
                {
                    DeselectChildren(instrCore.Parent.Childs);
                    instrCore.Parent.Select(true);
                    if (index > currentContainer.Selection.Count)
                    {
                        index = currentContainer.Selection.Count;
                    }
                }
            }

            var data = new InstrumentClipboardData(ClipboardDataFormats.InstrumentSelectionData);

            // Invalidation stays off for the whole serialization and is re-enabled at the end of
            // the method.
            currentContainer.ContainerWindow.TransparentWindow.AllowInvalidate = false;
            var conSer = new ConnectionSerializer();
            // The serializer is appended as the client's last component, and that position is used
            // later to remove it.
            currentContainer.Client.AddComponent(conSer);

            var stream = new MultiAccessStream();
            var binFormatter = new BinaryFormatter();
            // The stream first holds the z-ordered selection list, then whatever SerializeList
            // writes after it.
            binFormatter.Serialize(stream, ((SelectionList)currentContainer.Selection).ByZOrder);

            currentContainer.SerializeList(((SelectionList)currentContainer.Selection).ByZOrder, ref stream);
            conSer.Flush();
            // Rewinds so that a consumer reads the stream from its start.
            stream.Position = 0;
            data.ConnectionStream = conSer.ManagedStream;
            data.AddItem(new InstrumentData(stream, currentContainer.Selection.Position, 0));
            dataObj.SetData(ClipboardDataFormats.InstrumentSelectionData, data);

            // Paste is enabled only when the data holds at least one item.
            if (data.Count > 0)
            {
                DataObjectTransport.PasteAllowed = true;
            }

            // Collects ConnectedVariables in the same way AddVariablesToClipboard collects
            // selected ones, by adding them into the first instrument's collection.
            IVaVariableInfos vaVariables = null;
            foreach (InstrumentCore instr in ((SelectionList)currentContainer.Selection).ByZOrder)
            {
                if (instr is IConnectableInstrument connectableInstrument)
                {
                    if (vaVariables == null)
                    {
                        vaVariables = connectableInstrument.ConnectionObject.ConnectedVariables;
                    }
                    else
                    {
                        foreach (var variable in connectableInstrument.ConnectionObject.ConnectedVariables)
                        {
                            vaVariables.Add(variable);
                        }
                    }
                }
            }

            var manager = VariableHelpers.GetVarAccessManager();
            // Writes the variables into the same data object that already carries the instrument
            // selection.
            manager?.FillDataObject(vaVariables, dataObj);

            // Removes the last component, which relies on no other component having been added
            // after the ConnectionSerializer.
            currentContainer.Client.RemoveComponent(currentContainer.Client.Count - 1);
            currentContainer.ContainerWindow.TransparentWindow.AllowInvalidate = true;
        }

        /// <summary>
        /// Binds only the types clipboard data is made of: the host's drag-and-drop types, value types,
        /// arrays, lists and serialized Type objects. Any other type in the stream is refused.
        /// </summary>
        private sealed class ClipboardDataBinder : SerializationBinder
        {
            /// <summary>
            /// Type.GetType is called with throwOnError true, so an unresolvable name throws. The
            /// caller catches this and returns null.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName, true);
                if (type.Assembly == typeof(InstrumentClipboardData).Assembly || type.IsValueType || type.IsArray ||
                    (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) || type.FullName == "System.UnitySerializationHolder")
                {
                    return type;
                }
                throw new SerializationException(typeName);
            }
        }

        /// <summary>
        /// The stamp that must open a MemoryStream before GetInstrumentSelectionFromDataObject will
        /// deserialize it.
        /// </summary>
        public static Guid ManagedDataStamp { get; } = new Guid( //D98D9FD6-FA46-4716-A769-F3451DFBE4B4
                                0xD98D9FD6
                              , 0xFA46
                              , 0x4716
                              , 0xA7, 0x69, 0xF3, 0x45, 0x1D, 0xFB, 0xE4, 0xB4);
    }
}
