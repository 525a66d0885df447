/*
 * Carries frames through one connection point of a device. FrameArrived is the main path. It drops
 * frames during playback or closing, stamps the frame's Owner and saves the frame through the
 * device transport when recording. It then moves the previous frame into a bounded history,
 * forwards the frame to a connected collector, renders a monitor bitmap and runs OnFrameArrived,
 * whose result sets HasError. Setters report changes back through the parent device's
 * ConnectionUpdated callback, and each instance registers itself in AllConnections under its guid
 * string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using BriveTix.FrameTypes;

namespace BriveTix.IO {
    public class IOConnection {

        /// <summary>
        /// Process-wide registry shared by every connection and keyed by guid string; the first
        /// constructor call that finds it null creates it.
        /// </summary>
        public static ConcurrentDictionary<string, IOConnection> AllConnections;


        public string Name;

        public Guid guid;

        [JsonIgnore]
        public IODevice ParentDevice;

        public ConnectionType ConnType;

        public bool isMonitoring;

        /// <summary>
        /// Holds the frames that were current before the latest one; FrameArrived trims it to
        /// OldFrameBuffer entries and disposes the frames this connection still owns.
        /// </summary>
        [JsonIgnore]
        ConcurrentQueue<GenericFrame> LatestInputFrames;
        [JsonIgnore]
        public Bitmap MonitorBitmap;

        public GenericFrame CurrentInputFrame;

        [JsonIgnore]
        public Func<GenericFrame, bool> OnFrameArrived;

        [JsonIgnore]
        public Action OnConnectionChanged;



        public Type FrameType;

        public Type LastFrameType;

        public DateTime LastUpdate;

        public bool HasData;

        bool _hasError;

        /// <summary>
        /// Raises ConnectionUpdated only when the value actually changes, so repeated failures
        /// notify once.
        /// </summary>
        public bool HasError {
            get { return _hasError; }
            set {
                if (value != _hasError) {
                    _hasError = value;
                    if (ParentDevice != null) {
                        ParentDevice.ConnectionUpdated(this);
                    }
                }
            }
        }

        public Exception LastError;

        public bool ExternalSource;

        bool _recordEnabled;

        public bool RecordEnabled {
            get { return _recordEnabled; }
            set {
                if (_recordEnabled != value) {
                    _recordEnabled = value;
                    ParentDevice.ConnectionUpdated(this);
                }
            }
        }

        public string Description;

        public List<Type> AcceptedFrameTypes;

        IOConnection _connectedTo;

        /// <summary>
        /// Reassigning the same reference does nothing; a new target raises the device's
        /// ConnectionUpdated and then OnConnectionChanged.
        /// </summary>
        public IOConnection ConnectedTo {
            get { return _connectedTo; }
            set {
                if (_connectedTo != value) {
                    _connectedTo = value;
                    if (ParentDevice != null) {
                        ParentDevice.ConnectionUpdated(this);
                    }
                    if (OnConnectionChanged != null) {
                        OnConnectionChanged();
                    }
                }
            }
        }

        public int OldFrameBuffer = 10;

        public bool AllowSave = true;

        public IOConnection(IODevice parentDevice, ConnectionType connType, Type frameType) {

            AcceptedFrameTypes = new List<Type>();

            FrameType = frameType;

            AcceptedFrameTypes.Add(FrameType);


            if(AllConnections == null) {
                AllConnections = new ConcurrentDictionary<string, IOConnection>();
            }

            guid = Guid.NewGuid();
            while (!AllConnections.TryAdd(guid.ToString(), this)) {
                Thread.Sleep(1);
            }
            
            ParentDevice = parentDevice;
            ConnType = connType;

            LatestInputFrames = new ConcurrentQueue<GenericFrame>();
        }

        /// <summary>
        /// Matches exact types only, so a subclass of an accepted type is refused unless it is
        /// listed itself. The constructor seeds the list with frameType.
        /// </summary>
        public bool CanAcceptFrame(Type frameType) {

            if (AcceptedFrameTypes.Contains(frameType)) { 
                return true;
            }
            return false;
        }

        public void FrameArrived(GenericFrame frame, bool TransportOverride = false) {
            if (ExternalSource) { 
                // While the transport is in Playback mode, external sources and recording
                // connections drop frames unless the caller passes TransportOverride.
                if (ParentDevice.Transport.CurrentMode == IOTransport.TransportMode.Playback && !TransportOverride) {
                    return;
                }
            }
            if (RecordEnabled) {
                if(ParentDevice.Transport.CurrentMode == IOTransport.TransportMode.Playback && !TransportOverride) {
                    return;
                }
            }

            if (ParentDevice.IsClosing) { //Don't accept frames while closing
                return;
            }

            // Owner decides who disposes the frame later: the trimming loop below only disposes
            // history frames whose Owner is still this connection.
            frame.Owner = this;

            if (RecordEnabled && AllowSave) {
                if(ParentDevice.Transport != null) {
                    ParentDevice.Transport.SaveFrame(this, frame);
                }
            }

            var type = frame.GetType();
            if (LastFrameType != type) {
                LastFrameType = type;
                ParentDevice.ConnectionUpdated(this);
            }

            if (CurrentInputFrame != null) {
                LatestInputFrames.Enqueue(CurrentInputFrame);
            }
            CurrentInputFrame = frame;

            // Forwarding re-stamps Owner to the collector, unless the collector returns early, so
            // this connection's history later drops the frame without disposing it and leaves that
            // to the collector. Example: A forwards f to collector B and B sets f.Owner to B. The
            // self check stops endless recursion.
            if (ConnectedTo != null && ConnectedTo.ConnType == ConnectionType.Collector && ConnectedTo != this) {
                ConnectedTo.FrameArrived(frame);
            }

            LastUpdate = DateTime.Now;
            // Only the first frame, while HasData is still false, raises DataArrived.
            if (!HasData) {
                HasData = true;
                if (ParentDevice.DataArrived != null) {
                    ParentDevice.DataArrived(this);
                }
            }

            // The bitmap is rendered at the device's monitor size, and the event wakes the
            // device's monitor task, which hands the bitmap to MonitorCallback.
            if (isMonitoring) {
                
                if (LastFrameType == typeof(VideoFrame)) {

                    MonitorBitmap = ((VideoFrame)frame).GetBitmap(ParentDevice.MonitorWidth, ParentDevice.MonitorHeight);
                    ParentDevice.monitorPreviewReady.Set();
                } else if(LastFrameType == typeof(AudioFrame)) {

                    MonitorBitmap = ((AudioFrame)frame).GetBitmap(ParentDevice.MonitorWidth, ParentDevice.MonitorHeight);
                    ParentDevice.monitorPreviewReady.Set();
                }
            }

            try {
                bool retVal = true;
                if (OnFrameArrived != null) {
                    retVal = OnFrameArrived(frame);
                }

                HasError = !retVal;

            } catch(Exception e) {
                LastError = e;
                HasError = true;
            }

            List<GenericFrame> framesToKeep = new List<GenericFrame>();

            // Example with OldFrameBuffer 10 and 12 queued frames: two are dequeued. An unpinned
            // one owned here is disposed, a pinned one is set aside, and a frame owned elsewhere
            // is just dropped.
            while(LatestInputFrames.Count > OldFrameBuffer) {
                GenericFrame referenceFrame;

                if (LatestInputFrames.TryDequeue(out referenceFrame) && referenceFrame.Owner == this) {
                    
                    if (referenceFrame.Pinned) {
                        framesToKeep.Add(referenceFrame);
                    } else {
                        referenceFrame.Dispose();
                    }
                }
            }

            // Pinned frames go back at the tail, so the queue can stay above OldFrameBuffer for as
            // long as they remain pinned.
            foreach (var refFrame in framesToKeep) {
                LatestInputFrames.Enqueue(refFrame);
            }
        }

        public void ToggleMonitor() {
            isMonitoring = !isMonitoring;
            if (isMonitoring) {
                ParentDevice.StartMonitor(this);
            } else {
                ParentDevice.StopMonitor(this);
            }
        }
    }
}
