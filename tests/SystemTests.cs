/*
 * Checks discovery and opening on a setup with two interfaces and three cameras. It covers device
 * enumeration in full, per interface and over a list, and the access status as a device opens and
 * closes. It also covers the error when a device is opened twice, and the text helpers for
 * addresses and status.
 */
using System.Collections.Generic;
using System.Linq;
using Lorretor;
using Xunit;

namespace Lorretor.Tests
{
	// Every test that opens a camera runs in this collection, one at a time: a camera opens once.
	[CollectionDefinition("Camera")]
	public class CameraCollection { }

	[Collection("Camera")]
	public class SystemTests
	{
		[Fact]
		public void EnumeratesTheInterfaces()
		{
			using ISystem system = SystemFactory.Create();
			List<InterfaceInfo> interfaces = system.EnumerateInterfaces();
			Assert.Equal(2, interfaces.Count);
			Assert.NotEqual(interfaces[0].Id, interfaces[1].Id);
			Assert.NotEqual(interfaces[0].IpAddress, interfaces[1].IpAddress);
		}

		[Fact]
		public void EnumeratesDevicesInAllByOneAndByListOfInterfaces()
		{
			using ISystem system = SystemFactory.Create();
			List<InterfaceInfo> interfaces = system.EnumerateInterfaces();
			List<DeviceInfo> all = system.EnumerateDevices();
			// The three devices are told apart by distinct serial numbers and MAC addresses.
			Assert.Equal(3, all.Select(d => d.SerialNumber).Distinct().Count());
			Assert.Equal(3, all.Select(d => d.MacAddress).Distinct().Count());

			List<DeviceInfo> second = system.EnumerateDevices(interfaces[1]);
			// Filtering by one interface keeps exactly the devices of the full list on that
			// interface, in the same order.
			Assert.Equal(all.Where(d => d.InterfaceInfo.Id == interfaces[1].Id).Select(d => d.Id), second.Select(d => d.Id));
			Assert.NotEmpty(second);

			List<DeviceInfo> both = system.EnumerateDevices(interfaces, 100);
			Assert.Equal(all.Select(d => d.Id), both.Select(d => d.Id));
		}

		[Fact]
		public void OpensADeviceAndReadsItsInfo()
		{
			using ISystem system = SystemFactory.Create();
			DeviceInfo info = system.EnumerateDevices()[0];
			Assert.Equal(DeviceAccessStatus.AvailableReadWrite, info.AccessStatus);
			using (IDevice device = system.CreateDevice(info))
			{
				Assert.Equal(info.Id, device.DeviceInfo.Id);
				Assert.Equal(info.SerialNumber, device.DeviceInfo.SerialNumber);
				// While the device is open its status reads AlreadyOpenReadWrite, and it returns
				// to AvailableReadWrite after disposal.
				Assert.Equal(DeviceAccessStatus.AlreadyOpenReadWrite, device.DeviceInfo.AccessStatus);
				Assert.True(device.TimestampFrequency > 0);
			}
			Assert.Equal(DeviceAccessStatus.AvailableReadWrite, system.EnumerateDevices()[0].AccessStatus);
		}

		[Fact]
		public void OpeningAnOpenDeviceThrowsAccessWithTheNativeMessage()
		{
			using ISystem system = SystemFactory.Create();
			DeviceInfo info = system.EnumerateDevices()[1];
			using IDevice device = system.CreateDevice(info);
			// A second open of the same device throws LorretorAccess, whose message holds the
			// native text and the device id.
			LorretorAccess error = Assert.Throws<LorretorAccess>(() => system.CreateDevice(info));
			Assert.Contains("already open", error.Message);
			Assert.Contains(info.Id, error.Message);
		}

		[Fact]
		public void FormatsAddressesAndAccessStates()
		{
			// The 32-bit address is written most significant byte first, so C0 A8 01 0A becomes
			// 192.168.1.10. The 48-bit MAC becomes six upper-case hex pairs.
			Assert.Equal("192.168.1.10", ToNETString.AddressToString(0xC0A8010A));
			Assert.Equal("00:1C:2D:AB:CD:EF", ToNETString.MacAddressToString(0x001C2DABCDEF));
			Assert.Equal("AlreadyOpenReadWrite", ToNETString.AccessStatusToString(DeviceAccessStatus.AlreadyOpenReadWrite));
		}
	}
}
