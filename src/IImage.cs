/*
 * Exposes a native image handle as IImage, the frame type produced by IDevice.GetNextImage,
 * ImageFactory.Create, Clone and conversion. LorretorImage stores only the handle and an optional
 * NodeFactory. Every property asks the native library again on each access through a ref
 * out-parameter, and the result goes through ManageError. Chunk nodes are resolved natively and
 * then wrapped by the NodeFactory, so images built without a factory cannot return them. Clone and
 * Coverter each get a new native handle and wrap it in a new LorretorImage that shares the same
 * factory. Each wrapper disposes only its own handle.
 */
using System;

namespace Lorretor
{
	public interface IImage : IDisposable, ICloneable
	{
		/// <summary>
		/// Raw native handle of this image, returned as stored; after Dispose it reads as zero.
		/// </summary>
		IntPtr Handle { get; }

		// Resolution of the final image after optional partial scan has been applied
		Int64 Width { get;}
		Int64 Height { get;}

		// Contains information about a partial scan region inside the payload,
		// If OffsetX and OffsetY are (0, 0) then its not a partial scan.
		Int64 OffsetX { get; }
		Int64 OffsetY { get; }

		// Some cameras, like Zynq, pad the payload with extra lines and rows, this information is useful to discard 
		// those extra lines if neccessary.
		Int64 PaddingX { get; }
		Int64 PaddingY { get; }

		/// <summary>
		/// The format reported by the native image; Coverter takes a target format of the same
		/// PfncFormat type.
		/// </summary>
		PfncFormat PixelFormat { get; }
		UInt64 FrameID { get; }
		UInt64 Timestamp { get; }
		Int64 PayloadSize { get; }
		Boolean IsIncomplete { get; }
		Int64 BytesFilled { get; }                        // Number of bytes filled in the payload buffer 
		/// <summary>
		/// A native pointer fetched again on each read; reading it copies no pixel data.
		/// </summary>
		IntPtr Data { get; }

		/// <summary>
		/// The member is spelled HasChunckData here and in the implementation, so callers must use
		/// that spelling.
		/// </summary>
		Boolean HasChunckData { get; }
		GenApi.INode GetChunkNode(string name);
		/// <summary>
		/// Typed variant of GetChunkNode. T must be a GenApi.IValue, and the NodeFactory is asked
		/// to produce that type.
		/// </summary>
		T GetChunkNode<T>(string name) where T : GenApi.IValue;

		// return an image with the data copied and formated to the new requested format
		IImage Coverter(PfncFormat dest_format);
	}

	/// <summary>
	/// Holds no cached state besides the handle, so repeated property reads in a loop each cost one
	/// native call.
	/// </summary>
	internal class LorretorImage : IImage, ICloneable
	{
		IntPtr _handle;
		NodeFactory _nodeFactory;

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetWidth")]
		private static extern LorretorError IMG_GetWidth(IntPtr hImage, ref Int64 width);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetHeight")]
		private static extern LorretorError IMG_GetHeight(IntPtr hImage, ref Int64 height);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetOffsetX")]
		private static extern LorretorError IMG_GetOffsetX(IntPtr hImage, ref Int64 offsetX);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetOffsetY")]
		private static extern LorretorError IMG_GetOffsetY(IntPtr hImage, ref Int64 offsetY);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetPaddingX")]
		private static extern LorretorError IMG_GetPaddingX(IntPtr hImage, ref Int64 paddingX);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetPaddingY")]
		private static extern LorretorError IMG_GetPaddingY(IntPtr hImage, ref Int64 paddingY);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetPixelFormat")]
		private static extern LorretorError IMG_GetPixelFormat(IntPtr hImage, ref PfncFormat format);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetFrameID")]
		private static extern LorretorError IMG_GetFrameID(IntPtr hImage, ref UInt64 frameId);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetTimestamp")]
		private static extern LorretorError IMG_GetTimestamp(IntPtr hImage, ref UInt64 timestamp);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetPayloadSize")]
		private static extern LorretorError IMG_GetPayloadSize(IntPtr hImage, ref Int64 payloadSize);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_IsIncomplete")]
		private static extern LorretorError IMG_IsIncomplete(IntPtr hImage, ref bool isIncomplete);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetBytesFilled")]
		private static extern LorretorError IMG_GetBytesFilled(IntPtr hImage, ref Int64 bytesFilled);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetData")]
		private static extern LorretorError IMG_GetData(IntPtr hImage, ref IntPtr buffer);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_HasChunkData")]
		private static extern LorretorError IMG_HasChunkData(IntPtr hImage, ref bool hasChunkData);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_GetChunkNode")]
		private static extern LorretorError IMG_GetChunkNode(IntPtr hImage, string name, ref IntPtr hNode);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_Clone")]
		private static extern LorretorError IMG_Clone(IntPtr hImage, ref IntPtr hImageClone);

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_Convert")]
		private static extern LorretorError IMG_Convert(IntPtr hImage, PfncFormat format, ref IntPtr hImageConverted);

