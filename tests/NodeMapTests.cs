/*
 * Exercises the node model on a freshly opened camera: browsing the system, interface, device,
 * transport-layer device and data-stream maps, and reading and writing each typed node. It also
 * covers node metadata, caching, selectors, change events and polling, access and range errors,
 * and saving and loading. Each test opens the first device again and relies on the values it
 * reports on opening, such as a Width of 640 and an ExposureTime of 5000.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorretor;
using Lorretor.GenApi;
using Xunit;

namespace Lorretor.Tests
{
	[Collection("Camera")]
	public class NodeMapTests
	{
		[Fact]
		public void BrowsesEveryMapByIndexAndByName()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			// Each map is keyed by the name of one node it must contain, so the loop can check
			// lookup by name map by map.
			var maps = new Dictionary<string, INodeMap>
			{
				{ "TLVendorName", system.GetNodeMap() },
				{ "InterfaceID", system.GetInterfaceNodeMap(system.EnumerateInterfaces()[0]) },
				{ "Width", device.GetNodeMap() },
				{ "DeviceSerialNumber", device.GetTLDeviceNodeMap() },
				{ "StreamID", device.GetDatastreamNodeMap() },
			};
			foreach (var (name, map) in maps)
			{
				List<INode> nodes = map.GetNodes();
				// NumNodes must equal the length of GetNodes, and every listed node must resolve
				// by its own name.
				Assert.Equal(map.NumNodes, nodes.Count);
				Assert.All(nodes, n => Assert.Equal(n.Name, map.GetNode(n.Name).Name));
				Assert.Contains(nodes, n => n.Name == name);
				// A node reports the same DeviceName as the map it came from.
				Assert.Equal(map.DeviceName, map.GetNode(name).DeviceName);
			}
			Assert.Equal(device.DeviceInfo.SerialNumber, device.GetTLDeviceNodeMap().GetNode<IString>("DeviceSerialNumber").Value);
			Assert.Equal(Representation.IPV4Address, device.GetTLDeviceNodeMap().GetNode<IInteger>("GevDeviceIPAddress").Representation);
			Assert.Null(device.GetNodeMap().GetNode("NoSuchFeature"));
			// An unknown name yields null from the typed overload too, not an exception.
			Assert.Null(device.GetNodeMap().GetNode<IInteger>("NoSuchFeature"));
		}

		[Fact]
		public void ReadsAndWritesEachTypedValue()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			INodeMap map = device.GetNodeMap();

			IInteger width = map.GetNode<IInteger>("Width");
			width.Value = 320;
			Assert.Equal(320, width.Value);
			// Width ranges from 16 to 640 in fixed steps of 4.
			Assert.Equal((16L, 640L, 4L, IncMode.fixedIncrement), (width.Min, width.Max, width.Increment, width.IncMode));
			// OffsetX.Max follows Width: 640 − 320 = 320 once Width is 320.
			Assert.Equal(640 - 320, map.GetNode<IInteger>("OffsetX").Max);

			IFloat exposure = map.GetNode<IFloat>("ExposureTime");
			exposure.Value = 1234.5;
			Assert.Equal(1234.5, exposure.Value);
			// ExposureTime is a float in microseconds, shown in fixed notation with two decimals,
			// and it has no increment.
			Assert.Equal(("us", DisplayNotation.fnFixed, 2L, Representation.Linear), (exposure.Unit, exposure.DisplayNotation, exposure.DisplayPrecision, exposure.Representation));
			Assert.False(exposure.HasIncrement);

			IBoolean reverse = map.GetNode<IBoolean>("ReverseX");
			reverse.Value = true;
			Assert.True(reverse.Value);

			IString userId = map.GetNode<IString>("DeviceUserID");
			userId.Value = "left camera";
			Assert.Equal("left camera", userId.Value);
			Assert.Equal(16, userId.MaxLength);

			IEnumeration pixelFormat = map.GetNode<IEnumeration>("PixelFormat");
			Assert.Equal(new[] { "Mono8", "Mono16", "BayerRG8", "BayerRG16", "RGB8" }, pixelFormat.GetSymbolics());
			Assert.Equal(pixelFormat.GetSymbolics(), pixelFormat.GetEnumEntries().Select(e => e.SymbolicValue));
			// Enumeration entries carry the PfncFormat values, so a format constant can be written
			// straight to IntValue.
			pixelFormat.IntValue = (long)PfncFormat.RGB8;
			Assert.Equal("RGB8", pixelFormat.CurrentEntry.SymbolicValue);
			Assert.Equal((long)PfncFormat.Mono16, pixelFormat.GetEntryByName("Mono16").Value);
			Assert.Equal("BayerRG8", pixelFormat.GetEntryByIntValue((long)PfncFormat.BayerRG8).SymbolicValue);
			Assert.Null(pixelFormat.GetEntryByName("Mono12"));

			ICommand latch = map.GetNode<ICommand>("TimestampLatch");
			latch.Execute();
			// The latch is done at once here, and its result lands in a separate node.
			Assert.True(latch.IsDone);
			Assert.True(map.GetNode<IInteger>("TimestampLatchValue").Value > 0);

			IRegister lut = map.GetNode<IRegister>("LUTValueAll");
			lut.SetValue(new List<byte> { 1, 2, 3, 4, 5, 6, 7, 8 });
			// Eight bytes are written to and read back from a 16-byte register at 0x10000.
			// GetValue takes the number of bytes to read.
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, lut.GetValue(8));
			Assert.Equal((16L, 0x10000L), (lut.Length, lut.Address));

			ICategory root = map.GetNode<ICategory>("Root");
			Assert.Contains(root.GetFeatures(), f => f.Name == "ImageFormatControl");
		}

		[Fact]
		public void DescribesANode()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			INodeMap map = device.GetNodeMap();
			IFloat exposure = map.GetNode<IFloat>("ExposureTime");

			Assert.Equal(("ExposureTime", NameSpace.Standard, Visibility.Beginner, InterfaceType.intfIFloat), (exposure.Name, exposure.NameSpace, exposure.Visibility, exposure.InterfaceType));
			Assert.Equal("Exposure time in microseconds.", exposure.ToolTip);
			Assert.StartsWith("Sets the time", exposure.Description);
			Assert.Equal("ExposureTime", exposure.DisplayName);
			Assert.Equal(map.DeviceName, exposure.NodeMap.DeviceName);
			Assert.Equal("", exposure.DocuURL);
			Assert.Equal("", exposure.EventId);
			Assert.False(exposure.IsDeprecated);
			Assert.True(exposure.IsFeature && exposure.IsStreamable && exposure.IsCachable && exposure.IsAccessModeCacheable);
			Assert.Equal(CachingMode.WriteThrough, exposure.CachingMode);
			// ExposureTime has a polling time of -1. DeviceTemperature is uncached with a polling
			// time of 1000, and the polling test below relies on that.
			Assert.Equal(-1, exposure.PollingTime);
			Assert.Equal(CachingMode.NoCache, map.GetNode("DeviceTemperature").CachingMode);
			Assert.Equal(1000, map.GetNode("DeviceTemperature").PollingTime);
			Assert.Null(exposure.GetAlias());
			Assert.Null(exposure.GetCastAlias());

			Assert.Equal(AccessMode.RW, exposure.AccessMode);
			Assert.True(exposure.IsReadable && exposure.IsWritable && exposure.IsImplemented && exposure.IsAvailable);
			// Imposing RO narrows access on this node, and IsWritable follows.
			exposure.ImposeAccessMode(AccessMode.RO);
			Assert.Equal((AccessMode.RO, false), (exposure.AccessMode, exposure.IsWritable));
			exposure.ImposeVisibility(Visibility.Guru);
			Assert.Equal(Visibility.Guru, exposure.Visibility);

			Assert.Equal(new[] { "AcquisitionControl" }, exposure.GetParents().Select(p => p.Name));
			// GetChildrens with ctParentNodes gives the same list as GetParents. The reading
			// children of AcquisitionControl lead back to ExposureTime.
			Assert.Equal(exposure.GetParents().Select(p => p.Name), exposure.GetChildrens(LinkType.ctParentNodes).Select(p => p.Name));
			Assert.Contains(map.GetNode("AcquisitionControl").GetChildrens(LinkType.ctReadingChildren), c => c.Name == "ExposureTime");

			List<string> properties = exposure.PropertyNames();
			Assert.Contains("ToolTip", properties);
			Assert.Equal("Exposure time in microseconds.", exposure.GetPropertyValue("ToolTip"));
			Assert.Equal("us", exposure.GetPropertyValue("Unit"));
			// Attributes come back as raw text in the form NameSpace="Standard".
			Assert.Equal("NameSpace=\"Standard\"", exposure.GetPropertyAttributes("Name"));
			Assert.Throws<LorretorProperty>(() => exposure.GetPropertyValue("NoSuchProperty"));

			// Every node here can be cast to ISelector, and IsSelector tells whether it actually
			// selects anything.
			var selector = (ISelector)map.GetNode("GainSelector");
			Assert.True(selector.IsSelector);
			Assert.Equal(new[] { "Gain" }, selector.GetSelectedFeatures().Select(f => f.Name));
			// Selection is recorded both ways: GainSelector lists Gain, and Gain lists
			// GainSelector.
			Assert.Equal(new[] { "GainSelector" }, ((ISelector)map.GetNode("Gain")).GetSelectingFeatures().Select(f => f.Name));
			Assert.False(((ISelector)exposure).IsSelector);

			// This test has written no value, so this is the value on opening, 5000, formatted
			// with the two decimals of DisplayPrecision.
			Assert.Equal("5000.00", exposure.ToString());
			Assert.True(exposure.IsValueCacheValid);
			// Invalidate clears this node's cache flag, and InvalidateNodes below does the same
			// for the whole map.
			exposure.Invalidate();
			Assert.False(exposure.IsValueCacheValid);
			IValue width = map.GetNode("Width").TryGetAs<IValue>();
			width.FromString("200");
			Assert.Equal("200", width.ToString());
			map.InvalidateNodes();
			Assert.False(width.IsValueCacheValid);
			// TryGetAs throws InvalidCastException, rather than returning null, when the node is
			// of another type.
			Assert.Throws<InvalidCastException>(() => exposure.TryGetAs<IInteger>());
		}

		[Fact]
		public void GainKeepsOneValuePerSelectorEntry()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			INodeMap map = device.GetNodeMap();
			IEnumeration selector = map.GetNode<IEnumeration>("GainSelector");
			IFloat gain = map.GetNode<IFloat>("Gain");
			selector.FromString("Red");
			gain.Value = 6;
			selector.FromString("Blue");
			// Blue holds its own Gain value, still 0, and switching back to Red shows 6 again.
			Assert.Equal(0, gain.Value);
			selector.FromString("Red");
			Assert.Equal(6, gain.Value);
		}

		[Fact]
		public void RaisesNodeChangedUntilTheHandlerIsRemoved()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			INodeMap map = device.GetNodeMap();
			INode width = map.GetNode("Width");
			var changes = new List<string>();
			NodeChangedEventHandler handler = sender => changes.Add(((INode)sender).Name);
			width.NodeChanged += handler;
			// Collecting right after subscribing exposes a handler that is not kept reachable.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			((IInteger)width).Value = 100;
			((IValue)width).FromString("104");
			// A write through Value and a write through FromString each raise one NodeChanged.
			// Both 100 and 104 lie on Width's step of 4.
			Assert.Equal(new[] { "Width", "Width" }, changes);
			width.NodeChanged -= handler;
			((IInteger)width).Value = 108;
			Assert.Equal(2, changes.Count);

			INode temperature = map.GetNode("DeviceTemperature");
			temperature.NodeChanged += handler;
			map.Poll(400);
			// 400 ms falls short of DeviceTemperature's 1000 ms polling time, so nothing is
			// refreshed yet.
			Assert.Equal(2, changes.Count);
			double before = ((IFloat)temperature).Value;
			// The elapsed times add up: 400 + 600 = 1000 reaches the polling time, so the value is
			// re-read, changes, and raises NodeChanged.
			map.Poll(600);
			Assert.Equal("DeviceTemperature", changes.Last());
			Assert.NotEqual(before, ((IFloat)temperature).Value);
			temperature.NodeChanged -= handler;

			int otherCalls = 0;
			NodeChangedEventHandler other = sender => otherCalls++;
			width.NodeChanged += handler;
			width.NodeChanged += other;
			int count = changes.Count;
			((IInteger)width).Value = 112;
			Assert.Equal(count + 1, changes.Count);
			// With two handlers attached, one write calls each of them exactly once.
			Assert.Equal(1, otherCalls);
			width.NodeChanged -= handler;
			width.NodeChanged -= other;
		}

		[Fact]
		public void RefusesWritesToReadOnlyNodesAndValuesOutOfRange()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			INodeMap map = device.GetNodeMap();
			Assert.Throws<LorretorAccess>(() => map.GetNode<IInteger>("SensorWidth").Value = 100);
			Assert.Throws<LorretorAccess>(() => map.GetNode<IString>("DeviceModelName").Value = "x");
			IInteger width = map.GetNode<IInteger>("Width");
			// 642 is above the Max of 640 and 8 is below the Min of 16. 322 is in range but off
			// the grid: 322 − 16 = 306 is not a multiple of 4.
			Assert.Throws<LorretorOutOfRange>(() => width.Value = 642);
			Assert.Throws<LorretorOutOfRange>(() => width.Value = 8);
			Assert.Throws<LorretorOutOfRange>(() => width.Value = 322);
			Assert.Throws<LorretorOutOfRange>(() => map.GetNode<IFloat>("ExposureTime").Value = 1);
			Assert.Throws<LorretorOutOfRange>(() => map.GetNode<IEnumeration>("PixelFormat").IntValue = 12345);
			// This text is 26 characters long, over the MaxLength of 16.
			Assert.Throws<LorretorOutOfRange>(() => map.GetNode<IString>("DeviceUserID").Value = "a name longer than sixteen");
			Assert.Throws<LorretorInvalidArgument>(() => ((IValue)width).FromString("wide"));
			// None of the refused writes changed Width, so it keeps its value on opening.
			Assert.Equal(640, width.Value);
		}

		[Fact]
		public void SavesAndLoadsTheStreamableFeatures()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			INodeMap map = device.GetNodeMap();
			// GetTempFileName creates an empty file with a unique name, and the file is deleted
			// once loaded.
			string file = Path.GetTempFileName();
			map.GetNode<IInteger>("Width").Value = 256;
			map.GetNode<IFloat>("ExposureTime").Value = 777.25;
			map.GetNode<IEnumeration>("PixelFormat").FromString("Mono16");
			map.GetNode<IBoolean>("ChunkModeActive").Value = true;
			map.SaveToFile(file);

			// Every saved feature is changed before loading, so each assert below can only pass if
			// the load restored it.
			map.GetNode<IInteger>("Width").Value = 640;
			map.GetNode<IFloat>("ExposureTime").Value = 5000;
			map.GetNode<IEnumeration>("PixelFormat").FromString("Mono8");
			map.GetNode<IBoolean>("ChunkModeActive").Value = false;
			int changes = 0;
			INode width = map.GetNode("Width");
			// Subscribed after the changes above, so it counts only the writes made by
			// LoadFromFile, and the assert expects exactly one.
			width.NodeChanged += sender => changes++;
			map.LoadFromFile(file);
			File.Delete(file);

			Assert.Equal(256, map.GetNode<IInteger>("Width").Value);
			Assert.Equal(777.25, map.GetNode<IFloat>("ExposureTime").Value);
			Assert.Equal("Mono16", map.GetNode<IEnumeration>("PixelFormat").ToString());
			Assert.True(map.GetNode<IBoolean>("ChunkModeActive").Value);
			Assert.Equal(1, changes);
		}
	}
}
