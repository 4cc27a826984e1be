/*
 * Declares the enums, structs, delegates and constants that the managed wrapper exchanges with the
 * native library. Enums passed across native calls are matched by their integer values, whether
 * explicit or taken from declaration order. The structs use default sequential layout with
 * fixed-size inline string buffers, so they marshal as fixed-size records. LorretorConst supplies
 * the library name used by every DllImport, and LorretorError lists the native status codes handed
 * to ErrorHandling.ManageError.
 */
using System;
using System.Runtime.InteropServices;

using System.Collections.Generic;

namespace Lorretor
{
    public enum NameSpace
    {
        Custom,
        Standard,
        _UndefinedNameSpace
    }

    public enum GenApiSchemaVersion
    {
        v1_0 = 1,
        v1_1 = 2,
        _Undefined = -1
    }

    public enum Endianess
    {
        BigEndian,
        LittleEndian,
        _UndefinedEndian
    }

    /// <summary>
    /// Sequential layout in declared order: X, Y, Type, then a 150-character inline text buffer.
    /// </summary>
    public struct DefectivePixel
    {
        public UInt64 X;           //< X-offset in image
        public UInt64 Y;           //< Y-offset in image
        public DefectType Type;         //< DefectType

        /// <summary>
        /// ByValTStr embeds the text in the struct; at most 149 characters fit, since the last slot
        /// holds the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 150)]
        public string TypeString;         //< Human readable type name
    };

    public enum DefectType
    {
        Leaky,  //< Leaky pixel
        Hot,    //< Hot pixel
        Cold    //< Cold pixel
    }

    public enum ConnectionState
    {
        Connected,
        Disconnected
    }

    public enum DeviceAccessStatus
    {
        UnknownAccessStatus = 0,
        AvailableReadWrite = 1,
        AvailableReadOnly = 2,
        Unreachable = 3,
        Busy = 4,
        AlreadyOpenReadWrite = 5,
        AlreadyOpenReadOnly = 6
    }

    /// <summary>
    /// Shape of the native device event callback: device handle, event id, and the context pointer
    /// given at registration.
    /// </summary>
    internal delegate void DeviceEventCallbackInterno(IntPtr hDevice, UInt64 eventId, IntPtr pContext);

    /// <summary>
    /// Native node callback signature; the context comes back as passed at registration.
    /// </summary>
    internal delegate void NodeCallbackInterno(IntPtr hNode, IntPtr pContext);

    public enum DisplayNotation
    {
        fnAutomatic = 0,
        fnFixed = 1,
        fnScientific = 2,
        _UndefinedEDisplayNotation = 3
    }

    public enum IncMode
    {
        noIncrement = 0,
        fixedIncrement = 1,
        listIncrement = 2
    }

    public enum LinkType
    {
        ctParentNodes,
        ctReadingChildren,
        ctWritingChildren,
        ctInvalidatingChildren,
        ctDependingNodes,
        ctTerminalNodes,
        ctValueChangingChildren
    }

    public enum AccessMode
    {
        /// <summary>
        /// No explicit values, so NI is 0 through RW at 4, followed by the two underscore entries
        /// at 5 and 6.
        /// </summary>
        NI, NA, WO, RO, RW,
        _UndefinedAccesMode, _CycleDetectAccesMode
    }

    public enum InputDirection
    {
        idFrom = 0,
        idTo = 1,
        idNone = 2
    }

    public enum CachingMode
    {
        NoCache = 0,
        WriteThrough = 1,
        WriteAround = 2,
        _UndefinedCachingMode = 3
    }

    internal static class LorretorConst {
        private const string LORRETOR_API_C_DLL_SUFFIX = "";
        /// <summary>
        /// Built only from constants, because a DllImport attribute argument must be a compile-time
        /// constant.
        /// </summary>
        public const string LORRETOR_API_C_DLL = "libLorretorApiC.so" + LORRETOR_API_C_DLL_SUFFIX;
        public const int LORRETOR_STRING_BASE_SIZE = 100;
    }

    internal enum LorretorError {
        /// <summary>
        /// Success is 0 and each later code takes the next integer, so native status values map by
        /// position, up to Timeout at 9.
        /// </summary>
        LorretorErrorSuccess,
        LorretorErrorError,
        LorretorErrorBadAlloc,
        LorretorErrorInvalidArgument,
        LorretorErrorOutOfRange,
        LorretorErrorProperty,
        LorretorErrorRuntime,
        LorretorErrorLogical,
        LorretorErrorAccess,
        LorretorErrorTimeout
    }

    public struct InterfaceInfo {
        /// <summary>
        /// Each 1024-character ByValTStr is stored inline in the struct and holds at most 1023
        /// characters plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string DisplayName;
        public UInt32 IpAddress;
        public UInt64 MacAddress;
        public UInt32 SubnetMask;
    }

    public struct DeviceInfo {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string Vendor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string Model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string UserDefinedName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string SerialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string Version;
        /// <summary>
        /// Marshaled as its int value, following the explicit 0 to 6 numbering of
        /// DeviceAccessStatus.
        /// </summary>
        public DeviceAccessStatus AccessStatus;
        public UInt32 IpAddress;
        public UInt32 SubnetMask;
        public UInt32 DefaultGateway;
        public UInt64 MacAddress; 
        /// <summary>
        /// Embedded inline as a whole InterfaceInfo struct, not as a pointer, so its two
        /// 1024-character buffers add to DeviceInfo's size.
        /// </summary>
        public InterfaceInfo InterfaceInfo;
    }

    public enum InterfaceType {
        /// <summary>
        /// Implicit values run from intfIValue at 0 to intfIPort at 11 in declaration order.
        /// </summary>
        intfIValue,
        intfIBase,
        intfIInteger,
        intfIBoolean,
        intfICommand,
        intfIFloat,
        intfIString,
        intfIRegister,
        intfICategory,
        intfIEnumeration,
        intfIEnumEntry,
        intfIPort
    }

    public enum Visibility
    {
        Beginner,
        Expert,
        Guru,
        Invisible,
        _UndefinedVisibility
    }

    public enum Representation
    {
        Linear,
        Logarithmic,
        Boolean,
        PureNumber,
        HexNumber,
        IPV4Address,
        MACAddress,
        _UndefindedRepresentation
    }

    /// <summary>
    /// PFNC pixel format codes. Mono32 and Float32 are in PFNC's custom range (high bit set): one
    /// 32-bit float per pixel, as the polarization results hold them.
    /// </summary>
    public enum PfncFormat : uint
    {
        InvalidPixelFormat = 0,
        Mono8 = 0x01080001,
        Mono16 = 0x01100007,
        BayerRG8 = 0x01080009,
        BayerRG16 = 0x0110002F,
        RGB8 = 0x02180014,
        Mono32 = 0x81200001,
        Float32 = 0x81200002
    }

    public enum PixelDepth
    {
        Bpp8 = 8,
        Bpp16 = 16
    }

    public enum PolarComponent
    {
        P0,
        P45,
        P90,
        P135
    }

    public enum PolarDemosaicingAlgorithm
    {
        /// <summary>
        /// Each 2x2 polarizer cell gives one pixel: the component is half the raw size.
        /// </summary>
        Subsampling,
        /// <summary>
        /// Bilinear interpolation between the cells: the component has the raw size.
        /// </summary>
        Bilinear
    }

}
