/*
 * Entry point to the native library. It initialises the native system, then enumerates interfaces
 * and devices and creates device and node-map wrappers. Enumeration uses a two-step protocol: one
 * native call runs the search, then a count call and repeated by-index calls read the stored
 * results into a managed list. One NodeFactory is created with the system and passed to every
 * device and node map it creates. Native teardown happens either in Dispose or, if Dispose was
 * never called, in the finalizer.
 */
using System;
using System.Collections.Generic;
using Lorretor.GenApi;

namespace Lorretor
{
	public interface ISystem : IDisposable
	{
		/// <summary>
		/// Each overload asks the native side to enumerate and then reads back its stored result
		/// list.
		/// Default timeout is 700, in whatever unit the native enumeration uses.
		/// </summary>
		public List<DeviceInfo> EnumerateDevices(UInt64 timeout = 700);
		/// <summary>
		/// Limits enumeration to the interfaces in the list, passing them to the native side as an
		/// array plus a count.
		/// </summary>
		public List<DeviceInfo> EnumerateDevices(List<InterfaceInfo> ItfInfoList, UInt64 timeout = 700);
		/// <summary>
		/// Limits enumeration to one interface.
		/// </summary>
		public List<DeviceInfo> EnumerateDevices(InterfaceInfo itfInfo, UInt64 timeout = 700);
		IDevice CreateDevice(DeviceInfo deviceInfo);
		INodeMap GetNodeMap();
		public List<InterfaceInfo> EnumerateInterfaces();
		INodeMap GetInterfaceNodeMap(InterfaceInfo itfInfo);
	}

