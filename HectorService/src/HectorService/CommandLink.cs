using GCP;
using BriveTix.Comms;
using BriveTix.FrameTypes;
using BriveTix.Helpers;
using BriveTix.IO;
using BriveTix.UI;
using ModulePageBuilder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HectorService
{
    /// <summary>
    /// Entry points that act on the parent Main service. Unknown guids, names and unparsable values
    /// are ignored rather than reported.
    /// </summary>
    public class CommandLink
    {
        private Main _parent;

        public CommandLink(Main parentService)
        {
            _parent = parentService;
        }

        public List<string> getDeviceNames()
        {
            return _parent.deviceTypes;
        }

        public DeskView getDeskView()
        {
            return _parent.DeskView;
        }

        public void addOptionToDesk(string deviceGuid, string optionName)
        {
            // An unknown device guid or option name adds nothing.
            if (IODevice.AllDevices.ContainsKey(deviceGuid))
            {
                var device = IODevice.AllDevices[deviceGuid];
                if (device.Options.ContainsKey(optionName))
                {
                    Control control = new Control();
                    control.Name = optionName;
                    control.LinkedOption = device.Options[optionName];
                    // The data type and preferred control are copied from the option when the
                    // control is added.
                    control.DataType = control.LinkedOption.DataType;
                    control.PreferredControl = control.LinkedOption.PreferredControl;
                    control.DeviceGuid = deviceGuid;
                    control.OptionName = optionName;

                    _parent.DeskView.AddControl(control);
                }
            }
        }

        /// <summary>
        /// Controls whose guid is missing from the list are dropped. Unknown guids are skipped, and
        /// a repeated guid adds the same control twice.
        /// </summary>
        public void setDeskOrder(List<string> optionGuids)
        {
            var newControls = new List<Control>();
            foreach (var guid in optionGuids)
            {
                foreach (var existing in _parent.DeskView.Controls)
                {
                    if (existing.LinkedOption.guid == guid)
                    {
                        newControls.Add(existing);
                        break;
                    }
                }
            }
            _parent.DeskView.Controls = newControls;
        }

        public void addDeskSpacer()
        {
            IOOptionSeparator separator = new IOOptionSeparator(null);
            Control control = new Control();
            control.LinkedOption = separator;
            control.isSpacer = true;
            _parent.DeskView.AddControl(control);
        }

        public void setOption(string deviceGuid, string optionName, string optionValue)
        {
            if (IODevice.AllDevices.ContainsKey(deviceGuid))
            {
                IODevice.AllDevices[deviceGuid].SetOption(optionName, optionValue, false);
            }
        }

        /// <summary>
        /// Stops at the first match across all devices. An unknown guid does nothing.
        /// </summary>
        public void setOptionByGuid(string optionGuid, string optionValue)
        {
            foreach (var device in IODevice.AllDevices)
            {
                foreach (var option in device.Value.Options)
                {
                    if (option.Value.guid == optionGuid)
                    {
                        device.Value.SetOption(option.Key, optionValue, false);
                        return;
                    }
                }
            }
        }

        public void listenToControlSurfaces(bool listening)
        {
            _parent.ForwardControlSurfacesToWebClients = listening;
        }

        public void setOptionController(string deviceGuid, string optionName, int deviceID, int command, int channelID, int controlID, int controlValue, int normal)
        {
            if (IODevice.AllDevices.ContainsKey(deviceGuid))
            {
                var device = IODevice.AllDevices[deviceGuid];
                if (device.Options.ContainsKey(optionName))
                {
                    ControllerFrame controls = new ControllerFrame((ControllerFrame.CommandType)command, deviceID, channelID, controlID, controlValue, normal);
                    device.Options[optionName].ControlInfo = controls;

                    // Any earlier link for this option is removed first, because Dictionary.Add
                    // throws on an existing key.
                    if (_parent.OptionControlLinks.ContainsKey(device.Options[optionName].guid))
                    {
                        _parent.OptionControlLinks.Remove(device.Options[optionName].guid);
                    }
                    _parent.OptionControlLinks.Add(device.Options[optionName].guid, new Main.OptionAndDevice(optionName, device.Options[optionName], device));
                }
            }
        }

        public List<IODevice> getRackDevices()
        {
            return _parent.Devices;
        }

        public List<IODevice> getServerDevices()
        {
            return _parent.ServerDevices;
        }

        public IODevice addDeviceToRack(string DeviceType)
        {
            return _parent.AddRackDevice(DeviceType);
        }

        public bool downloadModule(string packageName)
        {
            return _parent.DownloadModule(packageName, true);
        }

        public bool moduleExists(string packageName)
        {
            return _parent.ModuleExists(packageName);
        }

        public string getDeviceDescriptionHTML(string DeviceType)
        {
            var module = _parent.GetModule(DeviceType);

            // An unknown device type returns an empty string.
            if (module != null)
            {
                var pluginData = module.GetPluginData();
                // The module is needed here only for its plugin data, so it is shut down before
                // the page is built.
                module.Shutdown();

                PageBuilder pageBuilder = new PageBuilder();
                return pageBuilder.BuildWebPage(pluginData, "ModulePageBuilder/Content/PluginData.html");
            }
            return "";
        }

        public bool removeDeviceFromRack(string deviceGuid)
        {
            if (IODevice.AllDevices.ContainsKey(deviceGuid))
            {
                var device = IODevice.AllDevices[deviceGuid];

                // break all connections from the item...
                foreach (var connection in device.Connections)
                {
                    if (connection.ConnectedTo != null)
                    {
                        connection.ConnectedTo = null;
                    }

                    if (connection.isMonitoring)
                    {
                        connection.ToggleMonitor();
                    }
                }

                // break all connections to other device interfaces
                foreach (var deviceInterface in IOConnection.AllConnections)
                {
                    if ((deviceInterface.Value.ConnectedTo != null) && (deviceInterface.Value.ConnectedTo.ParentDevice == device))
                    {
                        deviceInterface.Value.ConnectedTo = null;
                    }
                }

                // remove the device from our list of devices
                _parent.Devices.Remove(device);

                // remove the device from our topology also
                RackIODevice foundDevice = null;
                foreach (var rackDevice in _parent.RackDevices)
                {
                    if (rackDevice.device == device)
                    {
                        foundDevice = rackDevice;
                        break;
                    }
                }

                if (foundDevice != null)
                {
                    _parent.RackDevices.Remove(foundDevice);
                }

                // free the device from memory...
                device.Shutdown();

                // send a message to the webclients telling them that the device has changed...
                List<Object> payload = new List<Object>();
                // Clients are told which device went by its guid as a string.
                payload.Add(device.guid.ToString());

                TCPCommand command = new TCPCommand("DeviceRemoved", payload, null);
                _parent.commServer.SendMessage(command);

                return true;
            }
            return false;
        }

        public void toggleMonitor(string connectionGuid)
        {
            if (IOConnection.AllConnections != null && IOConnection.AllConnections.ContainsKey(connectionGuid))
            {
                IOConnection.AllConnections[connectionGuid].ToggleMonitor();
            }
        }

        public void toggleRecord(string connectionGuid)
        {
            if (IOConnection.AllConnections != null && IOConnection.AllConnections.ContainsKey(connectionGuid))
            {
                // Each call flips the flag, so two calls restore it.
                IOConnection.AllConnections[connectionGuid].RecordEnabled = !IOConnection.AllConnections[connectionGuid].RecordEnabled;
            }
        }

        public void createPreset(string deviceGuid)
        {
            IODevice device = _parent.getDeviceByGuid(deviceGuid);

            if (device != null)
            {
                // Named by count, e.g. a device with 2 presets gets "Preset 3".
                IOPreset preset = new IOPreset("Preset " + (device.Presets.Count + 1).ToString(), device);

                device.AddPreset(preset);
            }
        }

        public void saveAsPreset(string deviceGuid, string presetGuid)
        {
            IODevice device = _parent.getDeviceByGuid(deviceGuid);

            if (device != null)
            {
                IOPreset preset = device.GetPreset(presetGuid);

                if (preset != null)
                {
                    // ToList takes a snapshot, so writing into preset.values inside the loop does
                    // not disturb the enumeration. Only keys the preset already holds are saved.
                    foreach (var value in preset.values.ToList())
                    {
                        if (device.Options.ContainsKey(value.Key))
                        {
                            preset.values[value.Key] = device.Options[value.Key].GetValue();
                        }
                    }
                }
            }
        }

        public void loadPreset(string deviceGuid, string presetGuid)
        {
            IODevice device = _parent.getDeviceByGuid(deviceGuid);

            if (device != null)
            {
                IOPreset preset = device.GetPreset(presetGuid);

                if (preset != null)
                {
                    preset.Apply(device, device.AnimationStyle, device.AnimationTime);
                }
            }
        }

        public void setAnimationStyle(string deviceGuid, string animationStyle)
        {
            IOPreset.AnimationType animation;

            // This is case-sensitive. A numeric string also parses, even one that names no member.
            if (Enum.TryParse(animationStyle, out animation))
            {
                IODevice device = _parent.getDeviceByGuid(deviceGuid);

                if (device != null)
                {
                    device.AnimationStyle = animation;
                }
            }
        }

        public void setDisplayRow(string deviceGuid, string rowIndex)
        {
            int index;
            // Non-numeric input changes nothing.
            if (int.TryParse(rowIndex, out index))
            {
                IODevice device = _parent.getDeviceByGuid(deviceGuid);
                if (device != null)
                {
                    device.DisplayRow = index;
                }
            }
        }

        public bool connect(string fromConnectionGuid, string toConnectionGuid)
        {
            if (IOConnection.AllConnections != null && IOConnection.AllConnections.ContainsKey(fromConnectionGuid))
            {
                var fromConnection = IOConnection.AllConnections[fromConnectionGuid];

                // An empty target guid means disconnect.
                if (toConnectionGuid == "")
                {
                    fromConnection.ConnectedTo = null;
                    return true;
                }

                IOConnection toConnection;
                // Allowed when the types match, when the target accepts any GenericFrame, or when
                // the source last sent the target's type. Anything else leaves the connection as
                // it was and returns false.
                if (IOConnection.AllConnections.TryGetValue(toConnectionGuid, out toConnection) && ((fromConnection.FrameType == toConnection.FrameType) || (toConnection.FrameType == typeof(GenericFrame)) || (fromConnection.LastFrameType == toConnection.FrameType)))
                {
                    fromConnection.ConnectedTo = toConnection;
                    return true;
                }
            }
            return false;
        }

        private string GetUploadPath(string guid, string filename)
        {
            // The Scratch value is used as a prefix, so it must end with a path separator.
            string storeFolder = _parent.HectorSupervisor.ServerDevice.Options["Scratch"].GetValue() + @"HectorStore\";
            string uploadPath = storeFolder + guid + "-" + filename;

            string fullStoreFolder = Path.GetFullPath(storeFolder);
            string fullUploadPath = Path.GetFullPath(uploadPath);
            // Both paths are made absolute, so ".." in guid or filename is resolved before the
            // check. The folder ends with a backslash, so a sibling such as HectorStore2 fails the
            // prefix test. The folder itself is refused as well.
            if (!fullUploadPath.StartsWith(fullStoreFolder, StringComparison.OrdinalIgnoreCase) || fullUploadPath.Length == fullStoreFolder.Length)
            {
                throw new UnauthorizedAccessException("Upload path is outside the store folder.");
            }

            return uploadPath;
        }

        public void startFileUpload(string deviceIndex, string guid, string filename, string size)
        {
            // FileMode.Create empties any earlier file with the same guid and name, so an upload
            // restarts from zero.
            FileStream writer = new FileStream(GetUploadPath(guid, filename), FileMode.Create);
            writer.Close();
        }

        public void continueFileUpload(string deviceIndex, string guid, string filename, string fileData)
        {
            // Each chunk is base64 and is appended in call order, so chunks must arrive in
            // sequence.
            byte[] bytes = Convert.FromBase64String(fileData);
            FileStream writer = new FileStream(GetUploadPath(guid, filename), FileMode.Append);

            writer.Write(bytes, 0, bytes.Length);
            writer.Close();
        }

        public void finishFileUpload(string deviceIndex, string guid, string filename)
        {
            int index;
            // deviceIndex is a position in Devices, not a guid. Out-of-range or non-numeric values
            // do nothing.
            if (int.TryParse(deviceIndex, out index) && index >= 0 && index < _parent.Devices.Count)
            {
                foreach (var option in _parent.Devices[index].Options)
                {
                    if (option.Value.guid == guid)
                    {
                        // The loop does not stop at a match, so every option with this guid gets
                        // the stored path and a change notification.
                        option.Value.SetValue(GetUploadPath(guid, filename), false);
                        option.Value.OnValueChanged(option.Value);
                    }
                }
            }
        }

        public void setTransportMode(string tMode)
        {
            // Only these three lowercase words are recognised. Anything else leaves the mode
            // unchanged.
            switch (tMode)
            {
                case "live":
                    _parent.transport.CurrentMode = IOTransport.TransportMode.Live;
                    break;
                case "record":
                    _parent.transport.CurrentMode = IOTransport.TransportMode.Recording;
                    break;
                case "play":
                    _parent.transport.CurrentMode = IOTransport.TransportMode.Playback;
                    break;
                default:
                    break;
            }
        }

        public int getTransportPosition()
        {
            // The uint is cast to int, so past int.MaxValue ms (about 24.8 days) the result turns
            // negative.
            return (int)_parent.transport.Position;
        }

        public void setTransportPosition(int position)
        {
            // Negative values clamp to 0, because the uint cast would otherwise wrap them to a
            // huge position.
            if (position < 0)
                position = 0;

            _parent.transport.Position = (uint)position;
        }

        public ConcurrentDictionary<string, Heartbeat> getServerList()
        {
            return _parent.GetServerList();
        }
    }
}
