/*
 * Checks polarization processing on synthetic raw images whose 2x2 cells hold four polarizer
 * angles. It covers splitting them into angle components and computing Stokes, angle and degree of
 * linear polarization, and intensity images. It also covers the colour variant built from Bayer
 * blocks and the quadrant preview. Raw images wrap pinned managed arrays, and the helpers copy
 * results back out as bytes or 32-bit floats.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Lorretor;
using Xunit;

namespace Lorretor.Tests
{
	public class PolarizationTests
	{
		// Light of intensity 200, angle 30 degrees and degree 0.5 behind each polarizer:
		// I(a) = 100 (1 + 0.5 cos 2(30 - a)).
		const byte I0 = 125, I45 = 143, I90 = 75, I135 = 57;

		static IImage Raw(byte[] pixels, long width, long height, PfncFormat format = PfncFormat.Mono8)
		{
			// The array is pinned so the image can point at it without the garbage collector
			// moving it.
			IntPtr memory = GCHandle.Alloc(pixels, GCHandleType.Pinned).AddrOfPinnedObject();
			return ImageFactory.Create(memory, width, height, format);
		}

		// Every 2x2 cell holds the same light: row 0 is 0 and 45 degrees, row 1 is 135 and 90.
		static IImage UniformRaw(long width, long height)
		{
			var pixels = new byte[width * height];
			for (long y = 0; y < height; y++)
				for (long x = 0; x < width; x++)
					pixels[y * width + x] = (x % 2, y % 2) switch { (0, 0) => I0, (1, 0) => I45, (0, 1) => I135, _ => I90 };
			return Raw(pixels, width, height);
		}

		static byte[] Bytes(IImage image)
		{
			var bytes = new byte[image.PayloadSize];
			Marshal.Copy(image.Data, bytes, 0, bytes.Length);
			return bytes;
		}

		static float[] Floats(IImage image)
		{
			// Float images are read as Width × Height 32-bit floats rather than by PayloadSize.
			var values = new float[image.Width * image.Height];
			Marshal.Copy(image.Data, values, 0, values.Length);
			return values;
		}

		[Fact]
		public void GivesBackTheAngleAndDegreeOfPolarization()
		{
			using IImage raw = UniformRaw(8, 4);
			PolarComponents components = Polarization.ExtractAllPolarComponents(raw, PolarDemosaicingAlgorithm.Subsampling);
			// Subsampling takes one pixel per 2x2 cell, halving both sides, so 8x4 gives 4x2.
			Assert.Equal((4L, 2L, PfncFormat.Mono8), (components.P0.Width, components.P0.Height, components.P0.PixelFormat));
			Assert.All(Bytes(components.P0), v => Assert.Equal(I0, v));
			Assert.All(Bytes(components.P45), v => Assert.Equal(I45, v));
			Assert.All(Bytes(components.P90), v => Assert.Equal(I90, v));
			Assert.All(Bytes(components.P135), v => Assert.Equal(I135, v));
			using IImage p45 = Polarization.ExtractPolarComponent(raw, PolarComponent.P45, PolarDemosaicingAlgorithm.Bilinear);
			// Bilinear demosaicing keeps the full 8x4 size, and uniform input gives uniform
			// output.
			Assert.Equal((8L, 4L), (p45.Width, p45.Height));
			Assert.All(Bytes(p45), v => Assert.Equal(I45, v));

			using IImage s0 = Polarization.ComputeStokesS0(components);
			using IImage s1 = Polarization.ComputeStokesS1(components);
			using IImage s2 = Polarization.ComputeStokesS2(components);
			Assert.Equal((PfncFormat.Mono32, PfncFormat.Float32), (s0.PixelFormat, s1.PixelFormat));
			// With these intensities, S0 = I0 + I90 = 125 + 75 = 200, S1 = I0 − I90 = 50, and S2 =
			// I45 − I135 = 143 − 57 = 86.
			Assert.Equal((200f, 50f, 86f), (Floats(s0)[0], Floats(s1)[0], Floats(s2)[0]));

			StokesVectors stokes = Polarization.ComputeAllStokes(components);
			Assert.Equal(Floats(s2), Floats(stokes.S2));
			using IImage aolp = Polarization.ComputeAoLP(stokes);
			using IImage dolp = Polarization.ComputeDoLP(stokes);
			Assert.Equal(PfncFormat.Float32, aolp.PixelFormat);
			// AoLP = ½·atan2(S2, S1) = ½·atan2(86, 50) ≈ 0.522 rad, within 0.01 of π/6. DoLP =
			// √(50² + 86²) / 200 ≈ 0.497, within 0.01 of 0.5.
			Assert.All(Floats(aolp), v => Assert.Equal(Math.PI / 6, v, 0.01));
			Assert.All(Floats(dolp), v => Assert.Equal(0.5, v, 0.01));
			using IImage intensity = Polarization.ComputeIntensity(stokes, PfncFormat.Mono8);
			Assert.Equal(PfncFormat.Mono8, intensity.PixelFormat);
			// Requested as Mono8, the intensity holds 200, the value of S0, in every pixel.
			Assert.All(Bytes(intensity), v => Assert.Equal(200, v));

			components.Dispose();
			stokes.Dispose();
			// Disposing a container disposes the images in it, and each then reports a zero
			// Handle.
			Assert.Equal(IntPtr.Zero, components.P135.Handle);
			Assert.Equal(IntPtr.Zero, stokes.S0.Handle);
		}

		[Fact]
		public void ExtractsTheComponentsOfEachColour()
		{
			// One 4x4 cell: red block 10-13, green blocks 40-43 and 60-63, blue block 90-93, each in the
			// angle layout 0, 45 / 135, 90.
			byte[] cell = { 10, 11, 40, 41, 13, 12, 43, 42, 60, 61, 90, 91, 63, 62, 93, 92 };
			var pixels = new byte[8 * 4];
			// The 4x4 cell is tiled twice across the 8-pixel width.
			for (int y = 0; y < 4; y++)
				for (int x = 0; x < 8; x++)
					pixels[y * 8 + x] = cell[y * 4 + x % 4];
			using IImage raw = Raw(pixels, 8, 4, PfncFormat.BayerRG8);
			PolarComponentsColor colour = Polarization.ExtractAllPolarComponentsColor(raw, PolarDemosaicingAlgorithm.Subsampling);
			// Subsampling takes one value per 4x4 colour cell, so 8x4 gives 2x1 for each
			// component.
			Assert.Equal((2L, 1L, PfncFormat.Mono8), (colour.RedComponents.P0.Width, colour.RedComponents.P0.Height, colour.RedComponents.P0.PixelFormat));
			Assert.Equal(new byte[] { 10, 10 }, Bytes(colour.RedComponents.P0));
			// Green averages its two blocks: P45 is (41 + 61) / 2 = 51 and P90 is (42 + 62) / 2 =
			// 52.
			Assert.Equal(new byte[] { 51, 51 }, Bytes(colour.GreenComponents.P45));
			Assert.Equal(new byte[] { 52, 52 }, Bytes(colour.GreenComponents.P90));
			Assert.Equal(new byte[] { 93, 93 }, Bytes(colour.BlueComponents.P135));
			PolarComponentsColor full = Polarization.ExtractAllPolarComponentsColor(raw, PolarDemosaicingAlgorithm.Bilinear);
			Assert.Equal((8L, 4L), (full.BlueComponents.P90.Width, full.BlueComponents.P90.Height));
			Assert.All(Bytes(full.BlueComponents.P90), v => Assert.Equal(92, v));
			colour.Dispose();
			full.Dispose();
			Assert.Equal(IntPtr.Zero, colour.BlueComponents.P135.Handle);
		}

		[Fact]
		public void ShowsTheFourAnglesAsQuadrants()
		{
			using IImage raw = UniformRaw(4, 4);
			using IImage quadrants = Polarization.ComputePolarQuadrantsImage(raw);
			Assert.Equal((4L, 4L, PfncFormat.RGB8), (quadrants.Width, quadrants.Height, quadrants.PixelFormat));
			byte[] rgb = Bytes(quadrants);
			// The first 12 bytes are the top row of four gray RGB pixels, two at I0 and then two
			// at I45, so the 0 and 45 degree images fill the top quadrants at half size.
			Assert.Equal(new byte[] { I0, I0, I0, I0, I0, I0, I45, I45, I45, I45, I45, I45 }, rgb.Take(12));
			// Skipping 36 bytes, three rows, leaves the bottom row, which holds the 135 degree
			// image and then the 90 degree image.
			Assert.Equal(new byte[] { I135, I135, I135, I135, I135, I135, I90, I90, I90, I90, I90, I90 }, rgb.Skip(36));
		}

		[Fact]
		public void InstantResultsEqualTheStepByStepOnes()
		{
			// i × 37 mod 251 gives varied pixels, so the results differ across the image and the
			// equalities below compare real data.
			var pixels = Enumerable.Range(0, 16 * 8).Select(i => (byte)(i * 37 % 251)).ToArray();
			using IImage raw = Raw(pixels, 16, 8);
			PolarComponents components = Polarization.ExtractAllPolarComponents(raw, PolarDemosaicingAlgorithm.Bilinear);
			StokesVectors stokes = Polarization.ComputeAllStokes(components);
			using IImage aolp = Polarization.ComputeAoLP(stokes);
			using IImage dolp = Polarization.ComputeDoLP(stokes);
			using IImage instantAoLP = Polarization.ComputeAoLP(raw, PolarDemosaicingAlgorithm.Bilinear);
			using IImage instantDoLP = Polarization.ComputeDoLP(raw, PolarDemosaicingAlgorithm.Bilinear);
			using IImage instantIntensity = Polarization.ComputeIntensity(raw, PolarDemosaicingAlgorithm.Bilinear);
			// The one-call overloads take the raw image and demosaicing algorithm directly and
			// must match the step-by-step results exactly.
			Assert.Equal(Floats(aolp), Floats(instantAoLP));
			Assert.Equal(Floats(dolp), Floats(instantDoLP));
			Assert.Equal(Floats(stokes.S0), Floats(instantIntensity));
			Assert.Equal(PfncFormat.Float32, instantIntensity.PixelFormat);
			// Guards against a uniform result, which would make the equalities above trivially
			// true.
			Assert.Contains(Floats(aolp), v => v != Floats(aolp)[0]);
			components.Dispose();
			stokes.Dispose();
		}

		[Fact]
		public void RefusesFormatsThatHoldNoPolarizerPattern()
		{
			using IImage rgb = Raw(new byte[4 * 4 * 3], 4, 4, PfncFormat.RGB8);
			Assert.Throws<LorretorInvalidArgument>(() => Polarization.ExtractAllPolarComponents(rgb, PolarDemosaicingAlgorithm.Subsampling));
			Assert.Throws<LorretorInvalidArgument>(() => Polarization.ComputeDoLP(rgb, PolarDemosaicingAlgorithm.Bilinear));
			using IImage mono = UniformRaw(4, 4);
			// A Mono8 raw has no colour blocks, so the colour extraction refuses it, just as the
			// mono extraction refuses RGB8.
			Assert.Throws<LorretorInvalidArgument>(() => Polarization.ExtractAllPolarComponentsColor(mono, PolarDemosaicingAlgorithm.Subsampling));
			// A null image gives LorretorRuntimeException rather than an argument error.
			Assert.Throws<LorretorRuntimeException>(() => Polarization.ComputePolarQuadrantsImage(null));
		}
	}
}
