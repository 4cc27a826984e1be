/*
 * Wraps a native camera device handle that ISystem.CreateDevice hands over, together with the
 * system's shared NodeFactory. Node-map getters and GetNextImage turn native handles into NodeMap
 * and LorretorImage wrappers that carry the same factory. Acquisition runs from StartAcquisition
 * to StopAcquisition, and images are pulled with GetNextImage. Device events reach managed code
 * through one static native callback. The callback receives a GCHandle to the device as its
 * context and forwards the event id to the single handler stored on that device. Dispose releases
 * the native device and frees any GCHandle that is still allocated.
 */
using Lorretor.GenApi;
using System;

namespace Lorretor
{
	/// <summary>
	/// Handlers get the device that raised the event and the numeric event id passed by the native
	/// side.
	/// </summary>
	public delegate void DeviceEventHandler(IDevice device, UInt64 eventId);

	public interface IDevice : IDisposable
	{
		INodeMap GetNodeMap();
		INodeMap GetTLDeviceNodeMap();
		INodeMap GetDatastreamNodeMap();
		void StartAcquisition(UInt64 bufferCount = 16, UInt64 numFrames = 0);
		void StopAcquisition();
		IImage GetNextImage(Int64 timeout);
		void EnableEvents();
		void DisableEvents();
		event DeviceEventHandler DeviceEvent;
		public UInt64 TimestampFrequency { get; }
		public DeviceInfo DeviceInfo { get; }
	}

	internal class LorretorDevice : IDevice
	{
		IntPtr _handle;
		NodeFactory _nodeFactory;

		/// <summary>
		/// Kept in a static readonly field so the delegate marshalled to native code stays
		/// reachable and is not collected while native code may still call it. The same callback
		/// serves every device instance.
		/// </summary>
		private static readonly DeviceEventCallbackInterno deviceEventCallback = DeviceEventDirector;

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_GetNodeMap")]
		private static extern LorretorError DEV_GetNodeMap(IntPtr hDevice, ref IntPtr hNodeMap);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_GetTLDeviceNodeMap")]
		private static extern LorretorError DEV_GetTLDeviceNodeMap(IntPtr hDevice, ref IntPtr hNodeMap);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_GetDatastreamNodeMap")]
		private static extern LorretorError DEV_GetDatastreamNodeMap(IntPtr hDevice, ref IntPtr hNodeMap);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_StartAcquisitionEx")]
		private static extern LorretorError DEV_StartAcquisitionEx(IntPtr hDevice, UInt64 bufferCount, UInt64 numFrames);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_StopAcquisition")]
		private static extern LorretorError DEV_StopAcquisition(IntPtr hDevice);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_GetNextImage")]
		private static extern LorretorError DEV_GetNextImage(IntPtr hDevice, Int64 timeout, ref IntPtr phImage);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_EnableEvents")]
		private static extern LorretorError DEV_EnableEvents(IntPtr hDevice);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_DisableEvents")]
		private static extern LorretorError DEV_DisableEvents(IntPtr hDevice);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_RegisterEventCallback")]
		private static extern LorretorError DEV_RegisterEventCallback(IntPtr hDevice, DeviceEventCallbackInterno callback, IntPtr context);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_DeregisterEventCallback")]
		private static extern LorretorError DEV_DeregisterEventCallback(IntPtr hDevice);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_GetTimestampFrequency")]
		private static extern LorretorError DEV_GetTimestampFrequency(IntPtr hDevice, ref UInt64 timestampFrequency);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_GetInfo")]
		private static extern LorretorError DEV_GetInfo(IntPtr hDevice, ref DeviceInfo deviceInfo);

		// IDispose
		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DEV_Dispose")]
		private static extern LorretorError DEV_Dispose(IntPtr hDevice);

		internal LorretorDevice(IntPtr hDevice, NodeFactory nodeFactory)
		{
			// Don't call the C library here since hDevice is created by it
			_handle = hDevice;
			_nodeFactory = nodeFactory;
		}

		/// <summary>
		/// Each call wraps the returned native handle in a new NodeMap; the three node-map getters
		/// differ only in which native entry point they call.
		/// </summary>
		public INodeMap GetNodeMap()
		{
			IntPtr hNodeMap = IntPtr.Zero;
			ErrorHandling.ManageError(DEV_GetNodeMap(_handle, ref hNodeMap));
			return new NodeMap(hNodeMap, _nodeFactory);
		}

