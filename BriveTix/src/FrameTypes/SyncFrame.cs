/*
 * Frame stamping its UTC creation time into a private field and carrying a public frame count.
 */
using Newtonsoft.Json.Bson;
using System;

namespace BriveTix.FrameTypes
{
    public class SyncFrame: GenericFrame
    {
        DateTime _syncTime;
        public long FrameCount;

        public SyncFrame()
        {
            _syncTime = DateTime.UtcNow;
        }
    }
}