	/// <summary>
	/// The single NodeFactory made in the constructor is shared by every NodeMap and LorretorDevice
	/// this system creates.
	/// </summary>
	internal class LorretorSystem : ISystem
	{
		NodeFactory _nodeFactory;
		/// <summary>
		/// Set only after SYS_Dispose succeeds, so the finalizer skips teardown that Dispose
		/// already did.
		/// </summary>
		bool _disposed;

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_Initialize")]
		private static extern LorretorError SYS_Initialize();

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_Dispose")]
		private static extern LorretorError SYS_Dispose();

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_EnumerateDevices")]
		private static extern LorretorError SYS_EnumerateDevices(UInt64 timeout); 
		
		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_EnumerateDevicesByInterface")]
		private static extern LorretorError SYS_EnumerateDevicesByInterface(InterfaceInfo itfInfo,UInt64 timeout);
		
		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_EnumerateDevicesByInterfaces")]
		private static extern LorretorError SYS_EnumerateDevicesByInterfaces(InterfaceInfo[] itfInfo, IntPtr itfCount, UInt64 timeout);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_GetDeviceCount")]
		private static extern LorretorError SYS_GetDeviceCount(ref IntPtr deviceCount);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_GetDeviceByIndex")]
		private static extern LorretorError SYS_GetDeviceByIndex(Int64 index, ref DeviceInfo deviceInfo);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_CreateDevice")]
		private static extern LorretorError SYS_CreateDevice(DeviceInfo deviceInfo, ref IntPtr hDevice);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_GetNodeMap")]
		private static extern LorretorError SYS_GetNodeMap(ref IntPtr hNodeMap);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_EnumerateInterfaces")]
		private static extern LorretorError SYS_EnumerateInterfaces();

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_GetInterfaceCount")]
		private static extern LorretorError SYS_GetInterfaceCount(ref IntPtr itfCount);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_GetInterfaceByIndex")]
		private static extern LorretorError SYS_GetInterfaceByIndex(Int64 index, ref InterfaceInfo itfInfo);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "SYS_GetInterfaceNodemap")]
		private static extern LorretorError SYS_GetInterfaceNodemap(InterfaceInfo itfInfo, ref IntPtr hNodeMap);

		#region Public Constructor

		/// <summary>
		/// The native system is initialised before the factory is created. If initialisation fails,
		/// the constructor throws and no factory is made.
		/// </summary>
		internal LorretorSystem()
		{
			ErrorHandling.ManageError(SYS_Initialize());
			_nodeFactory = new NodeFactory();
		}

		#endregion

		public List<DeviceInfo> EnumerateDevices(UInt64 timeout)
		{
			ErrorHandling.ManageError(SYS_EnumerateDevices(timeout));
			return GetLastEnumeratedDevices();
		}

		public List<DeviceInfo> EnumerateDevices(List<InterfaceInfo> itfInfoList, UInt64 timeout)
		{
			// The list is copied to an array, and its Count travels as an IntPtr to match the
			// native size parameter; an empty list sends a count of 0.
			ErrorHandling.ManageError(SYS_EnumerateDevicesByInterfaces(itfInfoList.ToArray(), (IntPtr)itfInfoList.Count, timeout));
			return GetLastEnumeratedDevices();
		}

		public List<DeviceInfo> EnumerateDevices(InterfaceInfo itfInfo, UInt64 timeout)
		{
			ErrorHandling.ManageError(SYS_EnumerateDevicesByInterface(itfInfo, timeout));
			return GetLastEnumeratedDevices();
		}

		/// <summary>
		/// Reads back whatever the last enumeration call stored natively. The count comes as an
		/// IntPtr and is compared through ToInt64. Each entry is fetched into one reused local
		/// before being added, and a zero count returns an empty list.
		/// </summary>
		private List<DeviceInfo> GetLastEnumeratedDevices()
		{
			IntPtr deviceCount = IntPtr.Zero;
			ErrorHandling.ManageError(SYS_GetDeviceCount(ref deviceCount));

			DeviceInfo devInfo = new DeviceInfo();
			List<DeviceInfo> result = new List<DeviceInfo>();
			for (Int64 i = 0; i < deviceCount.ToInt64(); i++)
			{
				ErrorHandling.ManageError(SYS_GetDeviceByIndex(i, ref devInfo));
				result.Add(devInfo);
			}
			return result;
		}

		/// <summary>
		/// Hands the native device handle to LorretorDevice, which takes it as is and makes no
		/// further native call to build it.
		/// </summary>
		public IDevice CreateDevice(DeviceInfo deviceInfo)
		{
			IntPtr hDevice = IntPtr.Zero;
			ErrorHandling.ManageError(SYS_CreateDevice(deviceInfo, ref hDevice));
			return new LorretorDevice(hDevice, _nodeFactory);
		}

		public INodeMap GetNodeMap()
		{
			IntPtr hNodeMap = IntPtr.Zero;
			ErrorHandling.ManageError(SYS_GetNodeMap(ref hNodeMap));
			return new NodeMap(hNodeMap, _nodeFactory);
		}

		/// <summary>
		/// Unlike device enumeration, this method runs the enumerate, count and by-index steps
		/// itself. A failure at any step throws and discards the partial list.
		/// </summary>
		public List<InterfaceInfo> EnumerateInterfaces()
		{
			IntPtr itfCount = IntPtr.Zero;

			ErrorHandling.ManageError(SYS_EnumerateInterfaces());
			ErrorHandling.ManageError(SYS_GetInterfaceCount(ref itfCount));

			InterfaceInfo interfaceInfo = new InterfaceInfo();
			List<InterfaceInfo> result = new List<InterfaceInfo>();
			for (int i = 0; i < itfCount.ToInt64(); i++)
			{
				ErrorHandling.ManageError(SYS_GetInterfaceByIndex(i, ref interfaceInfo));
				result.Add(interfaceInfo);
			}
			return result;
		}

		public INodeMap GetInterfaceNodeMap(InterfaceInfo itfInfo)
		{
			IntPtr hNodeMap = IntPtr.Zero;
			ErrorHandling.ManageError(SYS_GetInterfaceNodemap(itfInfo, ref hNodeMap));
			return new NodeMap(hNodeMap, _nodeFactory);
		}

		// Unmanaged resources
		#region IDispose
		public void Dispose()
		{
			// If SYS_Dispose fails, ManageError throws before _disposed is set, so the finalizer
			// will try the native dispose again.
			ErrorHandling.ManageError(SYS_Dispose());
			_disposed = true;
		}

		/// <summary>
		/// Calls SYS_Dispose directly without ManageError, so a failing result code is ignored here
		/// rather than thrown on the finalizer thread.
		/// </summary>
		~LorretorSystem()
		{
			if (_disposed == false)
			{
				SYS_Dispose();
			}
		}

		#endregion
	}
}
