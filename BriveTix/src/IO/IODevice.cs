/*
 * Base for a device plugin that holds named options, connections and presets, and registers itself
 * in the static AllDevices map under its guid. Changes reach listeners through callback fields
 * such as DeviceUpdated, ConnectionUpdated and OptionUpdated. SetOption routes each change through
 * the option's OnValueChanging hook, which can cancel it, then through SetValue and
 * OnValueChanged. Monitoring is a handshake with IOConnection: StartMonitor marks one connection
 * and starts a task that waits on monitorPreviewReady. The connection sets that event after
 * rendering MonitorBitmap, and StopMonitor clears the flag and sets the event so the task can
 * exit. GetPluginData turns metadata, connections and options into a PluginData record.
 */
using BriveTix.FrameTypes;
using BriveTix.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;


namespace BriveTix.IO {
    public class IODevice {
        /// <summary>
        /// Process-wide registry of live devices keyed by guid string; the constructor adds to it
        /// and Shutdown removes from it.
        /// </summary>
        public static ConcurrentDictionary<string, IODevice> AllDevices;

        public string Name;
        public Guid guid = Guid.NewGuid();

        public int Index;
        public int DisplayRow;

        public string ShortDescription;
        public string LongDescription;

        public Dictionary<string, string> Changes;

        public enum LicenseType {
            Free = 0, Registered= 1, Commercial= 2, Enterprise= 3
        }

        string _currentPresetName;
        /// <summary>
        /// Every assignment raises DeviceUpdated, even when the name is unchanged; IOPreset.Apply
        /// sets it before doing anything else.
        /// </summary>
        public string CurrentPresetName {
            get {
                return _currentPresetName;
            }
            set {
                _currentPresetName = value;
                if (DeviceUpdated != null) {
                    DeviceUpdated(this);
                }
            }
        }

        public string PluginGUID;
        public Dictionary<string, string> CompatibleWith;
        public Dictionary<string, string> TestedWith;

        public int VersionMajor;
        public int VersionMinor;
        public int VersionRevision;
        public bool IsBeta;
        public float RequiresHectorVersion;

        public List<string> Tags;

        public double AnimationTime = 1.0f;

        public string DeviceType;
        /// <summary>
        /// Joins the supervisor's plugin folder with the namespace of the concrete device type.
        /// When no folder function is set, the folder is empty and only the namespace is returned.
        /// </summary>
        public string ExternFolder {
            get {
                var pluginFolder = HectorSupervisor.GetPluginFolder();
                var myFolder = this.GetType().Namespace;


                return Path.Combine(pluginFolder, myFolder);
            }

        }

        private string _deviceLog = "";

        public string DeviceLog {
            get { return _deviceLog; }
            set {
                _deviceLog = value;
                if (DeviceUpdated != null) {
                    DeviceUpdated(this);
                }
            }
        }

        /// <summary>
        /// Once true, IOConnection.FrameArrived drops every incoming frame; Shutdown and the
        /// finalizer set it.
        /// </summary>
        public bool IsClosing;

        public IOTransport Transport;

        public string FromServer;

        public LicenseType License;

        public Dictionary<string, decimal> Cost;

        [JsonIgnore]
        public Supervisor HectorSupervisor;

        public IOPreset.AnimationType AnimationStyle;

        public Dictionary<string, IOOption> Options;

        public List<IOConnection> Connections;
        public List<IOPreset> Presets;
        
        /// <summary>
        /// The one connection whose MonitorBitmap the monitor task passes to MonitorCallback.
        /// </summary>
        IOConnection MonitorConnection;
        public int MonitorWidth;
        public int MonitorHeight;
        bool isMonitoring;
        Task MonitorTask;
        Task MonitorOutputTask;

        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne in the monitor task. Connections set it
        /// after rendering a preview, and StopMonitor sets it to unblock the task.
        /// </summary>
        public AutoResetEvent monitorPreviewReady;

        [JsonIgnore]
        public Action<Bitmap> MonitorCallback;
        [JsonIgnore]
        public Action<IOConnection> DataArrived;
        [JsonIgnore]
        public Action<IOConnection> ConnectionUpdated;
        [JsonIgnore]
        public Action<IOOption> OptionUpdated;
        [JsonIgnore]
        public Action<IODevice> DeviceUpdated;

