/*
 * Runs acquisition against the first enumerated camera and checks frame metadata, the rules for
 * starting and stopping the stream, chunk data and device events. It also checks cloning and pixel
 * conversion on images built from managed bytes. Each test opens its own system and device with
 * using declarations, so the device closes when the test returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Lorretor;
using Lorretor.GenApi;
using Xunit;

namespace Lorretor.Tests
{
	[Collection("Camera")]
	public class AcquisitionTests
	{
		static byte[] Bytes(IImage image)
		{
			// Copies PayloadSize bytes from the native Data pointer into a managed array, so frame
			// contents can be compared.
			var bytes = new byte[image.PayloadSize];
			Marshal.Copy(image.Data, bytes, 0, bytes.Length);
			return bytes;
		}

		// Wraps a copy of the bytes in an image; the memory lives as long as the test.
		static IImage Create(byte[] bytes, long width, long height, PfncFormat format)
		{
			IntPtr memory = Marshal.AllocHGlobal(bytes.Length);
			Marshal.Copy(bytes, 0, memory, bytes.Length);
			return ImageFactory.Create(memory, width, height, format);
		}

		[Fact]
		public void GrabsFramesWithTheDeviceSettings()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			INodeMap map = device.GetNodeMap();
			map.GetNode<IInteger>("Width").Value = 64;
			map.GetNode<IInteger>("Height").Value = 32;
			map.GetNode<IInteger>("OffsetX").Value = 8;
			map.GetNode<IEnumeration>("PixelFormat").FromString("Mono16");
			device.StartAcquisition();
			using IImage first = device.GetNextImage(1000);
			using IImage second = device.GetNextImage(1000);
			device.StopAcquisition();

			Assert.Equal((64L, 32L, 8L, 0L, 0L, 0L), (first.Width, first.Height, first.OffsetX, first.OffsetY, first.PaddingX, first.PaddingY));
			Assert.Equal(PfncFormat.Mono16, first.PixelFormat);
			// Frame IDs start at 1 after StartAcquisition and rise by one per frame.
			Assert.Equal((1UL, 2UL), (first.FrameID, second.FrameID));
			Assert.True(second.Timestamp > first.Timestamp);
			// 64 × 32 pixels at 2 bytes each for Mono16 gives 4096 bytes, and a complete frame
			// fills all of them.
			Assert.Equal(64 * 32 * 2, first.PayloadSize);
			Assert.Equal(first.PayloadSize, first.BytesFilled);
			Assert.False(first.IsIncomplete);
			Assert.False(first.HasChunckData);
			Assert.NotEqual(Bytes(first), Bytes(second));
		}

		[Fact]
		public void TimesOutAfterTheLastFrameAndRefusesFramesBeforeTheStart()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			// Before StartAcquisition there is no stream, so asking for a frame is a logic error
			// rather than a timeout.
			Assert.Throws<LorretorLogical>(() => device.GetNextImage(10));
			// With these arguments only two frames are delivered, so the third request below must
			// wait out its whole timeout.
			device.StartAcquisition(4, 2);
			device.GetNextImage(100).Dispose();
			device.GetNextImage(100).Dispose();
			var clock = Stopwatch.StartNew();
			Assert.Throws<LorretorTimeout>(() => device.GetNextImage(100));
			// Checks that the timeout was really waited for, allowing 10 ms slack for timer
			// resolution.
			Assert.True(clock.ElapsedMilliseconds >= 90);
			device.StopAcquisition();
			Assert.Throws<LorretorLogical>(() => device.GetNextImage(10));
		}

		[Fact]
		public void FramesCarryChunkDataWhenChunkModeIsActive()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			INodeMap map = device.GetNodeMap();
			map.GetNode<IBoolean>("ChunkModeActive").Value = true;
			map.GetNode<IFloat>("ExposureTime").Value = 2500;
			device.StartAcquisition();
			// The first frame is dropped, so the asserts below read the chunks of frame 2.
			device.GetNextImage(100).Dispose();
			using IImage image = device.GetNextImage(100);
			device.StopAcquisition();

			Assert.True(image.HasChunckData);
			Assert.Equal(2, image.GetChunkNode<IInteger>("ChunkFrameID").Value);
			// ChunkTimestamp equals the image's ulong Timestamp, which is cast to long to compare
			// with the integer node.
			Assert.Equal((long)image.Timestamp, ((IInteger)image.GetChunkNode("ChunkTimestamp")).Value);
			Assert.Equal(2500, image.GetChunkNode<IFloat>("ChunkExposureTime").Value);
			Assert.Null(image.GetChunkNode("ChunkNoSuchThing"));
			using IImage clone = (IImage)image.Clone();
			// A clone still answers chunk queries with the values of frame 2.
			Assert.Equal(2, clone.GetChunkNode<IInteger>("ChunkFrameID").Value);

			using IImage created = Create(new byte[4], 2, 2, PfncFormat.Mono8);
			// Assert.Throws matches the exact type, so this expects a plain Exception from an
			// image that never came from a stream.
			Assert.Throws<Exception>(() => created.GetChunkNode("ChunkFrameID"));
		}

		[Fact]
		public void RaisesDeviceEventsWhileEnabledAndHandled()
		{
			using ISystem system = SystemFactory.Create();
			using IDevice device = system.CreateDevice(system.EnumerateDevices()[0]);
			var events = new List<ulong>();
			// The handler also checks that the sender is the device object itself.
			DeviceEventHandler handler = (sender, eventId) => { Assert.Same(device, sender); events.Add(eventId); };
			device.DeviceEvent += handler;
			// A collection right after subscribing exposes a subscription that is not kept
			// reachable while native events arrive.
			GC.Collect();
			device.EnableEvents();
			device.StartAcquisition();
			device.GetNextImage(100).Dispose();
			device.GetNextImage(100).Dispose();
			Assert.Equal(new ulong[] { 0x9001, 0x9001 }, events);

			device.DisableEvents();
			// With events disabled, frames still arrive but no event is raised.
			device.GetNextImage(100).Dispose();
			Assert.Equal(2, events.Count);

			device.EnableEvents();
			device.DeviceEvent -= handler;
			// Events enabled but with no handler subscribed leave the list unchanged.
			device.GetNextImage(100).Dispose();
			Assert.Equal(2, events.Count);
			device.StopAcquisition();
		}

		[Fact]
		public void CreatesClonesAndConvertsImages()
		{
			using IImage mono8 = Create(new byte[] { 0, 10, 200, 255 }, 2, 2, PfncFormat.Mono8);
			Assert.Equal((2L, 2L, PfncFormat.Mono8, 4L), (mono8.Width, mono8.Height, mono8.PixelFormat, mono8.PayloadSize));

			using IImage clone = (IImage)mono8.Clone();
			Assert.NotEqual(mono8.Handle, clone.Handle);
			Assert.NotEqual(mono8.Data, clone.Data);
			Assert.Equal(Bytes(mono8), Bytes(clone));

			using IImage mono16 = mono8.Coverter(PfncFormat.Mono16);
			var values16 = new short[4];
			Marshal.Copy(mono16.Data, values16, 0, 4);
			// Marshal.Copy has no ushort overload, so the 16-bit values are read as short and
			// reinterpreted. Each 8-bit value v becomes v × 257, for example 10 → 2570 and 255 →
			// 65535, and converting back restores the original bytes.
			Assert.Equal(new ushort[] { 0, 2570, 51400, 65535 }, Array.ConvertAll(values16, v => (ushort)v));
			using IImage back = mono16.Coverter(PfncFormat.Mono8);
			Assert.Equal(Bytes(mono8), Bytes(back));

			using IImage rgb = mono8.Coverter(PfncFormat.RGB8);
			Assert.Equal(new byte[] { 0, 0, 0, 10, 10, 10, 200, 200, 200, 255, 255, 255 }, Bytes(rgb));
			using IImage colour = Create(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 }, 2, 2, PfncFormat.RGB8);
			// Pure red, green and blue become 76, 150 and 29, matching the common luma weights
			// 0.299, 0.587 and 0.114 times 255. White stays 255.
			Assert.Equal(new byte[] { 76, 150, 29, 255 }, Bytes(colour.Coverter(PfncFormat.Mono8)));

			// One RG/GB cell: R 200, G 100 and 50, B 20.
			using IImage bayer = Create(new byte[] { 200, 100, 50, 20 }, 2, 2, PfncFormat.BayerRG8);
			// Every pixel gets R 200, B 20 and the mean of the two greens, (100 + 50) / 2 = 75.
			Assert.Equal(new byte[] { 200, 75, 20, 200, 75, 20, 200, 75, 20, 200, 75, 20 }, Bytes(bayer.Coverter(PfncFormat.RGB8)));

			Assert.Throws<LorretorInvalidArgument>(() => mono16.Coverter(PfncFormat.BayerRG8));
			Assert.Throws<LorretorInvalidArgument>(() => ImageFactory.Create(mono8.Data, 2, 2, PfncFormat.InvalidPixelFormat));
		}
	}
}
