using BriveTix.FrameTypes;
using BriveTix.IO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveTix.DummyIO
{
    /// <summary>
    /// A plain data copy of a connection, free of live device references, so it can be sent as
    /// JSON.
    /// </summary>
    public class DummyIOConnection
    {
        public string Name;
        public Guid guid;
        public ConnectionType ConnType;
        /// <summary>
        /// How many past frames to keep buffered; the default is 10.
        /// </summary>
        public int OldFrameBuffer = 10;

        public bool isMonitoring;
        public Type FrameType;
        public Type LastFrameType;
        public DateTime LastUpdate;
        public bool HasData;
        public bool HasError;
        public Exception LastError;

        public List<Type> AcceptedFrameTypes;

        public DummyIOConnection ConnectedTo;
    }
    public class DummyIOOption
    {
        /// <summary>
        /// Options generally have GUIDs, so that the program can store arbitrary options.
        /// </summary>
        public string guid;

        /// <summary>
        /// String that dictates the actual type of this option. Options can have the following types:
        /// * Int
        /// * Double
        /// * List[Int, Double, String]
        /// </summary>
        public string DataType;

        /// <summary>
        /// For lists, data reference which contains the currently available data to pick from.
        /// </summary>
        public List<string> Data;

        /// <summary>
        /// The actual value of the setting. Strictly a visual thing, can be converted into the correct type or data index with a getter method, such as GetValue
        /// </summary>
        public string Value;

        /// <summary>
        /// The preferred type of control that the client should show. For example, a "Options" list would generally want to show a dropdown selector
        /// In contrast, something like "Scale" would want to show a slider or a rocker.
        /// </summary>
        public string PreferredControl;
        public ControllerFrame ControlInfo;

        /// <summary>
        /// Returns the string value of this option, or for Lists it returns the string at the index of the option.Value
        /// </summary>
        /// <returns></returns>
        public string GetValue()
        {
            if(this.DataType == "list")
            {
                int val;
                if(int.TryParse(this.Value, out val) && val >= 0 && this.Data.Count > val)
                {
                    return this.Data[val];
                }
            }
            else
            {
                return this.Value;
            }

            return "";
        }
    }
    /// <summary>
    /// A serializable snapshot of a device with its connections, options and presets.
    /// </summary>
    public class DummyIODevice
    {
        public string Name;
        public Guid guid;

        public int DisplayRow;

        public List<DummyIOConnection> Connections;
        public Dictionary<string, DummyIOOption> Options;

        public string DeviceType;
        public IOPreset.AnimationType AnimationStyle;
        public double AnimationTime;

        public List<IOPreset> Presets;
    }
}
