using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System;
using System.IO;
using System.Linq;

namespace BriveTix.FrameTypes
{
    /// <summary>
    /// The container that gets moved around inside of our IO system. We'll be putting the name of the object 
    /// into the frame, that way, once we recieve it on the other end, we'll be able to determine the type of 
    /// the actual frame so we know what we're de-serializing.
    /// </summary>
    public class GenericFrame
    {
        [JsonIgnore] public IO.IOConnection Owner;
        public bool Pinned = false;

        public virtual byte[] BinarySerialize()
        {
            // The stream is read with ToArray after the writer is disposed, which still works and
            // returns only the written bytes.
            MemoryStream ms = new MemoryStream();
            using (BsonWriter writer = new BsonWriter(ms))
            {
                JsonSerializer serializer = new JsonSerializer();
                // Serializes the runtime type, so subclass fields are included; Owner, DataLength
                // and DataPtr are skipped by JsonIgnore.
                serializer.Serialize(writer, this);
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Base frames need no setup; subclasses override this to size their buffers from
        /// dataLength.
        /// </summary>
        public virtual void Initialize(int dataLength = 0)
        {
        }

        public bool CanCompressData;
        [JsonIgnore] public uint DataLength;
        [JsonIgnore] public IntPtr DataPtr;

        /// <summary>
        /// Base frames cannot compress; success is never called, and failure only fires when a
        /// handler is given.
        /// </summary>
        public virtual void Compress(Action<CompressedDataFrame> success, Action<Exception> failure)
        {
            if (failure != null)
            {
                failure(new Exception("No compression algorithm exists for this object."));
            }
        }

        public virtual void Decompress(IntPtr dataPtr, int dataSize, Action<GenericFrame> success, Action<Exception> failure)
        {
            if (failure != null)
            {
                failure(new Exception("No decompression algorithm exists for this object."));
            }
        }

        /// <summary>
        /// ReturnType must match the type the bytes were written as, since BSON carries no type
        /// name here.
        /// </summary>
        public static object BinaryDeserialize(byte[] data, Type ReturnType)
        {
            using (BsonReader reader = new BsonReader(new MemoryStream(data)))
            {
                JsonSerializer serializer = new JsonSerializer();
                return serializer.Deserialize(reader, ReturnType);
            }
        }

        public virtual void Dispose()
        {

        }
    }
}