		// IDisposable
		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "IMG_Dispose")]
		private static extern LorretorError IMG_Dispose(IntPtr hImage);

		public IntPtr Handle
		{
			get
			{
				return _handle;
			}
		}

		#region Public Constructor

		/// <summary>
		/// A null nodeFactory is allowed, for example from ImageFactory. On such an image both
		/// GetChunkNode overloads throw.
		/// </summary>
		internal LorretorImage(IntPtr handle, NodeFactory nodeFactory = null)
		{
			_handle = handle;
			_nodeFactory = nodeFactory;
		}

		#endregion

		public Int64 Width
		{
			get
			{
				Int64 value = 0;
				ErrorHandling.ManageError(IMG_GetWidth(_handle, ref value));
				return value;
			}
		}

		public Int64 Height
		{
			get
			{
				Int64 value = 0;
				ErrorHandling.ManageError(IMG_GetHeight(_handle, ref value));
				return value;
			}
		}

		public Int64 OffsetX
		{
			get
			{
				Int64 value = 0;
				ErrorHandling.ManageError(IMG_GetOffsetX(_handle, ref value));
				return value;
			}
		}

		public Int64 OffsetY
		{
			get
			{
				Int64 value = 0;
				ErrorHandling.ManageError(IMG_GetOffsetY(_handle, ref value));
				return value;
			}
		}

		public Int64 PaddingX
		{
			get
			{
				Int64 value = 0;
				ErrorHandling.ManageError(IMG_GetPaddingX(_handle, ref value));
				return value;
			}
		}

		public Int64 PaddingY
		{
			get
			{
				Int64 value = 0;
				ErrorHandling.ManageError(IMG_GetPaddingY(_handle, ref value));
				return value;
			}
		}

		public PfncFormat PixelFormat
		{
			get
			{
				// InvalidPixelFormat is only the starting value of the ref argument that the
				// native call fills in.
				PfncFormat value = PfncFormat.InvalidPixelFormat;
				ErrorHandling.ManageError(IMG_GetPixelFormat(_handle, ref value));
				return value;
			}
		}

		public UInt64 FrameID
		{
			get
			{
				UInt64 value = 0;
				ErrorHandling.ManageError(IMG_GetFrameID(_handle, ref value));
				return value;
			}
		}

		public UInt64 Timestamp
		{
			get
			{
				UInt64 value = 0;
				ErrorHandling.ManageError(IMG_GetTimestamp(_handle, ref value));
				return value;
			}
		}

		public Int64 PayloadSize
		{
			get
			{
				Int64 value = 0;
				ErrorHandling.ManageError(IMG_GetPayloadSize(_handle, ref value));
				return value;
			}
		}

		public bool IsIncomplete
		{
			get
			{
				bool value = false;
				ErrorHandling.ManageError(IMG_IsIncomplete(_handle, ref value));
				return value;
			}
		}

		public Int64 BytesFilled
		{
			get
			{
				Int64 value = 0;
				ErrorHandling.ManageError(IMG_GetBytesFilled(_handle, ref value));
				return value;
			}
		}

		public IntPtr Data
		{
			get
			{
				IntPtr value = IntPtr.Zero;
				ErrorHandling.ManageError(IMG_GetData(_handle, ref value));
				return value;
			}
		}


		public bool HasChunckData
		{
			get
			{
				bool hasChunkdata = false;
				ErrorHandling.ManageError(IMG_HasChunkData(_handle, ref hasChunkdata));
				return hasChunkdata;
			}
		}

		/// <summary>
		/// The native lookup runs before the factory check, so a native error surfaces as a
		/// Lorretor exception even on an image with no factory. Otherwise, a missing factory raises
		/// a plain Exception.
		/// </summary>
		public GenApi.INode GetChunkNode(string name)
		{
			IntPtr chunkNode = IntPtr.Zero;
			ErrorHandling.ManageError(IMG_GetChunkNode(_handle, name, ref chunkNode));
			if (_nodeFactory != null)
			{
				return _nodeFactory.Node(chunkNode);
			}
			else
			{
				throw new Exception("Chunk node not supported on this image");
			}
		}

		public T GetChunkNode<T>(string name) where T: GenApi.IValue
		{
			IntPtr chunkNode = IntPtr.Zero;
			ErrorHandling.ManageError(IMG_GetChunkNode(_handle, name, ref chunkNode));
			if (_nodeFactory != null)
			{
				return _nodeFactory.Node<T>(chunkNode);
			}
			else
			{
				throw new Exception("Chunk node not supported on this image");
			}
		}


		/// <summary>
		/// Produces a separate native image in dest_format and wraps it with this image's factory.
		/// The original is left as it was, and both must be disposed.
		/// </summary>
		public IImage Coverter(PfncFormat dest_format)
		{
			IntPtr converted = IntPtr.Zero;
			ErrorHandling.ManageError(IMG_Convert(_handle, dest_format, ref converted));
			return new LorretorImage(converted, _nodeFactory);
		}

		#region IDispose

		/// <summary>
		/// The handle is zeroed only after the native dispose returns success; a failure throws
		/// first and leaves it set.
		/// </summary>
		public void Dispose()
		{
			ErrorHandling.ManageError(IMG_Dispose(_handle));
			_handle = IntPtr.Zero;
		}

		/// <summary>
		/// Returned as object to satisfy ICloneable, so callers cast it back to IImage. The clone
		/// has its own native handle and its own Dispose.
		/// </summary>
		public object Clone()
		{
			IntPtr clone = IntPtr.Zero;
			ErrorHandling.ManageError(IMG_Clone(_handle, ref clone));
			return new LorretorImage(clone, _nodeFactory);
		}

		#endregion
	}


	/// <summary>
	/// Wraps caller-supplied pixel memory described by width, height and format into a native
	/// image.
	/// </summary>
	public static class ImageFactory
	{
		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "CreateImage")]
		private static extern LorretorError CreateImage(IntPtr data, Int64 width, Int64 height, PfncFormat pfncFormat, ref IntPtr hImage);

		public static IImage Create(IntPtr data, Int64 width, Int64 height, PfncFormat pfncFormat)
		{
			IntPtr handle = IntPtr.Zero;
			ErrorHandling.ManageError(CreateImage(data, width, height, pfncFormat, ref handle));

			// Built without a NodeFactory, so chunk-node access on these images throws.
			return new Lorretor.LorretorImage(handle, null);
		}
	}
}
