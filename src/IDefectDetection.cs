/*
 * Wraps a native defect-detection object behind the public IDefectDetection interface.
 * DefectDetectionFactory.Create builds a LorretorDefectDetection, whose constructor asks the
 * native library for a handle sized by width, height and pixel depth. Callers feed it dark and
 * gray frames through the Accumulate methods, clear them with the Reset methods, and then call
 * FindLeaky or FindHotNCold. Each find runs the native search, reads back how many defective
 * pixels it produced, and fetches them one by one into a managed list. Every native result code
 * goes through ErrorHandling.ManageError, so any failure becomes a thrown exception instead of a
 * return value.
 */
using System;
using System.Collections.Generic;

namespace Lorretor
{
	public interface IDefectDetection : IDisposable
	{
		public void AccumulateDark(IntPtr imageBuffer);
		public void AccumulateGray(IntPtr imageBuffer);
		public void ResetDark();
		public void ResetGray();
		public List<DefectivePixel> FindLeaky(UInt64 maxFound, float threshold);
		public List<DefectivePixel> FindHotNCold(UInt64 maxFound, float threshold);
	};

	internal class LorretorDefectDetection : IDefectDetection
	{
		/// <summary>
		/// Native detector handle set by the constructor and passed to every DD_ call that takes
		/// one; Dispose resets it to zero.
		/// </summary>
		IntPtr _handle;

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_AccumulateDark")]
		private static extern LorretorError DD_AccumulateDark(IntPtr hDefDet, IntPtr imageBuffer);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_AccumulateGray")]
		private static extern LorretorError DD_AccumulateGray(IntPtr hDefDet, IntPtr imageBuffer);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_ResetDark")]
		private static extern LorretorError DD_ResetDark(IntPtr hDefDet);

		/// <summary>
		/// The native entry point is spelled DD_ResetGrey, and ResetGray is the method that calls
		/// it.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_ResetGrey")]
		private static extern LorretorError DD_ResetGrey(IntPtr hDefDet);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_FindLeaky")]
		private static extern LorretorError DD_FindLeaky(IntPtr hDefDet, UInt64 maxFound, float threshold);

		/// <summary>
		/// The count and by-index getters take no detector handle, so each find method calls them
		/// straight after its own DD_Find call and keeps that order.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_GetLeakyCount")]
		private static extern LorretorError DD_GetLeakyCount(ref Int64 leakyCount);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_GetLeakyByIndex")]
		private static extern LorretorError DD_GetLeakyByIndex(Int64 index, ref DefectivePixel defectivePixel);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_FindHotNCold")]
		private static extern LorretorError DD_FindHotNCold(IntPtr hDefDet, UInt64 maxFound, float threshold);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_GetHotNColdCount")]
		private static extern LorretorError DD_GetHotNColdCount(ref Int64 hotNColdCount);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_GetHotNColdByIndex")]
		private static extern LorretorError DD_GetHotNColdByIndex(Int64 index, ref DefectivePixel defectivePixel);

		//IDispose
		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "DD_Dispose")]
		private static extern LorretorError DD_Dispose(IntPtr hDefDet);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "CreateDefectDetection")]
		private static extern LorretorError CreateDefectDetection(Int64 width, Int64 height, PixelDepth depth, ref IntPtr phDefDet);


		#region Public Constructor

		/// <summary>
		/// The handle starts at zero and is filled in by the native create call. A failing create
		/// throws out of the constructor, so no instance is returned.
		/// </summary>
		internal LorretorDefectDetection(Int64 width, Int64 height, PixelDepth depth)
		{
			_handle = IntPtr.Zero;
			ErrorHandling.ManageError(CreateDefectDetection(width, height, depth, ref _handle));
		}

		#endregion

		/// <summary>
		/// The buffer pointer is forwarded unchanged; nothing on the managed side checks its size
		/// against the dimensions given at creation.
		/// </summary>
		public void AccumulateDark(IntPtr imageBuffer)
		{
			ErrorHandling.ManageError(DD_AccumulateDark(_handle, imageBuffer));
		}
		public void AccumulateGray(IntPtr imageBuffer)
		{
			ErrorHandling.ManageError(DD_AccumulateGray(_handle, imageBuffer));
		}

		public void ResetDark()
		{
			ErrorHandling.ManageError(DD_ResetDark(_handle));
		}

		public void ResetGray()
		{
			ErrorHandling.ManageError(DD_ResetGrey(_handle));
		}

		/// <summary>
		/// Runs the native search, then loops over the reported count and fetches each pixel into
		/// one reused local before adding it. A count of zero gives an empty list. If any by-index
		/// call fails, ManageError throws and the pixels gathered so far are dropped with the list.
		/// </summary>
		public List<DefectivePixel> FindLeaky(UInt64 maxFound, float threshold)
		{
			ErrorHandling.ManageError(DD_FindLeaky(_handle, maxFound, threshold));

			List<DefectivePixel> pDefList = new List<DefectivePixel>();
			Int64 leakycount = 0;
			ErrorHandling.ManageError(DD_GetLeakyCount(ref leakycount));
			DefectivePixel tmp = new DefectivePixel();
			for (int i = 0; i < leakycount; i++)
			{
				ErrorHandling.ManageError(DD_GetLeakyByIndex(i, ref tmp));
				pDefList.Add(tmp);
			}
			return pDefList;
		}

		/// <summary>
		/// Follows the same run, count and fetch sequence as FindLeaky, but through the
		/// hot-and-cold entry points, so its results come from a separate native count and index
		/// pair.
		/// </summary>
		public List<DefectivePixel> FindHotNCold(UInt64 maxFound, float threshold)
		{
			ErrorHandling.ManageError(DD_FindHotNCold(_handle, maxFound, threshold));

			List<DefectivePixel> pDefList = new List<DefectivePixel>();
			Int64 hotNCold = 0;
			ErrorHandling.ManageError(DD_GetHotNColdCount(ref hotNCold));
			DefectivePixel tmp = new DefectivePixel();
			for (int i = 0; i < hotNCold; i++)
			{
				ErrorHandling.ManageError(DD_GetHotNColdByIndex(i, ref tmp));
				pDefList.Add(tmp);
			}
			return pDefList;
		}


		/// <summary>
		/// If the native dispose fails, ManageError throws before the handle is cleared, so the old
		/// handle stays in the field.
		/// </summary>
		public void Dispose()
		{
			ErrorHandling.ManageError(DD_Dispose(_handle));
			_handle = IntPtr.Zero;
		}

	}

	/// <summary>
	/// Both the class and its constructor are internal, so this factory is how code outside the
	/// assembly gets a detector.
	/// </summary>
	public static class DefectDetectionFactory
	{
		public static IDefectDetection Create(Int64 width, Int64 height, PixelDepth depth)
		{
			return new LorretorDefectDetection(width, height, depth);
		}
	}
}
