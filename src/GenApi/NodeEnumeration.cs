/*
 * Exposes an enumeration node: its symbolic names, its entries as IEnumEntry objects, its current
 * integer value and entry lookups by name or integer. Lists are built by reading a long count and
 * then fetching each item by a long index. Entry handles are wrapped through the inherited factory
 * and cast to IEnumEntry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Lorretor.GenApi
{
    class NodeEnumeration : Node, IEnumeration
    {
        public NodeEnumeration()
        {
        }

        public List<string> GetSymbolics()
        {
            List<string> results = new List<string>();

            // Starts at long.MinValue, so an unwritten or non-positive count skips the loop below
            // and returns an empty list.
            long numofSymbolics = long.MinValue;
            ErrorHandling.ManageError(NODE_EnumerationGetSymbolicsNum(_handle, ref numofSymbolics));

            // Here the index stays a long all the way into the native call; there is no narrowing
            // to int as in Node.
            for(long i = 0; i < numofSymbolics; i++)
            {
                // GetString tells the native side the builder's real capacity and grows it until
                // the whole name fits; a fresh builder per index keeps one name from leaking into
                // the next.
                results.Add(StringUtils.GetString(_handle, (IntPtr hNode, StringBuilder stringBuilder, ref IntPtr size) => NODE_EnumerationGetSymbolicByIndex(hNode, i, stringBuilder, ref size)));
            }

            return results;
        }

        /// <summary>
        /// Each entry handle goes through _factory.Node and is then cast to IEnumEntry. The cast
        /// throws InvalidCastException if the returned object does not implement IEnumEntry. A
        /// count of 0 or less returns an empty list.
        /// </summary>
        public List<IEnumEntry> GetEnumEntries()
        {
            List<IEnumEntry> results = new List<IEnumEntry>();
            long numOfEntries = long.MinValue;
            ErrorHandling.ManageError(NODE_EnumerationGetEntriesNum(_handle, ref numOfEntries));
            IntPtr entry = IntPtr.Zero;
            for (long i = 0; i < numOfEntries; i++)
            {
                // Reset to zero before each call, so every index starts from a zero handle.
                entry = IntPtr.Zero;
                ErrorHandling.ManageError(NODE_EnumerationGetEntryByIndex(_handle, i, ref entry));
                results.Add((IEnumEntry)_factory.Node(entry));
            }
            return results;
        }

        /// <summary>
        /// Reading starts at long.MinValue and takes the value the native call writes back; setting
        /// passes the new integer straight to native code.
        /// </summary>
        public long IntValue 
        { 
            get
            {
                long iValue = long.MinValue;
                ErrorHandling.ManageError(NODE_EnumerationGetIntValue(_handle, ref iValue));
                return iValue;
            }
            set
            {
                ErrorHandling.ManageError(NODE_EnumerationSetIntValue(_handle, value));
            }
        }

        /// <summary>
        /// The name is marshaled as ANSI. The handle found is wrapped by the factory and cast to
        /// IEnumEntry, with the same cast rule as GetEnumEntries.
        /// </summary>
        public IEnumEntry GetEntryByName(string name)
        {
            IntPtr entry = IntPtr.Zero;
            ErrorHandling.ManageError(NODE_EnumerationGetEntryByName(_handle, name, ref entry));
            return (IEnumEntry)_factory.Node(entry);
        }

        /// <summary>
        /// Same as GetEntryByName, except the entry is looked up by its integer value.
        /// </summary>
        public IEnumEntry GetEntryByIntValue(long value)
        {
            IntPtr entry = IntPtr.Zero;
            ErrorHandling.ManageError(NODE_EnumerationGetEntryByIntValue(_handle, value, ref entry));
            return (IEnumEntry)_factory.Node(entry);
        }

        /// <summary>
        /// Each read asks native code for the current entry handle and wraps it again through the
        /// factory.
        /// </summary>
        public IEnumEntry CurrentEntry 
        {
            get 
            {
                IntPtr entry = IntPtr.Zero;
                ErrorHandling.ManageError(NODE_EnumerationGetCurrentEntry(_handle, ref entry));
                return (IEnumEntry)_factory.Node(entry);
            }
        }

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumerationGetSymbolicsNum(IntPtr hNode, ref long numOfSymbolics);

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumerationGetSymbolicByIndex(IntPtr hNode, long index, StringBuilder name, ref IntPtr pSize);

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumerationGetEntriesNum(IntPtr hNode, ref long numOfEntries);

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumerationGetEntryByIndex(IntPtr hNode, long index, ref IntPtr phEntry);

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumerationSetIntValue(IntPtr hNode, long value);

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumerationGetIntValue(IntPtr hNode, ref long value);

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumerationGetEntryByName(IntPtr hNode, string name, ref IntPtr phEntry);

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumerationGetEntryByIntValue(IntPtr hNode, long value, ref IntPtr phEntry);

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_EnumerationGetCurrentEntry(IntPtr hNode, ref IntPtr phEntry);


    }
}
