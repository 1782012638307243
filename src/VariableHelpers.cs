/*
 * Collects variable infos from instruments through their connection objects and filters library
 * elements by the variable characteristics and data types they support. GetVariablesForInstruments
 * gives one collection per instrument, while GetVariablesFromInstruments merges all variables into
 * one collection. It is also what the first method uses for the children of a group. Variable
 * infos from the clipboard or a data object come through the variable access manager, which is
 * fetched from the mode's service provider. The Release extension only empties a collection;
 * ReleaseFinal frees the COM object itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter._internal;

namespace torneTec.Visualization.Layouter
{
    /// <summary>Provides helpers to get and use Variables and Variabletypes as DataType information</summary>
    internal static class VariableHelpers
    {
        /// <summary> Creates a list of compatible Instruments depending on the given Variables</summary>
        /// <param name="inpElements">Input list of possible candidates</param>
        /// <param name="vvi">Variables</param>
        /// <returns>List of compatible instruments</returns>
        public static List<ILibraryElement> GetCompatibleInstruments(List<ILibraryElement> inpElements, IVaVariableInfos vvi)
        {
            var result = new List<ILibraryElement>();

            // This sorts the caller's list in place, so the caller sees the new order, and the
            // result keeps that sorted order.
            inpElements.Sort(new LibComparer());

            // A null vvi gives an empty list. A vvi with Count 0 lets every element through,
            // because the inner loop never runs.
            if (vvi != null)
            {
                foreach (ILibraryElement lib in inpElements)
                {
                    var add = true;
                    // The loop does not stop when a check fails. An element is kept only if it
                    // supports both the characteristic and the data type of every variable. For
                    // example, with two variables where the second has an unsupported data type,
                    // the element is dropped.
                    for (var cIndex = 0; cIndex < vvi.Count; cIndex++)
                    {
                        IVaVariableInfo variable = vvi.Item(cIndex);

                        // Test each variable for data type and type
                        if (!lib.IsMainVariableSupported((int)variable.VariableCharacteristics) ||
                            !lib.IsDataTypeSupported((int)variable.DataType))
                        {
                            add = false;
                        }
                    }
                    if (add)
                    {
                        result.Add(lib);
                    }
                }
            }

            return result;
        }

        public static IVaVariableAccessManager GetVarAccessManager()
        {
            return ModeBase.GetServiceFromServiceProvider<IVaVariableAccessManager>();
        }

        /// <summary>
        /// Every element must be an InstrumentCore. Anything else leaves inst null, and the
        /// attribute access below throws NullReferenceException. The result holds one pair for each
        /// qualifying instrument that produced at least one variable.
        /// </summary>
        public static List<KeyValuePair<InstrumentCore, IVaVariableInfos>> GetVariablesForInstruments(object[] instruments, bool selectedVariablesOnly = false, bool addChildren = false)
        {
            var result = new List<KeyValuePair<InstrumentCore, IVaVariableInfos>>();
            // infos is reset to null only after it has been added to the result. If a collection
            // turns out empty, it is not reset, and the next qualifying instrument's variables are
            // added into that same object.
            IVaVariableInfos infos = null;
            foreach (var oneItem in instruments)
            {
                var inst = oneItem as InstrumentCore;
                IInstrumentAttributes instAttr = inst.InstrumentAttributes;
                // An instrument qualifies if its attributes allow a type change or, when
                // addChildren is true, if it is a group. A group that has attributes goes to the
                // direct branch below, even if it does not support a type change.
                if ((instAttr != null && instAttr.SupportsChangeType) || (addChildren && inst is GroupInstrumentCore))
                {
                    // Null attributes can only get here through the group path. The children's
                    // variables are merged into one collection by GetVariablesFromInstruments, not
                    // split into pairs for each child.
                    if (instAttr == null)
                    {
                        // Get from Child
                        var children = new List<object>();
                        foreach (var child in inst.Childs)
                        {
                            children.Add(child);
                        }
                        IVaVariableInfos childInfos = GetVariablesFromInstruments(children.ToArray(), selectedVariablesOnly, addChildren);

                        if (childInfos != null)
                        {
                            if (infos == null)
                            {
                                infos = childInfos;
                            }
                            else
                            {
                                foreach (IVaVariableInfo variable in childInfos)
                                {
                                    infos.Add(variable);
                                }
                            }
                        }
                        if (infos != null && infos.Count > 0)
                        {
                            // The pair takes the collection as it is now, and infos is cleared so
                            // the next instrument starts a new one.
                            result.Add(new KeyValuePair<InstrumentCore, IVaVariableInfos>(inst, infos));
                            infos = null;
                        }
                    }
                    else
                    {
                        // Get Variables direct
                        if (inst is IConnectableInstrument ci)
                        {
                            IConnectionObject conObj = ci.ConnectionObject;
                            if (conObj != null && conObj.ConnectedVariables != null)
                            {
                                IVaVariableInfos curInfos;
                                if (selectedVariablesOnly)
                                {
                                    // If nothing is selected, the selected collection is emptied
                                    // with Release, which removes its entries but does not free
                                    // the COM object, and then the method uses all connected
                                    // variables instead.
                                    curInfos = ci.ConnectionObject.SelectedVariables;
                                    // If none is selected, select all
                                    if (curInfos.Count == 0)
                                    {
                                        curInfos.Release();
                                        curInfos = ci.ConnectionObject.ConnectedVariables;
                                    }
                                }
                                else
                                {
                                    curInfos = ci.ConnectionObject.ConnectedVariables;
                                }
                                if (infos == null)
                                {
                                    infos = curInfos;
                                }
                                else
                                {
                                    foreach (IVaVariableInfo variable in curInfos)
                                    {
                                        infos.Add(variable);
                                    }
                                }
                                if (infos != null && infos.Count > 0)
                                {
                                    result.Add(new KeyValuePair<InstrumentCore, IVaVariableInfos>(inst, infos));
                                    infos = null;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>Get Variables from the given object list</summary>
        /// <param name="instruments">Instrument list</param>
        /// <param name="selectedVariablesOnly">If true only the selected variables are taken, otherwise all variables</param>
        /// <param name="addChildren">If true variables also from children are also taken</param>
        /// <returns>List with all Variable(info)s</returns>
        public static IVaVariableInfos GetVariablesFromInstruments(object[] instruments, bool selectedVariablesOnly = false, bool addChildren = false)
        {
            // Returns null when no instrument contributes variables. Otherwise the first
            // collection found becomes the result object, and variables from later instruments are
            // appended to it.
            IVaVariableInfos result = null;
            foreach (var oneItem in instruments)
            {
                var inst = oneItem as InstrumentCore;
                IInstrumentAttributes instAttr = inst.InstrumentAttributes;
                if ((instAttr != null && instAttr.SupportsChangeType) || (addChildren && inst is GroupInstrumentCore))
                {
                    if (instAttr == null)
                    {
                        // Get from Child
                        var children = new List<object>();
                        foreach (var child in inst.Childs)
                        {
                            children.Add(child);
                        }
                        IVaVariableInfos childInfos = GetVariablesFromInstruments(children.ToArray(), selectedVariablesOnly, addChildren);
                        if (childInfos != null)
                        {
                            if (result == null)
                            {
                                // The children's collection itself becomes the result, so
                                // everything found later is added into that object.
                                result = childInfos;
                            }
                            else
                            {
                                foreach (IVaVariableInfo variable in childInfos)
                                {
                                    result.Add(variable);
                                }
                            }
                        }
                    }
                    // This check is not inside an else, unlike in GetVariablesForInstruments. A
                    // group without attributes that is also connectable adds both its children's
                    // variables and its own.
                    if (inst is IConnectableInstrument ci)
                    {
                        IConnectionObject conObj = ci.ConnectionObject;
                        if (conObj != null && conObj.ConnectedVariables != null)
                        {
                            IVaVariableInfos curInfos;
                            if (selectedVariablesOnly)
                            {
                                curInfos = ci.ConnectionObject.SelectedVariables;
                                // If none is selected, select all
                                if (curInfos.Count == 0)
                                {
                                    curInfos.Release();
                                    curInfos = ci.ConnectionObject.ConnectedVariables;
                                }
                            }
                            else
                            {
                                curInfos = ci.ConnectionObject.ConnectedVariables;
                            }
                            if (result == null)
                            {
                                result = curInfos;
                            }
                            else
                            {
                                foreach (IVaVariableInfo variable in curInfos)
                                {
                                    result.Add(variable);
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        public static IVaVariableInfos GetVarInfosFromClipboard()
        {
            // System.Windows.Forms.Clipboard must be used from an STA thread. The data object it
            // returns is handed to the conversion below.
            return GetVarInfosFromDataObject(System.Windows.Forms.Clipboard.GetDataObject());
        }

        public static IVaVariableInfos GetVarInfosFromDataObject(System.Windows.Forms.IDataObject data)
        {
            IVaVariableInfos result = null;
            IVaVariableAccessManager varAccessMgr = GetVarAccessManager();
            if (varAccessMgr != null)
            {
                IVaVariableDataObject vardata = null;
                // Any exception from the conversion is swallowed. Null is returned if there is no
                // access manager, if the conversion throws, or if it yields no variable data
                // object.
                try
                {
                    vardata = varAccessMgr.GetVariableDataObject(data);
                }
                catch (Exception)
                {
                }
                if (vardata != null)
                {
                    result = vardata.VariableInfos;
                }
            }
            return result;
        }

        /// <summary>Releases the given IVaVariableInfos content</summary>
        /// <param name="vvi">An IVaVariableInfos</param>
        internal static void Release(this IVaVariableInfos vvi)
        {
            if (vvi != null)
            {
                // Entries are removed from the last index down to 0, so removing one never shifts
                // the indices of those still to be removed. The collection object itself stays
                // alive.
                for (int ind = vvi.Count - 1; ind >= 0; ind--)
                {
                    vvi.Remove(ind);
                }
            }
        }

        /// <summary>Releases the given IVaVariableInfos content and frees it</summary>
        /// <param name="vvi">An IVaVariableInfos</param>
        internal static void ReleaseFinal(this IVaVariableInfos vvi)
        {
            // Objects that are not COM objects are left alone. For a COM object, ReleaseComObject
            // lowers the runtime-callable wrapper's reference count, so the object must not be
            // used afterwards.
            if (vvi != null && Marshal.IsComObject(vvi))
            {
                Marshal.ReleaseComObject(vvi);
            }
        }

        /// <summary>Release one IVaVariableInfo</summary>
        internal static void ReleaseFinal(this IVaVariableInfo va)
        {
            if (va != null && Marshal.IsComObject(va))
            {
                Marshal.ReleaseComObject(va);
            }
        }
    }
}
