/*
 * Checks pixel defect detection on synthetic 8x4 frames. Dark frames feed the leaky-pixel search
 * and gray frames feed the hot and cold search. Each search works on what has been accumulated
 * since the last reset.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Lorretor;
using Xunit;

namespace Lorretor.Tests
{
	public class DefectDetectionTests
	{
		const int Width = 8, Height = 4;

		// An 8x4 frame at one level, with some pixels set apart, in pinned memory.
		static IntPtr Frame(ushort level, bool sixteenBits, params (int x, int y, ushort value)[] defects)
		{
			ushort[] pixels = Enumerable.Repeat(level, Width * Height).ToArray();
			foreach (var (x, y, value) in defects)
				pixels[y * Width + x] = value;
			// For 8-bit depth each level is cast to byte, which keeps only its low 8 bits, so
			// 8-bit frames need values up to 255.
			Array data = sixteenBits ? pixels : pixels.Select(p => (byte)p).ToArray();
			// The array is pinned so the detector can read it through a raw pointer without the
			// garbage collector moving it.
			return GCHandle.Alloc(data, GCHandleType.Pinned).AddrOfPinnedObject();
		}

		[Fact]
		public void FindsLeakyHotAndColdPixels()
		{
			using IDefectDetection detection = DefectDetectionFactory.Create(Width, Height, PixelDepth.Bpp8);
			detection.AccumulateDark(Frame(2, false, (3, 1, 60), (6, 2, 40)));
			detection.AccumulateDark(Frame(4, false, (3, 1, 62), (6, 2, 42)));
			var leaky = detection.FindLeaky(10, 0.1f);
			Assert.Equal(new[] { (3UL, 1UL, DefectType.Leaky, "Leaky"), (6UL, 2UL, DefectType.Leaky, "Leaky") }, leaky.Select(p => (p.X, p.Y, p.Type, p.TypeString)));

			detection.AccumulateGray(Frame(128, false, (1, 0, 220), (5, 3, 30)));
			var hotNCold = detection.FindHotNCold(10, 0.2f);
			Assert.Equal(new[] { (1UL, 0UL, DefectType.Hot, "Hot"), (5UL, 3UL, DefectType.Cold, "Cold") }, hotNCold.Select(p => (p.X, p.Y, p.Type, p.TypeString)));
		}

		[Fact]
		public void CapsTheListReadsSixteenBitsAndFailsAfterAReset()
		{
			using IDefectDetection detection = DefectDetectionFactory.Create(Width, Height, PixelDepth.Bpp16);
			detection.AccumulateDark(Frame(500, true, (3, 1, 30000), (6, 2, 20000)));
			// A limit of one result keeps a single entry, here (3, 1). Raising the ratio from 0.1
			// to 0.5 lists neither 30000 nor 20000.
			Assert.Equal(new[] { (3UL, 1UL) }, detection.FindLeaky(1, 0.1f).Select(p => (p.X, p.Y)));
			Assert.Empty(detection.FindLeaky(10, 0.5f));

			detection.AccumulateGray(Frame(30000, true, (2, 2, 60000)));
			Assert.Equal(new[] { (2UL, 2UL, DefectType.Hot) }, detection.FindHotNCold(10, 0.25f).Select(p => (p.X, p.Y, p.Type)));

			detection.ResetDark();
			detection.ResetGray();
			// After both resets nothing is accumulated, so each search is a logic error.
			Assert.Throws<LorretorLogical>(() => detection.FindLeaky(10, 0.1f));
			Assert.Throws<LorretorLogical>(() => detection.FindHotNCold(10, 0.1f));
		}
	}
}
