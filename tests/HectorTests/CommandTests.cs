using BriveTix;
using BriveTix.FrameTypes;
using BriveTix.IO;
using Newtonsoft.Json.Linq;
using SampleModule;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace HectorTests
{
    /// <summary>
    /// The commands a client sends to a started server.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// Full type name of the only device type in server A's plugin folder.
        /// </summary>
        const string Sample = "SampleModule.SampleDevice";

        /// <summary>
        /// Tests run in the server's own process, so the server-side device is looked up by the
        /// guid from the client's JSON and its state is checked directly.
        /// </summary>
        static IODevice Device(JToken device)
        {
            return IODevice.AllDevices[device.Guid()];
        }

        /// <summary>
        /// Server A's own device is named after its ServerName, "A".
        /// </summary>
        static JToken LocalServer(Client client)
        {
            return client.Call("getServerDevices").First(d => (string)d["Name"] == "A");
        }

        [Fact]
        public void DeviceNamesAreTheModulesTypes()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                // Only the sample module is copied into A's plugin folder, so its one type is the
                // whole list.
                Assert.Equal(new[] { Sample }, client.Call("getDeviceNames").ToObject<string[]>());
            }
        }

        [Fact]
        public void RackAddsListsRowsAndRemovesDevices()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = client.Call("addDeviceToRack", Sample);
                Assert.Equal("Sample", (string)device["Name"]);
                Assert.Equal(Sample, (string)device["DeviceType"]);
                // An unknown type answers null as its result, not an error. Call would fail the
                // test on an error.
                Assert.Equal(JTokenType.Null, client.Call("addDeviceToRack", "No.Such.Type").Type);

                // The row goes over as the string "3" and comes back in the device list as the
                // number 3.
                client.Call("setDisplayRow", device.Guid(), "3");
                var listed = client.Call("getRackDevices").Single(d => d.Guid() == device.Guid());
                Assert.Equal(3, (int)listed["DisplayRow"]);

                Assert.True((bool)client.Call("removeDeviceFromRack", device.Guid()));
                // Removal is also pushed to clients as DeviceRemoved, with the device guid first
                // in the payload.
                Assert.Equal(device.Guid(), (string)client.WaitFor("DeviceRemoved")[0]);
                Assert.DoesNotContain(client.Call("getRackDevices"), d => d.Guid() == device.Guid());
                // A device that is already removed answers false.
                Assert.False((bool)client.Call("removeDeviceFromRack", device.Guid()));
            }
        }

        [Fact]
        public void OptionsAreSetAndClientsTold()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = client.Call("addDeviceToRack", Sample);
                client.Call("setOption", device.Guid(), "Level", "0.5");
                Assert.Equal("0.5", (string)client.WaitFor("OptionUpdated")[0]["Value"]);
                // The string "0.5" lands as the float 0.5 in the server-side option.
                Assert.Equal(0.5f, Device(device).Options["Level"].RawValue);
                // A list option holding -1 reads back as an empty string.
                Assert.Equal("", new IOOption("list", "-1", Device(device)).GetValue());

                string optionGuid = (string)device["Options"]["Level"]["guid"];
                client.Call("setOptionByGuid", optionGuid, "0.25");
                // Both guid and value are matched so that another OptionUpdated for this option is
                // not taken instead.
                Assert.Equal("0.25", (string)client.WaitFor("OptionUpdated", p => (string)p[0]["guid"] == optionGuid && (string)p[0]["Value"] == "0.25")[0]["Value"]);

                // The server's own option reaches the recording setting.
                client.Call("setOption", LocalServer(client).Guid(), "Compress while recording", "false");
                // Settings is shared with the server in this process, so the flag can be read
                // straight after the call.
                Assert.False(Settings.EnableCompressionOnRecord);
                client.Call("setOption", LocalServer(client).Guid(), "Compress while recording", "true");
                Assert.True(Settings.EnableCompressionOnRecord);
            }
        }

        [Fact]
        public void DeskTakesOptionsAndSpacersInOrder()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = client.Call("addDeviceToRack", Sample);
                client.Call("addOptionToDesk", device.Guid(), "Level");
                // Server A is shared by every test and keeps their devices, so the push is matched
                // to this device.
                var control = client.WaitFor("ControlAddedToDesk", p => (string)p[0]["DeviceGuid"] == device.Guid())[0];
                Assert.Equal("float", (string)control["DataType"]);
                client.Call("addDeskSpacer");

                var controls = (JArray)client.Call("getDeskView")["Controls"];
                // The desk also holds controls from earlier tests. The two just added are the last
                // two.
                var last = controls.Skip(controls.Count - 2).ToArray();
                Assert.Equal("Level", (string)last[0]["OptionName"]);
                Assert.True((bool)last[1]["isSpacer"]);

                var reversed = last.Reverse().Select(c => (string)c["LinkedOption"]["guid"]).ToList();
                // Afterwards the whole desk is exactly the two guids sent, so controls left out of
                // the list do not stay on it.
                client.Call("setDeskOrder", reversed);
                controls = (JArray)client.Call("getDeskView")["Controls"];
                Assert.Equal(reversed, controls.Select(c => (string)c["LinkedOption"]["guid"]));
            }
        }

        [Fact]
        public void ControlSurfaceFramesReachClientsAndLinkedOptions()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = client.Call("addDeviceToRack", Sample);
                // The frames below carry device 1, channel 2 and control 3, the same numbers given
                // here for Level.
                client.Call("setOptionController", device.Guid(), "Level", 1, 0x90, 2, 3, 0, 127);
                // The Internal Controller's In connection takes the controller frames fed in
                // below.
                var controllerIn = client.Call("getServerDevices").First(d => (string)d["Name"] == "Internal Controller").Connection("In");

                client.Call("listenToControlSurfaces", true);
                // The frame is handed straight to the connection, as if it came from a control
                // surface.
                IOConnection.AllConnections[controllerIn.Guid()].FrameArrived(new ControllerFrame(ControllerFrame.CommandType.NoteOn, 1, 2, 3, 64, 128));
                Assert.Equal(64, (int)client.WaitFor("ControllerFrame")[0]["ControlValue"]);
                // A control value of 64 against a normal of 128 sets Level to 0.5.
                Assert.Equal("0.5", Device(device).Options["Level"].Value);

                // Another control leaves the option alone.
                client.Call("listenToControlSurfaces", false);
                // Control 4 is not linked to Level, so even its full value of 128 leaves 0.5 in
                // place.
                IOConnection.AllConnections[controllerIn.Guid()].FrameArrived(new ControllerFrame(ControllerFrame.CommandType.NoteOn, 1, 2, 4, 128, 128));
                Assert.Equal("0.5", Device(device).Options["Level"].Value);
            }
        }

        [Fact]
        public void ConnectFollowsTheTypeRules()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var first = client.Call("addDeviceToRack", Sample);
                var second = client.Call("addDeviceToRack", Sample);
                var controllerIn = client.Call("getServerDevices").First(d => (string)d["Name"] == "Internal Controller").Connection("In");
                var serverIn = LocalServer(client).Connection("In 4");
                string output = first.Connection("Out").Guid();

                // Sample Out to Sample In is accepted and becomes the output's ConnectedTo.
                Assert.True((bool)client.Call("connect", output, second.Connection("In").Guid()));
                Assert.Same(IOConnection.AllConnections[second.Connection("In").Guid()], IOConnection.AllConnections[output].ConnectedTo);
                // The sample output takes video frames and refuses audio.
                Assert.Equal(new[] { true, false }, new[] { typeof(VideoFrame), typeof(AudioFrame) }.Select(IOConnection.AllConnections[output].CanAcceptFrame));
                // The controller input does not take what the sample output sends, so this
                // connection is refused.
                Assert.False((bool)client.Call("connect", output, controllerIn.Guid()));
                Assert.True((bool)client.Call("connect", output, serverIn.Guid()));
                // An empty target guid disconnects and still answers true.
                Assert.True((bool)client.Call("connect", output, ""));
                Assert.Null(IOConnection.AllConnections[output].ConnectedTo);
            }
        }

        [Fact]
        public void MonitorSendsPreviewsAndRecordToggles()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = client.Call("addDeviceToRack", Sample);
                string input = device.Connection("In").Guid();
                // Each toggle flips monitoring on the input.
                client.Call("toggleMonitor", input);
                Assert.True(IOConnection.AllConnections[input].isMonitoring);

                // A plain red picture, so the preview can be checked by one pixel.
                using (var picture = new Bitmap(64, 48))
                {
                    using (var g = Graphics.FromImage(picture))
                    {
                        g.Clear(Color.Red);
                    }
                    IOConnection.AllConnections[input].FrameArrived(new VideoFrame(picture));
                }
                // The payload is the device guid, then the preview as a base64 JPEG.
                var preview = client.WaitFor("MonitorPreview", p => (string)p[0] == device.Guid());
                using (var jpeg = new Bitmap(new MemoryStream(Convert.FromBase64String((string)preview[1]))))
                {
                    var pixel = jpeg.GetPixel(10, 10);
                    // JPEG is lossy, so the test asks only for a clearly red pixel, not an exact
                    // match.
                    Assert.True(pixel.R > 200 && pixel.G < 60 && pixel.B < 60, pixel.ToString());
                }
                client.Call("toggleMonitor", input);
                Assert.False(IOConnection.AllConnections[input].isMonitoring);

                client.Call("toggleRecord", input);
                Assert.True(IOConnection.AllConnections[input].RecordEnabled);
                client.Call("toggleRecord", input);
                Assert.False(IOConnection.AllConnections[input].RecordEnabled);
            }
        }

        [Theory]
        [InlineData("None")]
        [InlineData("Linear")]
        [InlineData("EaseIn")]
        [InlineData("EaseOut")]
        [InlineData("EaseInOut")]
        public void PresetsLoadWithTheAnimationStyle(string style)
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = client.Call("addDeviceToRack", Sample);
                // 0.4 seconds, so an animated load is checked below to take over 0.3 seconds.
                Device(device).AnimationTime = 0.4;
                client.Call("createPreset", device.Guid());
                client.Call("setOption", device.Guid(), "Level", "10");
                // The device is new, so the preset just created is its only one.
                string preset = client.Call("getRackDevices").Single(d => d.Guid() == device.Guid())["Presets"][0].Guid();
                // Saving overwrites the preset with the current Level of 10.
                client.Call("saveAsPreset", device.Guid(), preset);
                Assert.Equal("10", Device(device).GetPreset(preset).values["Level"]);
                // Level goes back to 0 so the load has a path from 0 to 10 to animate.
                client.Call("setOption", device.Guid(), "Level", "0");
                client.Call("setAnimationStyle", device.Guid(), style);

                client.Call("loadPreset", device.Guid(), preset);
                var level = Device(device).Options["Level"];
                bool between = false;
                var started = DateTime.Now;
                Servers.Until(() =>
                {
                    // Polled every 20 milliseconds. With "None" the value jumps straight to 10, so
                    // no value strictly between 0 and 10 is seen.
                    between |= float.Parse(level.Value) > 0 && float.Parse(level.Value) < 10;
                    return level.Value == "10";
                });
                Assert.Equal(style != "None", between);
                // 0.3 rather than 0.4 leaves room for timing slack.
                Assert.True(style == "None" || (DateTime.Now - started).TotalSeconds > 0.3);
            }
        }

        [Fact]
        public void PresetLoadedAgainWhileAnimatingTellsClientsOfEveryOptionAndStops()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = client.Call("addDeviceToRack", Sample);
                // Gain is added straight to the server-side options as a second float option,
                // starting at 10.
                var gain = new IOOption("float", "10", Device(device));
                Device(device).Options.Add("Gain", gain);
                Device(device).AnimationTime = 0.6;
                client.Call("setAnimationStyle", device.Guid(), "Linear");
                client.Call("setOption", device.Guid(), "Level", "10");
                // The preset is taken with Level and Gain both at 10.
                client.Call("createPreset", device.Guid());
                client.Call("setOption", device.Guid(), "Level", "0");
                client.Call("setOption", device.Guid(), "Gain", "0");
                string preset = Device(device).Presets[0].guid.ToString();

                client.Call("loadPreset", device.Guid(), preset);
                // The second load starts 200 milliseconds into the 600 millisecond animation of
                // the first.
                Thread.Sleep(200);
                client.Call("loadPreset", device.Guid(), preset);
                // The second float option reaches clients on its way too, not only the first.
                client.WaitFor("OptionUpdated", p => (string)p[0]["guid"] == gain.guid && (string)p[0]["Value"] != "0" && (string)p[0]["Value"] != "10");
                Servers.Until(() => gain.Value == "10");

                // Neither animation goes on setting values once both are over.
                client.Call("setOption", device.Guid(), "Level", "3");
                // Had either animation kept running, Level would have moved off 3 within this
                // wait.
                Thread.Sleep(100);
                Assert.Equal("3", Device(device).Options["Level"].Value);
            }
        }

        [Fact]
        public void UploadedFileIsHandedToTheOption()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = client.Call("addDeviceToRack", Sample);
                // Uploads name the device by its index in server A's device list, sent as a
                // string.
                string index = Servers.A.Devices.IndexOf(Device(device)).ToString();
                string option = (string)device["Options"]["Picture"]["guid"];

                // The declared size of 11 is the 5 and 6 bytes of the two chunks below.
                client.Call("startFileUpload", index, option, "notes.txt", "11");
                client.Call("continueFileUpload", index, option, "notes.txt", Convert.ToBase64String(new byte[] { 104, 101, 108, 108, 111 }));
                client.Call("continueFileUpload", index, option, "notes.txt", Convert.ToBase64String(new byte[] { 32, 119, 111, 114, 108, 100 }));
                client.Call("finishFileUpload", index, option, "notes.txt");

                Assert.Equal("hello world", ((SampleDevice)Device(device)).FileText);
                // The stored file is named by the option guid, a dash and the uploaded name.
                Assert.EndsWith(option + "-notes.txt", Device(device).Options["Picture"].Value);

                // A name that climbs out of the store folder is refused.
                Assert.NotNull(client.Answer("startFileUpload", index, option, "../../escape.txt", "1")["error"]);
            }
        }
    }
}
