using BriveTix;
using BriveTix.Comms;
using BriveTix.FrameTypes;
using BriveTix.IO;
using BriveTix.UI;
using GCP;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace HectorService
{
    /// <summary>
    /// The server core: loads the modules, keeps the rack, the server devices and the desk, answers
    /// clients through CommandLink, finds the other servers by their heartbeats and receives the
    /// frames they send to the local ServerDevice's inputs.
    /// </summary>
    public class Main
    {
        /// <summary>
        /// Ties one option of a device to a control-surface control: ControlSurfaceFrame reads
        /// Option.ControlInfo and sets the value through Device.SetOption(OptionName, ...).
        /// </summary>
        public class OptionAndDevice
        {
            public string OptionName;
            public IOOption Option;
            public IODevice Device;

            public OptionAndDevice(string optionName, IOOption option, IODevice device)
            {
                OptionName = optionName;
                Option = option;
                Device = device;
            }
        }

        // Settings from the program's App.config; they may be changed before Start.
        public string ServerName = ConfigurationManager.AppSettings["ServerName"];
        public string ServerAddress = ConfigurationManager.AppSettings["ServerAddress"];
        /// <summary>
        /// ConfigurationManager.AppSettings gives null for a missing key, so a missing or
        /// non-numeric port setting throws here, as the object is built.
        /// </summary>
        public int CommandPort = int.Parse(ConfigurationManager.AppSettings["CommandPort"]);
        public int HttpPort = int.Parse(ConfigurationManager.AppSettings["HttpPort"]);
        /// <summary>
        /// A comma-separated list, e.g. "9000,9001" gives [9000, 9001]; a blank entry or a value
        /// above 65535 throws.
        /// </summary>
        public List<ushort> TCPPorts = ConfigurationManager.AppSettings["TCPPorts"].Split(',').Select(ushort.Parse).ToList();
        public string PluginFolder = ConfigurationManager.AppSettings["PluginFolder"];
        public string ModuleStore = ConfigurationManager.AppSettings["ModuleStore"];
        public string HeartbeatAddress = ConfigurationManager.AppSettings["HeartbeatAddress"];
        public int HeartbeatPort = int.Parse(ConfigurationManager.AppSettings["HeartbeatPort"]);

        public List<string> deviceTypes = new List<string>();
        public DeskView DeskView;
        public bool ForwardControlSurfacesToWebClients;
        public Dictionary<string, OptionAndDevice> OptionControlLinks = new Dictionary<string, OptionAndDevice>();
        public List<IODevice> Devices = new List<IODevice>();
        public List<IODevice> ServerDevices = new List<IODevice>();
        public List<RackIODevice> RackDevices = new List<RackIODevice>();
        public GCPServer commServer;
        public Supervisor HectorSupervisor;
        public IOTransport transport;
        public Heartbeat ServerInfo;

        Dictionary<string, Type> _moduleTypes = new Dictionary<string, Type>();
        ConcurrentDictionary<string, Heartbeat> _serverList = new ConcurrentDictionary<string, Heartbeat>();
        List<Action> _loopEvents = new List<Action>();
        ConcurrentQueue<Action> _events = new ConcurrentQueue<Action>();
        List<TcpListener> _listeners = new List<TcpListener>();
        UdpClient _heartbeatClient;
        Timer _heartbeatTimer;
        volatile bool _running;

        /// <summary>
        /// Start(false) runs the event loop on the calling thread until Stop; Start(true) runs it
        /// in the background and returns.
        /// </summary>
        public void Start(bool background)
        {
            HectorSupervisor = new Supervisor();
            HectorSupervisor.SetPluginFolderFunc(() => PluginFolder);
            ServerInfo = new Heartbeat(ServerName, CommandPort, HttpPort);
            ServerInfo.ipAddress = ServerAddress;
            ServerInfo.TCPPorts.AddRange(TCPPorts);
            HectorSupervisor.ServerInfo = ServerInfo;
            transport = new IOTransport();
            HectorSupervisor.Transport = transport;

            // A preview that a newer one of the same device already follows is not sent.
            commServer = new GCPServer(ServerName, CommandPort, new CommandLink(this), (message, next) =>
                !(next != null && message.Command == "MonitorPreview" && next.Command == message.Command && next.Payload[0].Equals(message.Payload[0])), "/");
            DeskView = new DeskView(ServerName);
            DeskView.SetGCPServer(commServer);

            // Adopt comes before Init so the device's hooks and callbacks are in place when Init
            // runs.
            var serverDevice = (ServerDevice)Adopt(new ServerDevice { ServerInfo = ServerInfo });
            // Set before StartHeartbeat, because the heartbeat receiver compares this guid to skip
            // this server's own beats.
            ServerInfo.ServerGuid = serverDevice.guid;
            serverDevice.Init();
            HectorSupervisor.ServerDevice = serverDevice;
            HectorSupervisor.ControlDevice = (ControlDevice)Adopt(new ControlDevice(ControlSurfaceFrame));
            ServerDevices.Add(serverDevice);
            ServerDevices.Add(HectorSupervisor.ControlDevice);

            var scratch = serverDevice.Options["Scratch"];
            var scratchChanged = scratch.OnValueChanged;
            // The existing handler still runs first; the folder is then created for the new value.
            scratch.OnValueChanged = option =>
            {
                scratchChanged(option);
                // The value is used as a plain prefix, so it must end with a separator, e.g.
                // "D:\Scratch\" gives "D:\Scratch\HectorStore\".
                Directory.CreateDirectory(option.GetValue() + @"HectorStore\");
            };
            // OnValueChanged fires only on a change, so the folder for the current value is
            // created here.
            Directory.CreateDirectory(scratch.GetValue() + @"HectorStore\");

            LoadModules(PluginFolder);
            StartFrameInputs(serverDevice);
            StartHeartbeat();

            // Must be set before RunLoop starts, or the loop exits at once.
            _running = true;
            Console.WriteLine("Hector server " + ServerName + " listening for commands on port " + CommandPort);
            if (background)
            {
                // A background thread does not keep the process alive on its own.
                new Thread(RunLoop) { IsBackground = true }.Start();
            }
            else
            {
                RunLoop();
            }
        }

        public void Stop()
        {
            // The loop ends after its current pass; Stop does not wait for it.
            _running = false;
            _heartbeatTimer?.Dispose();
            _heartbeatClient?.Close();
            foreach (var listener in _listeners)
            {
                listener.Stop();
            }
            // A copy, because the heartbeat thread may add to ServerDevices while this runs.
            foreach (var device in Devices.Concat(ServerDevices).ToList())
            {
                device.Shutdown();
            }
            commServer?.Close();
        }

        /// <summary>
        /// Each pass runs every repeating hook, then drains the one-off events, then sleeps 1 ms.
        /// </summary>
        void RunLoop()
        {
            while (_running)
            {
                Action[] loopEvents;
                lock (_loopEvents)
                {
                    // Hooks added during a pass run from the next pass on.
                    loopEvents = _loopEvents.ToArray();
                }
                foreach (var loopEvent in loopEvents)
                {
                    RunEvent(loopEvent);
                }
                // Events queued while draining run in the same pass, so an event that keeps
                // queuing another holds the loop here.
                while (_events.TryDequeue(out Action oneOff))
                {
                    RunEvent(oneOff);
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// A failing event is logged and the loop goes on; a failing repeating hook fails again on
        /// every pass.
        /// </summary>
        static void RunEvent(Action deviceEvent)
        {
            try
            {
                deviceEvent();
            }
            catch (Exception e)
            {
                Console.WriteLine("Device event failed: " + e);
            }
        }

        /// <summary>
        /// Priority 0 adds a hook that runs on every pass and is never removed; any other value
        /// runs the event once.
        /// </summary>
        void AddHook(Action deviceEvent, int priority)
        {
            if (priority == 0)
            {
                lock (_loopEvents)
                {
                    _loopEvents.Add(deviceEvent);
                }
            }
            else
            {
                _events.Enqueue(deviceEvent);
            }
        }

        void Tell(string command, params object[] payload)
        {
            commServer.SendMessage(new TCPCommand(command, payload.ToList()));
        }

        /// <summary>
        /// Wires a device to this server before its Init; previews are requested at 320x180.
        /// </summary>
        IODevice Adopt(IODevice device)
        {
            device.HectorSupervisor = HectorSupervisor;
            device.Transport = transport;
            device.MonitorWidth = 320;
            device.MonitorHeight = 180;
            device.AddHook = AddHook;
            device.DeviceUpdated = updated => Tell("DeviceUpdated", updated);
            device.OptionUpdated = option => Tell("OptionUpdated", option);
            device.ConnectionUpdated = connection => Tell("ConnectionUpdated", connection);
            device.MonitorCallback = bitmap =>
            {
                using (var picture = new MemoryStream())
                {
                    bitmap.Save(picture, ImageFormat.Jpeg);
                    // The guid comes first because the send filter in Start compares Payload[0].
                    Tell("MonitorPreview", device.guid.ToString(), Convert.ToBase64String(picture.ToArray()));
                }
            };
            return device;
        }

        void ControlSurfaceFrame(ControllerFrame frame)
        {
            if (ForwardControlSurfacesToWebClients)
            {
                Tell("ControllerFrame", frame);
            }
            // The links are enumerated from a copy, so a change to OptionControlLinks meanwhile
            // does not break the loop.
            foreach (var link in OptionControlLinks.Values.ToList())
            {
                var control = link.Option.ControlInfo;
                // Options without ControlInfo are not mapped; device, channel and control IDs must
                // all match, and several options may follow one control.
                if (control != null && control.DeviceID == frame.DeviceID && control.ChannelID == frame.ChannelID && control.ControlID == frame.ControlID)
                {
                    link.Device.SetOption(link.OptionName, (float)(frame.ControlValue / frame.Normal));
                }
            }
        }

        /// <summary>
        /// Scans the folder and its subfolders. A missing folder loads nothing without error, and a
        /// file that fails to load is logged and skipped.
        /// </summary>
        void LoadModules(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    foreach (var type in Assembly.LoadFrom(file).GetExportedTypes())
                    {
                        // Activator.CreateInstance in GetModule needs the public parameterless
                        // constructor; the first type loaded under a full name keeps it, and later
                        // ones with that name are ignored.
                        if (!type.IsAbstract && type.IsSubclassOf(typeof(IODevice)) && type.GetConstructor(Type.EmptyTypes) != null && !_moduleTypes.ContainsKey(type.FullName))
                        {
                            _moduleTypes.Add(type.FullName, type);
                            deviceTypes.Add(type.FullName);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Module " + file + " not loaded: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Gives null for a null or unknown type. The device is adopted but neither initialised nor
        /// added to Devices.
        /// </summary>
        public IODevice GetModule(string type)
        {
            if (type == null || !_moduleTypes.ContainsKey(type))
            {
                return null;
            }
            var device = Adopt((IODevice)Activator.CreateInstance(_moduleTypes[type]));
            device.DeviceType = type;
            return device;
        }

        public IODevice AddRackDevice(string type)
        {
            var device = GetModule(type);
            if (device != null)
            {
                device.Init();
                Devices.Add(device);
                RackDevices.Add(new RackIODevice { device = device });
                Tell("DeviceAdded", device);
            }
            return device;
        }

        /// <summary>
        /// Looks the guid up in IODevice.AllDevices, not only in this server's lists.
        /// </summary>
        public IODevice getDeviceByGuid(string guid)
        {
            return IODevice.AllDevices.TryGetValue(guid, out IODevice device) ? device : null;
        }

        public bool ModuleExists(string packageName)
        {
            // Checks only that the folder exists, not that any of its types loaded.
            return Directory.Exists(Path.Combine(PluginFolder, packageName));
        }

        /// <summary>
        /// Fetches &lt;store&gt;/&lt;package&gt;.hector, a zip of the module's files, and unpacks it into
        /// the module's folder; false when the store has no such package or can't be reached.
        /// </summary>
        public bool DownloadModule(string packageName, bool load)
        {
            byte[] package;
            try
            {
                using (var web = new WebClient())
                {
                    package = web.DownloadData(ModuleStore.TrimEnd('/') + "/" + packageName + ".hector");
                }
            }
            catch (WebException)
            {
                return false;
            }

            string folder = Path.Combine(PluginFolder, packageName);
            if (Directory.Exists(folder))
            {
                // The old folder is removed so files dropped from the new package do not remain.
                Directory.Delete(folder, true);
            }
            using (var zip = new ZipArchive(new MemoryStream(package)))
            {
                zip.ExtractToDirectory(folder);
            }
            if (load)
            {
                // Types whose full names are already known keep the type loaded first.
                LoadModules(folder);
            }
            return true;
        }

        public ConcurrentDictionary<string, Heartbeat> GetServerList()
        {
            // The live dictionary the heartbeat thread writes to, not a copy; entries are never
            // removed here.
            return _serverList;
        }

        void StartHeartbeat()
        {
            _heartbeatClient = new UdpClient();
            // ReuseAddress lets several servers on one host bind the same heartbeat port; they
            // then receive their own beats too.
            _heartbeatClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _heartbeatClient.Client.Bind(new IPEndPoint(IPAddress.Any, HeartbeatPort));
            // Needed when HeartbeatAddress is a broadcast address.
            _heartbeatClient.EnableBroadcast = true;

            // Sends at once, then every 1000 ms, with TimeSent refreshed on each beat.
            _heartbeatTimer = new Timer(state =>
            {
                ServerInfo.TimeSent = DateTime.Now;
                var beat = ServerInfo.toSerializedData();
                try
                {
                    _heartbeatClient.Send(beat, beat.Length, HeartbeatAddress, HeartbeatPort);
                }
                catch (ObjectDisposedException)
                {
                    // Stop closed the socket.
                }
            }, null, 0, 1000);

            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint sender = null;
                        byte[] datagram = _heartbeatClient.Receive(ref sender);
                        Heartbeat beat;
                        try
                        {
                            beat = Heartbeat.Deserialize(datagram);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Not a heartbeat from " + sender + ": " + e.Message);
                            continue;
                        }
                        if (beat.ServerGuid != ServerInfo.ServerGuid)
                        {
                            // Only this thread writes the list, so a server is adopted once, on
                            // its first beat.
                            bool firstHeard = !_serverList.ContainsKey(beat.ServerGuid.ToString());
                            _serverList[beat.ServerGuid.ToString()] = beat;
                            if (firstHeard)
                            {
                                var remote = Adopt(new ServerDevice { ServerInfo = beat });
                                remote.Init();
                                ServerDevices.Add(remote);
                                Tell("ServerAdded", remote);
                            }
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Stop closed the socket.
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Each input "In N" of the local ServerDevice receives frames on the N-th TCP port, and
        /// what arrives at it is handed on to its "Out N".
        /// </summary>
        void StartFrameInputs(ServerDevice serverDevice)
        {
            // Input i is paired with output i, so OutputConnections needs at least as many entries
            // as InputConnections.
            for (int i = 0; i < serverDevice.InputConnections.Count; i++)
            {
                // Declared inside the loop so each lambda and listener thread keeps its own input
                // and output.
                var input = serverDevice.InputConnections[i];
                var output = serverDevice.OutputConnections[i];
                input.OnFrameArrived = frame =>
                {
                    output.FrameArrived(frame);
                    return true;
                };

                // With no port available the input still forwards frames but nothing listens for
                // it.
                int port = HectorSupervisor.GetAvailableTCPPort();
                if (port > 0)
                {
                    var listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    _listeners.Add(listener);
                    new Thread(() =>
                    {
                        try
                        {
                            while (true)
                            {
                                var client = listener.AcceptTcpClient();
                                // One thread per sending connection.
                                new Thread(() => ReceiveFrames(client, input)) { IsBackground = true }.Start();
                            }
                        }
                        catch (SocketException)
                        {
                            // Stop closed the listener.
                        }
                    }) { IsBackground = true }.Start();
                }
            }
        }

        /// <summary>
        /// Reads frames as ServerDevice's outputs write them: "HCTR", the client guid, the frame
        /// type name, dataSize, frameSize, DataLength, the BSON frame, then DataLength bytes.
        /// </summary>
        static void ReceiveFrames(TcpClient client, IOConnection input)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new BinaryReader(stream);
                try
                {
                    // At end of stream ReadBytes returns fewer than 4 bytes, so the loop ends
                    // without an exception.
                    while (Encoding.ASCII.GetString(reader.ReadBytes(4)) == "HCTR")
                    {
                        // The 16-byte client guid is skipped.
                        reader.ReadBytes(16);
                        // The name is read as a length-prefixed string; a name that is not a type
                        // in GenericFrame's assembly gives null.
                        Type frameType = typeof(GenericFrame).Assembly.GetType(reader.ReadString());
                        // dataSize is read only to keep the stream in step.
                        reader.ReadUInt32();
                        uint frameSize = reader.ReadUInt32();
                        uint dataLength = reader.ReadUInt32();
                        // A size above int.MaxValue turns negative and makes ReadBytes throw,
                        // which ends the connection.
                        var frame = (GenericFrame)GenericFrame.BinaryDeserialize(reader.ReadBytes((int)frameSize), frameType);
                        byte[] data = reader.ReadBytes((int)dataLength);
                        if (dataLength > 0)
                        {
                            if (frame.DataPtr == IntPtr.Zero)
                            {
                                // Frames without a buffer get one of dataLength bytes before the
                                // copy.
                                frame.Initialize((int)dataLength);
                            }
                            Marshal.Copy(data, 0, frame.DataPtr, (int)dataLength);
                        }
                        input.ExternalSource = true;
                        input.FrameArrived(frame);
                        // A 2-byte "OK" follows each frame handed on.
                        stream.Write(Encoding.ASCII.GetBytes("OK"), 0, 2);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Frame input closed: " + e.Message);
                }
            }
        }
    }
}
