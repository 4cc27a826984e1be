/*
 * Lets a command node be triggered and checked. Execute forwards to NODE_CommandExecute and IsDone
 * reads a flag from NODE_CommandIsDone; neither waits on the other in managed code.
 */
using System;
using System.Runtime.InteropServices;

namespace Lorretor.GenApi
{
    class NodeCommand : Node, ICommand
    {
        public NodeCommand()
        {
        }

        public void Execute()
        {
            ErrorHandling.ManageError(NODE_CommandExecute(_handle));
        }

        public bool IsDone
        {
            get
            {
                bool isDone = false;
                ErrorHandling.ManageError(NODE_CommandIsDone(_handle, ref isDone));
                return isDone;
            }
        }

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_CommandExecute(IntPtr hNode);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_CommandIsDone(IntPtr hNode, ref bool isDone);
    }
}
