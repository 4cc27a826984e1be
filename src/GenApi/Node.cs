/*
 * Wraps a native node handle from the LorretorApiC library and exposes its metadata, its relations
 * and its value as text through managed properties and methods. Each member passes _handle to a
 * P/Invoke entry point and hands the returned status to ErrorHandling.ManageError. Text comes back
 * through StringUtils.GetString. Handles of related nodes are wrapped through the NodeFactory
 * given to Initialize. Until Initialize runs, every call passes a zero handle to the native side.
 * Change notifications go through one static native callback, and each subscribed handler gets its
 * own GCHandle context, kept in a dictionary so it can be deregistered and freed later.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Lorretor.GenApi
{
    /// <summary>
    /// Implements INode and ISelector over the same handle, so the selector queries are callable on
    /// every node, whatever IsSelector reports.
    /// </summary>
    class Node : INode, ISelector
    {
        /// <summary>
        /// All imports bind to LorretorApiC. CharSet.Ansi makes string and StringBuilder parameters
        /// marshal as narrow ANSI text. Sizes and counts declared as ref IntPtr reach the native
        /// side as pointers to pointer-sized integers.
        /// </summary>
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetName(IntPtr hNode, StringBuilder name, ref IntPtr pSize);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetNamSpace(IntPtr hNode, ref  NameSpace nameSpace);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetVisibility(IntPtr hNode, ref Visibility visibility);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_InvalidateNode(IntPtr hNode);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_IsCachable(IntPtr hNode, ref bool isCachable);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_IsAccessModeCacheable(IntPtr hNode, ref bool isAccessModeCacheable);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetCachingMode(IntPtr hNode, ref CachingMode cachingMode);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetPollingTime(IntPtr hNode, ref long pollingTime);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetToolTip(IntPtr hNode, StringBuilder toolTip, ref IntPtr pSize);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetDescription(IntPtr hNode, StringBuilder description, ref IntPtr pSize);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetDisplayName(IntPtr hNode, StringBuilder displayName, ref IntPtr pSize);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetDeviceName(IntPtr hNode, StringBuilder deviceName, ref IntPtr pSize);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetChildrenNum(IntPtr hNode, LinkType linkType, ref IntPtr pNumChildren);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetChildrenByIndex(IntPtr hNode, int index, LinkType linkType, ref IntPtr phNodeChildren);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetParentNum(IntPtr hNode, ref IntPtr pNumParent);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetParentByIndex(IntPtr hNode, int index, ref IntPtr phNodeParent);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetNodeMap(IntPtr hNode, ref IntPtr phNodeMap);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetEventId(IntPtr hNode, StringBuilder eventId, ref IntPtr pSize);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_IsStreamable(IntPtr hNode, ref bool isStreamable);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetPropertyNamesNum(IntPtr hNode, ref IntPtr pNumOfProperty);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetPropertyNameByIndex(IntPtr hNode, int index, StringBuilder propertyName, ref IntPtr pSize);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetProperty(IntPtr hNode, string propertyName, StringBuilder values, ref IntPtr pSizeValue, StringBuilder attributes, ref IntPtr pSizeAttributes);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_ImposedAccessMode(IntPtr hNode, AccessMode imposedAccessMode);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_ImposedVisibility(IntPtr hNode, Visibility imposedVisibility);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetAlias(IntPtr hNode, ref IntPtr pAlias);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetCastAlias(IntPtr hNode, ref IntPtr pAlias);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetDocuURL(IntPtr hNode, StringBuilder docuURL, ref IntPtr pSize);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_IsDeprecated(IntPtr hNode, ref bool pIsDeprecated);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetPrincipalInterfaceType(IntPtr hNode, ref InterfaceType pInterfaceType);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_IsFeature(IntPtr hNode, ref bool pIsFeature);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_GetAccessMode(IntPtr hNode, ref AccessMode accessMode);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_FromString(IntPtr hNode, string value);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_ToString(IntPtr hNode, StringBuilder value, ref IntPtr pSize);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_IsValueCacheValid(IntPtr hNode, ref bool pIsCacheValid);
        /// <summary>
        /// These four availability checks bind to exports named without the NODE_ prefix, so their
        /// entry-point names must match exactly as written here.
        /// </summary>
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError IsNodeReadable(IntPtr hNode, ref bool pIsReadable);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError IsNodeWritable(IntPtr hNode, ref bool pIsWritable);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError IsNodeImplemented(IntPtr hNode, ref bool pIsImplemented);

        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError IsNodeAvailable(IntPtr hNode, ref bool pIsAvailable);

        /// <summary>
        /// The delegate passed here is marshaled as a function pointer, and the context pointer is
        /// handed back to it on each notification.
        /// </summary>
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_RegisterCallback(IntPtr hNode, NodeCallbackInterno callback, IntPtr context, ref IntPtr hNodeCallback);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_DeregisterCallback(IntPtr hNode, IntPtr hNodeCallback);

        /// <summary>
        /// The selector imports exchange counts and indexes as long rather than IntPtr.
        /// </summary>
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_SelectorIsSelector(IntPtr hNode, ref bool isSelector);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_SelectorGetSelectedFeaturesNum(IntPtr hNode, ref long numofSelected);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_SelectorGetSelectedFeatureByIndex(IntPtr hNode, long index, ref IntPtr phFeature);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_SelectorGetSelectingFeaturesNum(IntPtr hNode, ref long numofSelecting);
        [DllImport("LorretorApiC", CharSet = CharSet.Ansi)]
        private static extern LorretorError NODE_SelectorGetSelectingFeatureByIndex(IntPtr hNode, long index, ref IntPtr phFeature);

        /// <summary>
        /// The native node handle every member forwards; it stays zero until Initialize sets it.
        /// </summary>
        protected IntPtr _handle;
        /// <summary>
        /// Wraps the handles that native calls return (children, parents, aliases, features) and is
        /// handed on to each NodeMap this class creates.
        /// </summary>
        protected NodeFactory _factory;
        /// <summary>
        /// Keyed by handler so remove can find the native callback handle to deregister and the
        /// context handle to free; adding the same handler twice throws because Dictionary.Add
        /// rejects duplicate keys.
        /// </summary>
        private Dictionary<NodeChangedEventHandler, (IntPtr, GCHandle)> _myCallbacks = new Dictionary<NodeChangedEventHandler, (IntPtr, GCHandle)>();

        /// <summary>
        /// Held in a static field so the delegate handed to native code stays reachable.
        /// </summary>
        private static readonly NodeCallbackInterno nodeChangedCallback = NodeChangedDirector;

        /// <summary>
        /// Parameterless so a factory can construct the instance first and bind it with Initialize
        /// afterwards; starting at zero is what lets that first Initialize call take effect.
        /// </summary>
        internal Node() 
        {
            _handle = IntPtr.Zero;
        }

        internal void Initialize(IntPtr ptr, NodeFactory factory)
        {
            // Binding happens only once. For example, Initialize(A, f) followed by Initialize(B,
            // g) keeps A and f. A first call with IntPtr.Zero leaves the node unbound, so a later
            // call can still bind it.
            if (_handle == IntPtr.Zero)
            {
                _handle = ptr;
                _factory = factory;
            }
        }

        /// <summary>
        /// The name is fetched from native code on every read; nothing is stored on the managed
        /// side.
        /// </summary>
        public string Name
        {
            get { return StringUtils.GetString(_handle, NODE_GetName); }
        }

        public NameSpace NameSpace
        {
            get 
            {
                // Starts at the undefined member; the native call receives it by reference and
                // writes the namespace into it.
                NameSpace value = NameSpace._UndefinedNameSpace;
                ErrorHandling.ManageError(NODE_GetNamSpace(_handle, ref value));
                return value;
            }
        }

        public Visibility Visibility
        {
            get
            {
                Visibility value = Visibility._UndefinedVisibility;
                ErrorHandling.ManageError(NODE_GetVisibility(_handle, ref value));
                return value;
            }
        }

        /// <summary>
        /// This class holds no managed copy of node values, so invalidation happens entirely on the
        /// native side.
        /// </summary>
        public void Invalidate()
        {
            ErrorHandling.ManageError(NODE_InvalidateNode(_handle));
        }

        public bool IsCachable
        {
            get
            {
                bool value = false;
                ErrorHandling.ManageError(NODE_IsCachable(_handle, ref value));
                return value;
            }
        }

        public bool IsAccessModeCacheable
        {
            get
            {
                bool value = false;
                ErrorHandling.ManageError(NODE_IsAccessModeCacheable(_handle, ref value));
                return value;
            }
        }

        public CachingMode CachingMode
        {
            get
            {
                CachingMode value = CachingMode._UndefinedCachingMode;
                ErrorHandling.ManageError(NODE_GetCachingMode(_handle, ref value));
                return value;
            }
        }

        /// <summary>
        /// Read as a 64-bit value by reference; the class applies no conversion to it.
        /// </summary>
        public long PollingTime
        {
            get
            {
                long value = 0;
                ErrorHandling.ManageError(NODE_GetPollingTime(_handle, ref value));
                return value;
            }
        }

        public string ToolTip
        {
            get { return StringUtils.GetString(_handle, NODE_GetToolTip); }
        }

        public string Description
        {
            get { return StringUtils.GetString(_handle, NODE_GetDescription); }
        }

        public string DisplayName
        {
            get { return StringUtils.GetString(_handle, NODE_GetDisplayName); }
        }

        public string DeviceName
        {
            get { return StringUtils.GetString(_handle, NODE_GetDeviceName); }
        }

        /// <summary>
        /// Builds a new list on each call. The native count comes back pointer-sized and is
        /// compared through ToInt64, while each index is narrowed to int for the by-index call. For
        /// example, a count of 3 fetches indexes 0, 1 and 2 and wraps each handle with
        /// _factory.Node; a count of 0 returns an empty list.
        /// </summary>
        public List<INode> GetChildrens(LinkType linkType)
        {
            List<INode> childrens = new List<INode>();

            IntPtr numChildrens = IntPtr.Zero;
            ErrorHandling.ManageError(NODE_GetChildrenNum(_handle, linkType, ref numChildrens));

            for (long i = 0; i < numChildrens.ToInt64(); i++)
            {
                IntPtr handle = IntPtr.Zero;
                ErrorHandling.ManageError(NODE_GetChildrenByIndex(_handle, (int)i, linkType, ref handle));
                childrens.Add(_factory.Node(handle));
            }
            return childrens;
        }

        /// <summary>
        /// Works like GetChildrens, but takes no link type, so all parents the native side reports
        /// are returned.
        /// </summary>
        public List<INode> GetParents() 
        { 
            List<INode> parents = new List<INode>();

            IntPtr numParents = IntPtr.Zero;
            ErrorHandling.ManageError(NODE_GetParentNum(_handle, ref numParents));

            for (long i = 0; i < numParents.ToInt64(); i++)
            {
                IntPtr handle = IntPtr.Zero;
                ErrorHandling.ManageError(NODE_GetParentByIndex(_handle, (int)i, ref handle));
                parents.Add(_factory.Node(handle));
            }
            return parents;
        }

        /// <summary>
        /// Each handler gets its own native registration and its own context handle pointing at
        /// this node and that handler.
        /// </summary>
        public event NodeChangedEventHandler NodeChanged
        {
            add
            {
                // A null handler is ignored, so it creates neither a native registration nor a
                // dictionary entry.
                if (value == null)
                    return;

                // GCHandle.Alloc keeps this node and the handler reachable for the native callback
                // until remove frees it.
                GCHandle context = GCHandle.Alloc(Tuple.Create(this, value));
                // The raw pointer is what NodeChangedDirector later turns back into the same
                // GCHandle with FromIntPtr.
                IntPtr pContext = GCHandle.ToIntPtr(context);
                IntPtr NodeCallbackHandle = IntPtr.Zero;
                // The static delegate field is passed rather than a fresh method group, so the
                // function pointer given to native code belongs to a delegate that is never
                // collected.
                ErrorHandling.ManageError(NODE_RegisterCallback(_handle, nodeChangedCallback, pContext, ref NodeCallbackHandle));
                // Recorded so remove can look up the native callback handle and free the context.
                _myCallbacks.Add(value, (NodeCallbackHandle, context));
            }
            remove
            {
                // A non-null handler that was never added makes the dictionary lookup below throw
                // KeyNotFoundException before any native call is made.
                if (value == null)
                    return;

                (IntPtr callbackHandle, GCHandle context) = _myCallbacks[value];
                // Deregistering comes before context.Free, so the context pointer is never freed
                // while it is still registered with the native side.
                ErrorHandling.ManageError(NODE_DeregisterCallback(_handle, callbackHandle));
                _myCallbacks.Remove(value);
                context.Free();
            }
        }

        /// <summary>
        /// Each read creates a new NodeMap wrapper around the handle returned by native code; the
        /// wrapper is not cached.
        /// </summary>
        public INodeMap NodeMap
        {
            get
            {
                IntPtr hNodeMap = IntPtr.Zero;
                ErrorHandling.ManageError(NODE_GetNodeMap(_handle, ref hNodeMap));
                return new NodeMap(hNodeMap, _factory);
            }
        }

        public string EventId
        {
            get { return StringUtils.GetString(_handle, NODE_GetEventId); }
        }

        /// <summary>
        /// Returns whatever flag the native call writes; false is only the starting value.
        /// </summary>
        public bool IsStreamable
        { 
            get
            {
                bool isStreamable = false;
                ErrorHandling.ManageError(NODE_IsStreamable(_handle, ref isStreamable));
                return isStreamable;
            }
        }
 
        /// <summary>
        /// The count comes back pointer-sized. For each index, the lambda adapts
        /// NODE_GetPropertyNameByIndex to the three-argument shape StringUtils.GetString expects,
        /// fixing the current index i (narrowed to int). A count of 0 returns an empty list.
        /// </summary>
        public List<string> PropertyNames()
        {
            List<string> ListOfPropertyNames = new List<string>();

            IntPtr PropertyCount = IntPtr.Zero;
            ErrorHandling.ManageError(NODE_GetPropertyNamesNum(_handle, ref PropertyCount));

            for (long i = 0; i < PropertyCount.ToInt64(); i++)
            {
                ListOfPropertyNames.Add(StringUtils.GetString(_handle, (IntPtr h, StringBuilder sb, ref IntPtr size) => NODE_GetPropertyNameByIndex(h, (int)i, sb, ref size)));
            }

            return ListOfPropertyNames;
        }



        /// <summary>
        /// Both this method and GetPropertyAttributes go through GetProperty, which always fetches
        /// the value and the attributes together and returns only one of them.
        /// </summary>
        public string GetPropertyValue(string propertyName)
        {
            return GetProperty(propertyName, true);
        }

        public string GetPropertyAttributes(string propertyName)
        {
            return GetProperty(propertyName, false);
        }

        /// <summary>
        /// Fetches a property's value and attribute text into two builders of equal size, enlarging
        /// both until neither reported count fills the offered size.
        /// </summary>
        private string GetProperty(string propertyName, bool wantPropertyValue)
        {
            IntPtr numCaracteres;
            StringBuilder propertyValue = new StringBuilder();

            IntPtr numCaracteresAtributos;
            StringBuilder propertyAttributes = new StringBuilder();
            int tamaño = 0;
            int i = 0;
            do
            {
                // On pass i the offered size is LORRETOR_STRING_BASE_SIZE * i. If the base is B,
                // the first pass offers B and the second offers 2B. A pass repeats only if either
                // count written back equals the size offered.
                i++;
                tamaño = LorretorConst.LORRETOR_STRING_BASE_SIZE * i;
                numCaracteres = (IntPtr)tamaño;
                numCaracteresAtributos = (IntPtr)tamaño;
                // Both builders are reused across passes; setting Capacity gives each room for the
                // size that is about to be reported to the native side.
                propertyValue.Capacity = tamaño;
                propertyAttributes.Capacity = tamaño;
                // The sizes are passed by reference, so the counts the loop condition tests are
                // the ones the native call wrote back in this pass.
                ErrorHandling.ManageError(NODE_GetProperty(_handle, propertyName, propertyValue, ref numCaracteres, propertyAttributes, ref numCaracteresAtributos));
            }
            while ((numCaracteres.ToInt64() == tamaño) || (numCaracteresAtributos.ToInt64() == tamaño));

            // The flag only picks which buffer to return; both were filled by the same calls.
            if (wantPropertyValue)
                return propertyValue.ToString();
            else
                return propertyAttributes.ToString();
        }

        /// <summary>
        /// Forwards the requested mode to native code; this class keeps no record of imposed modes.
        /// </summary>
        public void ImposeAccessMode(AccessMode accessMode)
        {
            ErrorHandling.ManageError(NODE_ImposedAccessMode(_handle, accessMode));
        }

        public void ImposeVisibility(Visibility visibility)
        {
            ErrorHandling.ManageError(NODE_ImposedVisibility(_handle, visibility));
        }

        /// <summary>
        /// The returned handle goes to _factory.Node unchecked; GetCastAlias does the same with the
        /// cast-alias handle.
        /// </summary>
        public INode GetAlias()
        {
            IntPtr pAlias = IntPtr.Zero;
            ErrorHandling.ManageError(NODE_GetAlias(_handle, ref pAlias));
            return _factory.Node(pAlias);
        }

        public INode GetCastAlias()
        {
            IntPtr pAlias = IntPtr.Zero;
            ErrorHandling.ManageError(NODE_GetCastAlias(_handle, ref pAlias));
            return _factory.Node(pAlias);
        }

        public string DocuURL
        {
            get { return StringUtils.GetString(_handle, NODE_GetDocuURL); }
        }

        public bool IsDeprecated
        {
            get
            {
                bool pIsDeprecated = false;
                ErrorHandling.ManageError(NODE_IsDeprecated(_handle, ref pIsDeprecated));
                return pIsDeprecated;
            }
        }

        public InterfaceType InterfaceType
        {
            get
            {
                // Starts at intfIBase; the native call overwrites it with the node's principal
                // interface type.
                InterfaceType pInterfaceType = InterfaceType.intfIBase;
                ErrorHandling.ManageError(NODE_GetPrincipalInterfaceType(_handle, ref pInterfaceType));
                return pInterfaceType;
            }
        }

        /// <summary>
        /// Casting through object lets the compiler accept a cast from Node to a generic T. At run
        /// time, the cast throws InvalidCastException when this node's class does not implement T.
        /// </summary>
        public T TryGetAs<T>() where T : IValue
        {
            return (T)(object)this;
        }

        public bool IsFeature
        {
            get
            {
                bool IsFeature = false;
                ErrorHandling.ManageError(NODE_IsFeature(_handle, ref IsFeature));
                return IsFeature;
            }
        }

        /// <summary>
        /// Lets code holding this object through another interface get back the INode view of the
        /// same instance.
        /// </summary>
        public INode GetNode() { return this; }

        /// <summary>
        /// The text is marshaled as ANSI and parsed on the native side.
        /// </summary>
        public void FromString(string value)
        {
            ErrorHandling.ManageError(NODE_FromString(_handle, value));
        }

        /// <summary>
        /// Because this overrides object.ToString, string interpolation or a debugger display of a
        /// node makes a native call.
        /// </summary>
        public override string ToString() { return StringUtils.GetString(_handle, NODE_ToString); }

        public bool IsValueCacheValid
        {
            get 
            {
                bool pIsCacheValid = false;
                ErrorHandling.ManageError(NODE_IsValueCacheValid( _handle, ref pIsCacheValid));
                return pIsCacheValid;
            }
        }

        public AccessMode AccessMode
        {
            get
            {
                // Starts at the undefined member; the native call writes the current access mode
                // into it.
                AccessMode _AccessMode = AccessMode._UndefinedAccesMode;
                ErrorHandling.ManageError(NODE_GetAccessMode(_handle, ref _AccessMode));
                return _AccessMode;
            }
        }

        /// <summary>
        /// IsReadable, IsWritable, IsImplemented and IsAvailable each read one flag through the
        /// unprefixed exports, defaulting to false before the call writes it.
        /// </summary>
        public bool IsReadable
        {
            get 
            {
                bool pIsReadable = false;
                ErrorHandling.ManageError(IsNodeReadable(_handle, ref pIsReadable));
                return pIsReadable;
            }
        }

        public bool IsWritable
        {
            get 
            {
                bool pIsWritable = false;
                ErrorHandling.ManageError(IsNodeWritable(_handle, ref pIsWritable));
                return pIsWritable;
            }
        }

        public bool IsImplemented
        {
            get
            {
                bool pIsImplemented = false;
                ErrorHandling.ManageError(IsNodeImplemented(_handle, ref pIsImplemented));
                return pIsImplemented;
            }
        }

        public bool IsAvailable
        {
            get
            {
                bool pIsAvailable = false;
                ErrorHandling.ManageError(IsNodeAvailable(_handle, ref pIsAvailable));
                return pIsAvailable;
            }
        }

        /// <summary>
        /// Reports whether the native node acts as a selector; the selector lists below are queried
        /// either way.
        /// </summary>
        public bool IsSelector
        {
            get
            {
                bool value = false;
                ErrorHandling.ManageError(NODE_SelectorIsSelector(_handle, ref value));
                return value;
            }
        }

        public List<INode> GetSelectedFeatures()
        {
            // Get the number of the selected features
            List<INode> selectedFeatures = new List<INode>();
            // With long.MinValue as the starting count, a count left unwritten or any count of 0
            // or less makes the loop below run zero times, so the method returns an empty list.
            long numOfSelected = long.MinValue;
            ErrorHandling.ManageError(NODE_SelectorGetSelectedFeaturesNum(_handle, ref numOfSelected));
            IntPtr feature = IntPtr.Zero;
            for (long i = 0; i < numOfSelected; i++)
            {
                // Reset on each pass, so every native call starts from a zero handle.
                feature = IntPtr.Zero;
                ErrorHandling.ManageError(NODE_SelectorGetSelectedFeatureByIndex(_handle, i, ref feature));
                selectedFeatures.Add(_factory.Node(feature));
            }
            return selectedFeatures;
        }

        public List<INode> GetSelectingFeatures()
        {
            // Get the number of the selecting features
            List<INode> SelectingFeatures = new List<INode>();
            // Uses the same long.MinValue start as GetSelectedFeatures, so a count of 0 or less
            // gives an empty list.
            long numOfSelecting = long.MinValue;
            ErrorHandling.ManageError(NODE_SelectorGetSelectingFeaturesNum(_handle, ref numOfSelecting));
            IntPtr feature = IntPtr.Zero;
            // Get the selecting features
            for (long i = 0; i < numOfSelecting; i++)
            {
                feature = IntPtr.Zero;
                ErrorHandling.ManageError(NODE_SelectorGetSelectingFeatureByIndex(_handle, i, ref feature));
                SelectingFeatures.Add(_factory.Node(feature));
            }
            return SelectingFeatures;
        }

        /// <summary>
        /// Static so it can serve as the native callback for every node; the node and the handler
        /// of this registration are recovered from the context pointer that registration created
        /// with GCHandle.
        /// </summary>
        static void NodeChangedDirector(IntPtr hNode, IntPtr pContext)
        {
            // Converts the pointer made by GCHandle.ToIntPtr in the add accessor back into that
            // handle.
            GCHandle gcHandle = GCHandle.FromIntPtr(pContext);
            // The as-cast and null check make a context that does not point to a registration a
            // silent no-op.
            Tuple<Node, NodeChangedEventHandler> registration = gcHandle.Target as Tuple<Node, NodeChangedEventHandler>;
            // The handler receives the managed Node stored in the context, so subscribers get the
            // same object they subscribed on.
            if (registration != null)
                registration.Item2(registration.Item1);
        }
    }
}
