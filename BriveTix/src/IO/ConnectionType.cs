/*
 * The devices use Generator for output ports and Collector for input ports.
 */
using BriveTix.FrameTypes;

namespace BriveTix.IO
{
    public enum ConnectionType
    {
        Generator = 0,
        Collector = 1
    }
}
