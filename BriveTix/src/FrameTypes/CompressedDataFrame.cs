/*
 * Holds a frame in packed form: the serialized frame object in FrameData, its runtime Type in
 * FrameType, and its payload in an unmanaged buffer that this instance allocates and frees.
 * Decompress rebuilds the frame object and asks it to unpack that buffer, reporting through
 * callbacks.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace BriveTix.FrameTypes
{
    public class CompressedDataFrame : GenericFrame
    {
        public Type FrameType;

        public byte[] FrameData;

        [JsonConstructor]
        public CompressedDataFrame(byte[] frameData, Type frameType)
        {
            FrameData = frameData;
            FrameType = frameType;
        }

        /// <summary>
        /// Allocates its own buffer of size bytes and fills it from dataPtr through memcpyWin, so
        /// DataLength then equals size.
        /// </summary>
        public CompressedDataFrame(byte[] frameData, IntPtr dataPtr, int size, Type frameType)
        {
            FrameType = frameType;

            DataPtr = Marshal.AllocHGlobal(size);

            VideoFrame.memcpyWin(DataPtr, dataPtr, (UIntPtr)size);
            DataLength = (uint)size;

            FrameData = frameData;
        }

        /// <summary>
        /// A length of zero or less allocates nothing and leaves DataLength as it was.
        /// </summary>
        public override void Initialize(int dataLength = 0)
        {
            if (dataLength > 0)
            {
                DataPtr = Marshal.AllocHGlobal(dataLength);
                DataLength = (uint)dataLength;
            }
        }

        public void Decompress(Action<GenericFrame> success, Action<Exception> failure)
        {
            GenericFrame frame = (GenericFrame)GenericFrame.BinaryDeserialize(FrameData, FrameType);
            if(frame.CanCompressData)
            {
                // The rebuilt frame stays pinned until its success callback has run.
                frame.Pinned = true;

                frame.Decompress(DataPtr, (int)DataLength, (GenericFrame outFrame)=> {                    
                    success(outFrame);
                    frame.Pinned = false;
                },
                (Exception ex)=> { failure(ex); });
            }
        }

        /// <summary>
        /// The buffer is freed only when DataLength is positive, which the copying constructor and
        /// a positive Initialize both set after allocating.
        /// </summary>
        ~CompressedDataFrame()
        {
            if(DataLength > 0)
            {
                Marshal.FreeHGlobal(DataPtr);
            }
        }

    }
}
