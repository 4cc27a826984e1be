/*
 * Gives a boolean node a Value property. Reading it calls NODE_BooleanGetValue and writing it
 * calls NODE_BooleanSetValue, both with the inherited handle, and each status goes to
 * ErrorHandling.ManageError.
 */
using System;
using System.Runtime.InteropServices;

namespace Lorretor.GenApi
{
    class NodeBoolean : Node, IBoolean
    {
        public NodeBoolean()
        {
        }

        public bool Value
        {
            get
            {
                // Starts at false; the native call writes the current value into it by reference.
                bool value = false;
                ErrorHandling.ManageError(NODE_BooleanGetValue(_handle, ref value));
                return value;
            }
            set
            {
                ErrorHandling.ManageError(NODE_BooleanSetValue(_handle, value));
            }
        }

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_BooleanGetValue(IntPtr hNode, ref bool pValue);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_BooleanSetValue(IntPtr hNode, bool value);
    }
}
