using BriveTix.FrameTypes;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BriveTix.IO {
    /// <summary>
    /// Records the frames of record-enabled connections against the transport position and plays
    /// them back into those connections. Entering Live stops and returns to position 0; entering
    /// Recording replaces what was recorded from the current position on.
    /// </summary>
    public class IOTransport {
        public enum TransportMode {
            Live = 0,
            Recording = 1,
            Playback = 2
        }

        class RecordedFrame {
            public IOConnection Connection;
            public uint Time;
            public CompressedDataFrame Frame;
            public bool Compressed;
        }

        List<RecordedFrame> _frames = new List<RecordedFrame>();
        TransportMode _mode = TransportMode.Live;
        uint _position;
        DateTime _clockStart = DateTime.Now;
        int _nextFrame;
        Thread _player;

        public TransportMode CurrentMode {
            get { return _mode; }
            set {
                lock (_frames) {
                    // Position is read before _mode changes, so switching between Recording and
                    // Playback keeps the running time. Live resets it to 0.
                    _position = value == TransportMode.Live ? 0 : Position;
                    _mode = value;
                    // The clock restarts so that Position continues from _position rather than
                    // jumping.
                    _clockStart = DateTime.Now;
                    if (value == TransportMode.Recording) {
                        _frames.RemoveAll(f => f.Time >= _position);
                    }
                    Seek();
                }
                // Started outside the lock. A player thread that is still alive is reused, and the
                // loop ends on its own once the mode leaves Playback.
                if (value == TransportMode.Playback && (_player == null || !_player.IsAlive)) {
                    _player = new Thread(Play) { IsBackground = true };
                    _player.Start();
                }
            }
        }

        /// <summary>
        /// Milliseconds into the recording; it runs on while recording or playing.
        /// </summary>
        public uint Position {
            get {
                if (_mode == TransportMode.Live) {
                    return _position;
                }
                // With _position at 5000 and 1.2 s since the clock restarted, this gives 6200.
                return _position + (uint)(DateTime.Now - _clockStart).TotalMilliseconds;
            }
            set {
                lock (_frames) {
                    _position = value;
                    _clockStart = DateTime.Now;
                    Seek();
                }
            }
        }

        public void SaveFrame(IOConnection connection, GenericFrame frame) {
            if (_mode != TransportMode.Recording) {
                return;
            }
            // The time is taken before compression, so a slow compression still files the frame at
            // the moment it arrived.
            uint time = Position;
            if (Settings.EnableCompressionOnRecord && frame.CanCompressData) {
                frame.Compress(compressed => AddFrame(connection, time, compressed, true), null);
            } else {
                // The data is copied into the recorded frame here, so the record does not depend
                // on the source frame's buffer.
                AddFrame(connection, time, new CompressedDataFrame(frame.BinarySerialize(), frame.DataPtr, (int)frame.DataLength, frame.GetType()), false);
            }
        }

        void AddFrame(IOConnection connection, uint time, CompressedDataFrame frame, bool compressed) {
            lock (_frames) {
                _frames.Add(new RecordedFrame { Connection = connection, Time = time, Frame = frame, Compressed = compressed });
            }
        }

        void Seek() {
            // Play walks forward from this index, which relies on _frames being in Time order.
            // Recording appends at rising positions after the later frames have been cut.
            _nextFrame = _frames.FindIndex(f => f.Time >= _position);
            if (_nextFrame < 0) {
                _nextFrame = _frames.Count;
            }
        }

        void Play() {
            while (_mode == TransportMode.Playback) {
                var due = new List<RecordedFrame>();
                lock (_frames) {
                    uint now = Position;
                    // Due frames are collected under the lock and handed back outside it, so
                    // FrameArrived runs without holding _frames.
                    while (_nextFrame < _frames.Count && _frames[_nextFrame].Time <= now) {
                        due.Add(_frames[_nextFrame++]);
                    }
                }
                foreach (var recorded in due) {
                    HandBack(recorded);
                }
                // Polls about once per millisecond, which bounds how late a frame is delivered.
                Thread.Sleep(1);
            }
        }

        void HandBack(RecordedFrame recorded) {
            if (recorded.Compressed) {
                recorded.Frame.Decompress(frame => recorded.Connection.FrameArrived(frame, true), error => Console.WriteLine("IOTransport: " + error.Message));
                return;
            }
            // Each playback gets its own deserialized copy with its own data block, so the same
            // recording can be played again.
            var copy = (GenericFrame)GenericFrame.BinaryDeserialize(recorded.Frame.FrameData, recorded.Frame.FrameType);
            if (recorded.Frame.DataLength > 0) {
                // A buffer is allocated only when deserialization left none.
                if (copy.DataPtr == IntPtr.Zero) {
                    copy.Initialize((int)recorded.Frame.DataLength);
                }
                VideoFrame.memcpyWin(copy.DataPtr, recorded.Frame.DataPtr, (UIntPtr)recorded.Frame.DataLength);
            }
            recorded.Connection.FrameArrived(copy, true);
        }
    }
}
