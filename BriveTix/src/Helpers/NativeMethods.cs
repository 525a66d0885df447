/*
 * Declares P/Invoke bindings to the winmm multimedia timer. TimeSetEvent starts a timer that
 * invokes the given callback and returns a timer id. TimeKillEvent takes that id to stop the
 * timer.
 */
using System.Runtime.InteropServices;

namespace BriveTix.Helpers
{
    delegate void MultimediaTimerCallback(
    uint id, uint msg, ref uint userCtx, uint rsv1, uint rsv2);

    internal static class NativeMethods
    {
        [DllImport("winmm.dll", EntryPoint = "timeSetEvent", SetLastError = true)]
        internal static extern uint TimeSetEvent(
            uint msDelay, uint msResolution, MultimediaTimerCallback callback,
            ref uint userCtx, uint eventType);
        [DllImport("winmm.dll", EntryPoint = "timeKillEvent", SetLastError = true)]
        internal static extern void TimeKillEvent(uint uTimerId);
    }
}
