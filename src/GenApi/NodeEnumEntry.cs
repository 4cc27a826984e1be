/*
 * Exposes one enumeration entry: its integer value, its symbolic name, its numeric value and its
 * self-clearing flag. Each read is a separate native call on the inherited handle, and errors are
 * routed through ErrorHandling.ManageError.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Lorretor.GenApi
{
    class NodeEnumEntry : Node, IEnumEntry
    {
        public NodeEnumEntry()
        {
        }

        public long Value
        {
            get
            {
                // Starts at long.MinValue; the native call writes the entry's integer value into
                // it.
                long value = long.MinValue;
                ErrorHandling.ManageError(NODE_EnumEntryGetValue(_handle, ref value));
                return value;
            }
        }

        public string SymbolicValue 
        {
            // The symbolic name is fetched through StringUtils.GetString with
            // NODE_EnumEntryGetSymbolic as the fill function.
            get { return StringUtils.GetString(_handle, NODE_EnumEntryGetSymbolic); }
        } 

        public double NumericValue
        {
            get
            {
                // Starts at double.MinValue; the native call writes the numeric value into it.
                double value = double.MinValue;
                ErrorHandling.ManageError(NODE_EnumEntryGetNumericValue(_handle, ref value));
                return value;
            }
        }

        public bool IsSelfClearing
        {
            get
            {
                bool value = false;
                ErrorHandling.ManageError(NODE_EnumEntryIsSelfClearing(_handle, ref value));
                return value;
            }
        }

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumEntryGetValue(IntPtr hNode, ref long value);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumEntryGetSymbolic(IntPtr hNode, StringBuilder symbolic, ref IntPtr pSize);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumEntryGetNumericValue(IntPtr hNode, ref double numericValue);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumEntryIsSelfClearing(IntPtr hNode, ref bool isSelfClearing);
    }
}