		public INodeMap GetTLDeviceNodeMap()
		{
			IntPtr hNodeMap = IntPtr.Zero;
			ErrorHandling.ManageError(DEV_GetTLDeviceNodeMap(_handle, ref hNodeMap));
			return new NodeMap(hNodeMap, _nodeFactory);
		}

		public INodeMap GetDatastreamNodeMap()
		{
			IntPtr hNodeMap = IntPtr.Zero;
			ErrorHandling.ManageError(DEV_GetDatastreamNodeMap(_handle, ref hNodeMap));
			return new NodeMap(hNodeMap, _nodeFactory);
		}

		public void StartAcquisition(UInt64 bufferCount = 16, UInt64 numFrames = 0)
		{
			ErrorHandling.ManageError(DEV_StartAcquisitionEx(_handle, bufferCount, numFrames));
		}

		public void StopAcquisition()
		{
			ErrorHandling.ManageError(DEV_StopAcquisition(_handle));
		}

		/// <summary>
		/// The returned image carries this device's node factory, so chunk-node lookups work on it.
		/// Each call creates a new wrapper that needs its own Dispose.
		/// </summary>
		public IImage GetNextImage(Int64 timeout)
		{
			IntPtr image = IntPtr.Zero;
			ErrorHandling.ManageError(DEV_GetNextImage(_handle, timeout, ref image));
			return new LorretorImage(image, _nodeFactory);
		}

		public void EnableEvents()
		{
			ErrorHandling.ManageError(DEV_EnableEvents(_handle));
		}

		public void DisableEvents()
		{
			ErrorHandling.ManageError(DEV_DisableEvents(_handle));
		}

		/// <summary>
		/// Only one handler is kept. Adding assigns deviceEvent instead of combining delegates, so
		/// a second subscriber replaces the first. A null handler is ignored. Removing clears the
		/// handler whatever value is passed.
		/// </summary>
		public event DeviceEventHandler DeviceEvent
		{
			add
			{
				if (value == null)
				{
					return;
				}
				// The device is passed as a GCHandle context so the static callback can find this
				// instance; the handle of the registration it replaces is freed once it is made.
				System.Runtime.InteropServices.GCHandle previous = deviceEventContext;
				deviceEventContext = System.Runtime.InteropServices.GCHandle.Alloc(this);
				IntPtr pContext = System.Runtime.InteropServices.GCHandle.ToIntPtr(deviceEventContext);
				deviceEvent = value;
				ErrorHandling.ManageError(DEV_RegisterEventCallback(_handle, deviceEventCallback, pContext));
				if (previous.IsAllocated)
					previous.Free();
			}
			remove
			{
				deviceEvent = null;
				// Deregistration comes before Free, so the native side stops being given the
				// context pointer before the GCHandle behind it is released.
				ErrorHandling.ManageError(DEV_DeregisterEventCallback(_handle));
				if (deviceEventContext.IsAllocated)
					deviceEventContext.Free();
			}
		}
		private DeviceEventHandler deviceEvent;
		/// <summary>
		/// Stays a default GCHandle until the first subscription; IsAllocated is false until then,
		/// which is why every Free is guarded by that check.
		/// </summary>
		private System.Runtime.InteropServices.GCHandle deviceEventContext;

		/// <summary>
		/// Queried from the native device on every read; nothing is cached.
		/// </summary>
		public UInt64 TimestampFrequency
		{
			get
			{
				UInt64 result = 0;
				ErrorHandling.ManageError(DEV_GetTimestampFrequency(_handle, ref result));
				return result;
			}
		}

		public DeviceInfo DeviceInfo
		{
			get
			{
				DeviceInfo result = new DeviceInfo();
				ErrorHandling.ManageError(DEV_GetInfo(_handle, ref result));
				return result;
			}
		}

		/// <summary>
		/// Recovers the device from the GCHandle passed as context. If the target is not a
		/// LorretorDevice, the event is dropped; if no handler is set, the null-conditional call
		/// does nothing.
		/// </summary>
		private static void DeviceEventDirector(IntPtr hDevice, UInt64 eventId, IntPtr pContext)
		{
			System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.FromIntPtr(pContext);
			if (handle.Target is LorretorDevice device)
			{
				device.deviceEvent?.Invoke(device, eventId);
			}
		}

		/// <summary>
		/// If DEV_Dispose throws, the handle is not cleared and the event GCHandle is not freed,
		/// because both steps come after the call.
		/// </summary>
		public void Dispose()
		{
			ErrorHandling.ManageError(DEV_Dispose(_handle));
			_handle = IntPtr.Zero;
			if (deviceEventContext.IsAllocated)
				deviceEventContext.Free();
		}
	}
}
