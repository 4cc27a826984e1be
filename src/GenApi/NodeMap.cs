/*
 * Wraps a native node map handle: each member calls one function in the native library, passes the
 * returned status to ErrorHandling.ManageError, and gives any raw node handle to the shared
 * NodeFactory to get a managed node. Nodes are looked up by name (GetNode and its typed form) or
 * by position (GetNodes, which asks for the count first). Nothing is cached, so NumNodes and
 * GetNodes query the native side on every call. The class contains no code that releases the
 * handle.
 */
using System;
using System.Runtime.InteropServices;

using System.Collections.Generic;
using System.Text;

namespace Lorretor.GenApi
{
    internal class NodeMap : INodeMap
    {
        /// <summary>
        /// Native node map handle set at construction and passed as the first argument of every
        /// native call in this class.
        /// </summary>
        IntPtr _handle;
        /// <summary>
        /// Shared factory that turns the raw node handles returned by the lookups into managed node
        /// objects.
        /// </summary>
        NodeFactory _nodeFactory;

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODEMAP_GetNode(IntPtr hNodeMap, string nodeName, ref IntPtr hNode);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODEMAP_GetNumNodes(IntPtr hNodeMap, ref Int64 numNodes);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODEMAP_GetNodeByIndex(IntPtr hNodeMap, Int64 index, ref IntPtr hNode);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODEMAP_InvalidateNodes(IntPtr hNodeMap);
        
        /// <summary>
        /// Takes a caller buffer and its size by reference, the function shape that DeviceName
        /// hands to StringUtils.GetString.
        /// </summary>
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODEMAP_GetDeviceName(IntPtr hNodeMap, StringBuilder name, ref IntPtr pSize);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODEMAP_Poll(IntPtr hNodeMap, Int64 elapsedTime);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODEMAP_SaveToFile(IntPtr hNodeMap, string fileName);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODEMAP_LoadFromFile(IntPtr hNodeMap, string fileName);
        
        internal NodeMap(IntPtr hNodeMap, NodeFactory factory)
        {
            _handle = hNodeMap;
            _nodeFactory = factory;
        }

        public List<INode> GetNodes()
        {
            // The count is read first and bounds the index loop, so a map with 3 nodes costs 4
            // native calls: one count, then indices 0, 1 and 2.
            Int64 numNodes = 0;
            ErrorHandling.ManageError(NODEMAP_GetNumNodes(_handle, ref numNodes));

            List<INode> nodes = new List<INode>();

            // One handle variable is reused and overwritten on each pass; since IntPtr is a value
            // type, entries already wrapped by the factory are not affected.
            IntPtr hNode = IntPtr.Zero;
            for (Int64 i = 0; i < numNodes; i++)
            {
                ErrorHandling.ManageError(NODEMAP_GetNodeByIndex(_handle, i, ref hNode));
                nodes.Add(_nodeFactory.Node(hNode));
            }
            return nodes;
        }

        /// <summary>
        /// The name goes to the native lookup unchanged; an unknown name gives a zero handle, which
        /// the factory turns into null.
        /// </summary>
        public INode GetNode(string name)
        {
            IntPtr hNode = IntPtr.Zero;
            ErrorHandling.ManageError(NODEMAP_GetNode(_handle, name, ref hNode));
            return _nodeFactory.Node(hNode);
        }

        public T GetNode<T>(string name) where T : IValue
        {
            // Same native lookup as GetNode; only the factory call differs, using the overload
            // typed by T, which must implement IValue.
            IntPtr hNode = IntPtr.Zero;
            ErrorHandling.ManageError(NODEMAP_GetNode(_handle, name, ref hNode));
            return _nodeFactory.Node<T>(hNode);
        }

        public void InvalidateNodes()
        {
            ErrorHandling.ManageError(NODEMAP_InvalidateNodes(_handle));
        }

        public string DeviceName
        {
            get
            {
                // StringUtils.GetString receives the map handle and the native function that fills
                // the buffer.
                return StringUtils.GetString(_handle, NODEMAP_GetDeviceName);
            }
        }

        public void Poll(Int64 elapsedTime)
        {
            ErrorHandling.ManageError(NODEMAP_Poll(_handle, elapsedTime));
        }

        public Int64 NumNodes
        {
            get {
                Int64 numNodes = 0;
                // Read from the native side on every access rather than stored, so two reads can
                // differ if the map changes between them.
                ErrorHandling.ManageError(NODEMAP_GetNumNodes(_handle, ref numNodes));
                return numNodes;
            }
        }

        public void SaveToFile(string filename)
        {
            // The file name goes out unchanged with the default DllImport string marshaling, as no
            // CharSet is set.
            ErrorHandling.ManageError(NODEMAP_SaveToFile(_handle, filename));
        }

        public void LoadFromFile(string filename)
        {
            // Counterpart of SaveToFile, with the same marshaling of the file name.
            ErrorHandling.ManageError(NODEMAP_LoadFromFile(_handle, filename));
        }
    }
}
