/*
 * Associates an integer index with a pair of instrument and variable information, and orders such
 * items by that index. The comparer sorts ascending by Index and places null before any item.
 */
using torneTec.Common.VariableAccessLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace torneTec.Visualization.Layouter
{
    internal class ChangeToItem
    {
        public ChangeToItem(int key, KeyValuePair<InstrumentCore, IVaVariableInfos> instrumentVariables)
        {
            Index = key;
            InstrumentVariables = instrumentVariables;
        }

        public int Index { get; }

        public KeyValuePair<InstrumentCore, IVaVariableInfos> InstrumentVariables { get; }
    }
    internal class ChangeToItemComparer : IComparer<ChangeToItem>
    {
        public int Compare(ChangeToItem x, ChangeToItem y)
        {
            var result = 0;

            // Two nulls compare equal, and items with equal Index also return 0. A null x gives -1
            // and a null y gives 1.
            if (x == null && y == null) { result = 0; }
            else if (x == null) { result = -1; }
            else if (y == null) { result = 1; }
            else if (x.Index < y.Index) { result = -1; }
            else if (x.Index > y.Index) { result = 1; }

            return result;
        }
    }

}