        public string GetContentText(string contentName) {


            // Resolves the folder of the assembly that declares the concrete device type; CodeBase
            // is a URI, so its path is unescaped before use.
            UriBuilder uri = new UriBuilder(Assembly.GetAssembly(this.GetType()).CodeBase);
            string dirName = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));

            string fileName = dirName + Path.DirectorySeparatorChar.ToString() + contentName;

            Console.WriteLine("Looking for " + fileName);

            if (File.Exists(fileName)) {
                // Every <%=deviceGuid%> placeholder is replaced with this device's guid, and a
                // missing file yields an empty string.
                return File.ReadAllText(fileName).Replace("<%=deviceGuid%>", guid.ToString());
            }

            return "";
        }

        public void AddLog(string message) {
            // The DeviceLog setter already raises DeviceUpdated, so each AddLog call notifies
            // listeners twice; lines end with CRLF.
            DeviceLog += message + "\r\n";

            if (DeviceUpdated != null) {
                DeviceUpdated(this);
            }
        }


        /// <summary>
        /// Clears the monitoring flag on every other connection before marking this one, keeping a
        /// single monitored connection per device. A monitor task is started only when none runs;
        /// one that StopMonitor has woken is waited for first.
        /// </summary>
        public void StartMonitor(IOConnection currentConnection) {
            foreach (var conn in Connections) {
                if (conn.isMonitoring) {
                    conn.isMonitoring = false;
                    if (ConnectionUpdated != null) {
                        ConnectionUpdated(conn);
                    }

                }
            }

            MonitorConnection = currentConnection;
            MonitorConnection.isMonitoring = true;
            if (ConnectionUpdated != null) {
                ConnectionUpdated(MonitorConnection);
            }


            // When monitoring already runs, only MonitorConnection changes and the existing task
            // keeps serving it.
            if (!isMonitoring) {
                if (MonitorTask != null) {
                    Task.WaitAny(MonitorTask);
                }
                isMonitoring = true;
                startMonitorThread();
            }
        }

        /// <summary>
        /// The guid comes from the field initializer, so registration retries until that key is
        /// free in AllDevices.
        /// </summary>
        public IODevice() {
            Tags = new List<string>();

            if (AllDevices == null) {
                AllDevices = new ConcurrentDictionary<string, IODevice>();
            }
            while (!AllDevices.TryAdd(guid.ToString(), this)) {
                Thread.Sleep(1);
            }

            monitorPreviewReady = new AutoResetEvent(false);

            Options = new Dictionary<string, IOOption>();

            Connections = new List<IOConnection>();

            Presets = new List<IOPreset>();

            Changes = new Dictionary<string, string>();
            CompatibleWith = new Dictionary<string, string>();
            TestedWith = new Dictionary<string, string>();
        }

        public void AddPreset(IOPreset preset) {
            Presets.Add(preset);
            if (DeviceUpdated != null) {
                DeviceUpdated(this);
            }
        }

        public IOPreset GetPreset(string presetGuid) {
            Guid findGuid;
            // A string that is not a valid guid returns null without searching.
            if (Guid.TryParse(presetGuid, out findGuid)) {
                foreach (var preset in Presets) {
                    if (preset.guid == findGuid) {
                        return preset;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses an exact, case-sensitive name match, and the first preset with that name wins.
        /// </summary>
        public IOPreset GetPresetByName(string presetName) {
            foreach(var preset in Presets) {
                if(preset.PresetName == presetName) {
                    return preset;
                }
            }

            return null;
        }

        /// <summary>
        /// Clears the flag on every connection, not just currentConnection. currentConnection is
        /// then notified once more, even if it was not monitoring.
        /// </summary>
        public void StopMonitor(IOConnection currentConnection) {
            foreach (var conn in Connections) {
                if (conn.isMonitoring) {
                    conn.isMonitoring = false;
                    if (ConnectionUpdated != null) {
                        ConnectionUpdated(conn);
                    }

                }
            }
            if (ConnectionUpdated != null) {
                ConnectionUpdated(currentConnection);
            }

            isMonitoring = false;

            // Wakes the task blocked in WaitOne so its loop sees isMonitoring false and ends;
            // StartMonitor waits for that ending before it starts a new task.
            monitorPreviewReady.Set();
            Thread.Sleep(1);
        }

        private void startMonitorThread() {
            MonitorTask = new Task(() => {
                while (isMonitoring) {
                    // Several Sets before the next WaitOne count as one, so a burst of frames
                    // delivers only the newest bitmap. Nothing is passed while either monitor
                    // dimension is zero or no callback is set.
                    monitorPreviewReady.WaitOne();
                    if (MonitorWidth > 0 & MonitorHeight > 0 && isMonitoring && MonitorCallback != null) {
                        MonitorCallback(MonitorConnection.MonitorBitmap);
                    }
                }
            });

            MonitorTask.Start();
        }

        public void EnableWebService() {
            Console.WriteLine("IODevice: Starting GCP server at /" + guid.ToString());
            // Starts a GCP server named after the guid, with the path argument /<guid>; its
            // message callback accepts every message by returning true.
            new GCP.GCPServer(guid.ToString(), 1001, this, (sendingMessage, nextMessage) => {
                return true;
            }, "/" + guid.ToString());
        }
        
        public virtual void Init() {

        }

        /// <summary>
        /// Unknown option names are ignored. The float is stored as its ToString text, so the
        /// format follows the current culture, and 0.5 may become "0,5". dontSendToClients goes to
        /// SetValue, which then skips OptionUpdated; IOPreset uses this to throttle client updates.
        /// </summary>
        public void SetOption(string optionName, float optionValue, bool animationStarting = false, bool dontSendToClients = false) {

            if (Options.ContainsKey(optionName)) {

                var changing = new IOOptionValueChangingEvent {
                    Option = Options[optionName],
                    NewValue = optionValue.ToString(),
                    isAnimationStarting = animationStarting
                };


                // The handler can set CancelChange on the event to veto the change; the option is
                // then left untouched and OnValueChanged does not run.
                if (Options[optionName].OnValueChanging != null) {
                    Options[optionName].OnValueChanging(changing);
                }

                if (!changing.CancelChange) {
                    Options[optionName].Value = optionValue.ToString();
                    Options[optionName].SetValue(optionValue.ToString(), dontSendToClients);


                    if (Options[optionName].OnValueChanged != null) {
                        Options[optionName].OnValueChanged(Options[optionName]);
                    }
                }
            }
        }

        /// <summary>
        /// In this overload SetValue always notifies clients. Afterwards RawValue is set again from
        /// the string: parsed for "float" options, where a failed parse keeps the old number, and
        /// the raw text otherwise. A "list" option therefore gets the item text as RawValue while
        /// Value holds its index.
        /// </summary>
        public void SetOption(string optionName, string optionValue, bool animationStarting = false) {

            if (Options.ContainsKey(optionName)) {

                var changing = new IOOptionValueChangingEvent {
                    Option = Options[optionName],
                    NewValue = optionValue,
                    isAnimationStarting = animationStarting
                };


                if (Options[optionName].OnValueChanging != null) {
                    Options[optionName].OnValueChanging(changing);
                }

                if (!changing.CancelChange) {

                    Options[optionName].SetValue(optionValue);

                    var dataType = Options[optionName].DataType;

                    if (dataType == "float") {
                        float fltOptionValue;
                        if (float.TryParse(optionValue, out fltOptionValue)) {
                            Options[optionName].RawValue = fltOptionValue;
                        }
                    } else {
                        Options[optionName].RawValue = optionValue;
                    }

                    if (Options[optionName].OnValueChanged != null) {
                        Options[optionName].OnValueChanged(Options[optionName]);
                    }
                }
            }
        }

        public virtual void Shutdown() {
            // Setting IsClosing first stops connections accepting frames before the device leaves
            // the registry.
            IsClosing = true;

            if (AllDevices.ContainsKey(guid.ToString())) {
                IODevice deviceToRemove;

                while (!AllDevices.TryRemove(guid.ToString(), out deviceToRemove)) {
                }
            }
        }

        ~IODevice() {
            IsClosing = true;
        }

        /// <summary>
        /// AddEventLoop and AddEvent both hand the action to AddHook with a mode value, 0 here and
        /// 1 in AddEvent; without a hook the action is discarded.
        /// </summary>
        public void AddEventLoop(Action Event) {
            if (AddHook != null) {
                AddHook(Event, 0);
            }
        }

        public void AddEvent(Action Event) {
            if (AddHook != null) {
                AddHook(Event, 1);
            }
        }

        [JsonIgnore]
        public Action<Action, int> AddHook;

        /// <summary>
        /// Called on each IOPreset animation tick with the eased progress, running from 0 toward 1.
        /// </summary>
        public virtual void TransitionRender(double transitionPos) {

        }

        public PluginData GetPluginData() {
            

            // Takes the text after the last dot: for DeviceType "Plugins.Audio.Mixer", name is
            // "Mixer" and package_url below becomes "Plugins.Audio.hector".
            var name = this.DeviceType.Substring(this.DeviceType.LastIndexOf(".") + 1);


            var connData = new Dictionary<string, Dictionary<string, string>>();
            foreach (var connection in this.Connections) {

                var suffix = "";
                var cNum = 0;

                // Repeated connection names get a numbered suffix. Three connections named Input
                // are listed as "Input", "Input (1)" and "Input (2)", and the third one probes
                // both earlier keys first.
                while (connData.ContainsKey(connection.Name + suffix)) {
                    cNum++;
                    suffix = " (" + cNum + ")";
                }


                connData.Add(connection.Name + suffix, new Dictionary<string, string>());
                connData[connection.Name + suffix].Add("Type", connection.ConnType.ToString());
                // Strips the frame namespace, turning BriveTix.FrameTypes.VideoFrame into
                // VideoFrame.
                connData[connection.Name + suffix].Add("DataType", connection.FrameType.ToString().Replace("BriveTix.FrameTypes.",""));
                connData[connection.Name + suffix].Add("Description", connection.Description);
            }

            var optionData = new Dictionary<string, Dictionary<string, string>>();
            foreach (var option in this.Options) {

                optionData.Add(option.Key, new Dictionary<string, string>());
                optionData[option.Key].Add("Type", option.Value.DataType);
                optionData[option.Key].Add("Description", option.Value.Description);
                
            }

            var retValue = new PluginData() {
                guid = PluginGUID,
                name = name,
                fullname = this.DeviceType,
                version_major = VersionMajor,
                version_minor = VersionMinor,
                version_revision = VersionRevision,
                short_description = this.ShortDescription,
                long_description = this.LongDescription,
                options_json = optionData,
                connections_json = connData,
                tags = Tags,
                package_url = DeviceType.Substring(0, DeviceType.LastIndexOf(".")) +".hector",
                Cost = Cost,
                License = License,
                RequiresHectorVersion = RequiresHectorVersion,
                Changes = Changes,
                CompatibleWith = this.CompatibleWith,
                TestedWith = this.TestedWith
            };

            var assembly = Assembly.GetAssembly(this.GetType());

            // Looks for an embedded resource named <assembly name>._previews.<name>.png and falls
            // back to .jpg; with neither, Preview stays unset.
            if (assembly.GetManifestResourceNames().Contains(assembly.GetName().Name + "._previews." + name + ".png")) {
                using (var pStream = assembly.GetManifestResourceStream(assembly.GetName().Name + "._previews." + name + ".png")) {
                    using (var pImage = new Bitmap(pStream)) {
                        // Cloning copies the pixels, so the preview stays valid after the stream
                        // and the source bitmap are disposed. A Bitmap built from a stream
                        // otherwise depends on that stream staying open.
                        retValue.Preview = pImage.Clone(new Rectangle(0, 0, pImage.Width, pImage.Height), pImage.PixelFormat);
                    }
                }
            } else if (assembly.GetManifestResourceNames().Contains(assembly.GetName().Name + "._previews." + name + ".jpg")) {
                using (var pStream = assembly.GetManifestResourceStream(assembly.GetName().Name + "._previews." + name + ".jpg")) {
                    using (var pImage = new Bitmap(pStream)) {
                        retValue.Preview = pImage.Clone(new Rectangle(0, 0, pImage.Width, pImage.Height), pImage.PixelFormat);
                    }
                }
            }
            return retValue;
        }
    }
}
