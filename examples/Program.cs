// The library's main path: find a camera, set it up, grab a few frames and convert one.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Lorretor;
using Lorretor.GenApi;

using ISystem system = SystemFactory.Create();
foreach (InterfaceInfo itf in system.EnumerateInterfaces())
	Console.WriteLine($"Interface {itf.Id}: {itf.DisplayName}, {ToNETString.AddressToString(itf.IpAddress)}");
// The device below opens the first entry, so at least one camera must be found.
var devices = system.EnumerateDevices();
foreach (DeviceInfo info in devices)
	Console.WriteLine($"Device {info.Id}: {info.Model}, serial {info.SerialNumber}, {ToNETString.AddressToString(info.IpAddress)}, {ToNETString.MacAddressToString(info.MacAddress)}");

using IDevice device = system.CreateDevice(devices[0]);
INodeMap map = device.GetNodeMap();
map.GetNode<IInteger>("Width").Value = 320;
map.GetNode<IInteger>("Height").Value = 240;
map.GetNode<IFloat>("ExposureTime").Value = 2000;
// The untyped ExposureTime node is interpolated through its own ToString, which gives its value as
// text.
Console.WriteLine($"Width {map.GetNode<IInteger>("Width").Value}, Height {map.GetNode<IInteger>("Height").Value}, ExposureTime {map.GetNode("ExposureTime")} {map.GetNode<IFloat>("ExposureTime").Unit}");

device.StartAcquisition();
for (int i = 0; i < 3; i++)
{
	using IImage image = device.GetNextImage(1000);
	// Data is a native pointer, so PayloadSize bytes are copied into a managed array before
	// averaging.
	var pixels = new byte[image.PayloadSize];
	Marshal.Copy(image.Data, pixels, 0, pixels.Length);
	Console.WriteLine($"Frame {image.FrameID}: {image.Width}x{image.Height} {image.PixelFormat}, mean pixel value {pixels.Average(p => p):F2}");
	// Only the last of the three frames is converted to RGB8.
	if (i == 2)
	{
		using IImage rgb = image.Coverter(PfncFormat.RGB8);
		Console.WriteLine($"Frame {rgb.FrameID} converted: {rgb.Width}x{rgb.Height} {rgb.PixelFormat}, {rgb.PayloadSize} bytes");
	}
}
// Stops the stream before the using declarations dispose the device and system.
device.StopAcquisition();
