/*
 * Wraps native node handles in managed node objects, and gives callers an ISystem through
 * SystemFactory. NodeFactory asks the native library for a handle's principal interface type,
 * looks up the delegate registered for that type, and builds the matching node class. Each new
 * node is initialized with its handle and with the factory that created it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Lorretor
{
    public static class SystemFactory
    {
        public static ISystem Create()
        {
            return new LorretorSystem();
        }
    }

    internal class NodeFactory
    {
        /// <summary>
        /// Each supported principal interface type maps to a delegate that builds its node class. A
        /// type with no entry here, such as intfIBase, makes the dictionary indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<InterfaceType, Func<nint, GenApi.INode>> dictionaryFactory;

        public NodeFactory()
        {
            dictionaryFactory = new Dictionary<InterfaceType, Func<nint, GenApi.INode>>()
            {
                { InterfaceType.intfIBoolean, (handle) => { return CreateNode<GenApi.NodeBoolean>(handle); } },
                { InterfaceType.intfICategory, (handle) => { return CreateNode<GenApi.NodeCategory>(handle); } },
                { InterfaceType.intfICommand, (handle) => { return CreateNode<GenApi.NodeCommand>(handle); } },
                { InterfaceType.intfIEnumEntry, (handle) => { return CreateNode<GenApi.NodeEnumEntry>(handle); } },
                { InterfaceType.intfIEnumeration, (handle) => { return CreateNode<GenApi.NodeEnumeration>(handle); } },
                { InterfaceType.intfIFloat, (handle) => { return CreateNode<GenApi.NodeFloat>(handle); } },
                { InterfaceType.intfIInteger, (handle) => { return CreateNode<GenApi.NodeInteger>(handle); } },
                { InterfaceType.intfIRegister, (handle) => { return CreateNode<GenApi.NodeRegister>(handle); } },
                { InterfaceType.intfIString, (handle) => { return CreateNode<GenApi.NodeString>(handle); } },
            };
        }

        /// <summary>
        /// Builds the node with its parameterless constructor, then passes the handle and this
        /// factory to Initialize.
        /// </summary>
        private T CreateNode<T>(nint handle) where T : GenApi.Node, new()
        {
            T node = new();
            node.Initialize(handle, this);
            return node;
        }

        public GenApi.INode Node(nint hNode)
        {
            // A zero handle returns null without calling into the native library.
            if (hNode == nint.Zero)
            {
                return null;
            }
            // intfIBase is only the starting value, because the native call writes the real type
            // through the ref argument; ManageError receives the call's return code.
            var interfaceType = InterfaceType.intfIBase;
            ErrorHandling.ManageError(NODE_GetPrincipalInterfaceType(hNode, ref interfaceType));

            return dictionaryFactory[interfaceType](hNode);
        }

        /// <summary>
        /// Works like Node but casts the result, so a wrong T, such as NodeFloat for an integer
        /// handle, throws InvalidCastException.
        /// </summary>
        public T Node<T>(nint hNode)
        {
            if (hNode == nint.Zero)
            {
                return default;
            }
            var interfaceType = InterfaceType.intfIBase;
            ErrorHandling.ManageError(NODE_GetPrincipalInterfaceType(hNode, ref interfaceType));

            var node = dictionaryFactory[interfaceType](hNode);

            return (T)node;
        }

        /// <summary>
        /// Calls the native library through P/Invoke.
        /// </summary>
        [DllImport("libLorretorApiC.so", EntryPoint = "NODE_GetPrincipalInterfaceType")]
        private static extern LorretorError NODE_GetPrincipalInterfaceType(nint hNode, ref InterfaceType interfaceType);
    }
}
