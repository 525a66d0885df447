using BriveTix.IO;

namespace HectorService
{
    /// <summary>
    /// A device's place in the rack.
    /// </summary>
    public class RackIODevice
    {
        public IODevice device;
    }
}
