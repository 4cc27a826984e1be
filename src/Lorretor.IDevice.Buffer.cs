using System;


namespace Lorretor
{
    public interface IImage : IDisposable, ICloneable
    {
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

        PfncFormat PixelFormat { get; }
        /// <summary>
        /// Identifiers reported with the captured buffer.
        /// </summary>
        UInt64 FrameID { get; }
        UInt64 Timestamp { get; }
        Int64 PayloadSize { get; }
        /// <summary>
        /// When true, the payload may hold fewer valid bytes than PayloadSize; BytesFilled gives
        /// the valid count.
        /// </summary>
        Boolean IsIncomplete { get; }
        Int64 BytesFilled { get; }                        // Number of bytes filled in the payload buffer 
        /// <summary>
        /// Points at the payload memory rather than a managed copy.
        /// </summary>
        IntPtr Data { get; }

        Boolean HasChunckData { get; }
        GenApi.INode GetChunkNode(string name);
        T GetChunkNode<T>(string name) where T : GenApi.IValue;

        // return an image with the data copied and formated to the new requested format
        IImage Coverter(PfncFormat dest_format);
    }
}
