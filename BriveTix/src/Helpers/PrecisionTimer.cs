using System;

namespace BriveTix.Helpers
{
    /// <summary>
    /// A periodic timer on the multimedia timer (NativeMethods.TimeSetEvent); Elapsed runs on the
    /// timer's own thread every Interval milliseconds.
    /// </summary>
    public class PrecisionTimer : IDisposable
    {
        const uint TIME_PERIODIC = 1;

        public uint Interval = 1;
        public event EventHandler Elapsed;

        MultimediaTimerCallback _callback;
        uint _timerId;
        uint _userCtx;

        public void Start()
        {
            _callback = (uint id, uint msg, ref uint userCtx, uint rsv1, uint rsv2) => Elapsed?.Invoke(this, EventArgs.Empty);
            _timerId = NativeMethods.TimeSetEvent(Interval, 0, _callback, ref _userCtx, TIME_PERIODIC);
        }

        public void Stop()
        {
            if (_timerId != 0)
            {
                NativeMethods.TimeKillEvent(_timerId);
                _timerId = 0;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
