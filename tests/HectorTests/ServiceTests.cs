using BriveTix;
using BriveTix.Comms;
using BriveTix.DummyIO;
using BriveTix.FrameTypes;
using BriveTix.Helpers;
using BriveTix.IO;
using ModulePageBuilder;
using SampleModule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace HectorTests
{
    /// <summary>
    /// What the library offers module authors beside frames, and the command server's
    /// error lines.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void SupervisorHandsOutEachPortOnceAndSettingsAreKept()
        {
            var supervisor = new Supervisor { ServerInfo = new Heartbeat("x", 1, 2) { TCPPorts = { 5, 6 } } };
            // Ports are handed out in list order, each once; -1 means none is left.
            Assert.Equal(new[] { 5, 6, -1 }, new[] { supervisor.GetAvailableTCPPort(), supervisor.GetAvailableTCPPort(), supervisor.GetAvailableTCPPort() });
            Assert.True(supervisor.ReleaseTCPPort(5));
            // A port can be released only once; the released port is then handed out again.
            Assert.False(supervisor.ReleaseTCPPort(5));
            Assert.Equal(5, supervisor.GetAvailableTCPPort());
            // The plugin folder is empty until a function supplies it.
            Assert.Equal("", supervisor.GetPluginFolder());
            supervisor.SetPluginFolderFunc(() => "modules");
            Assert.Equal("modules", supervisor.GetPluginFolder());

            Assert.Null(Settings.GetSetting("never set"));
            Settings.SetSetting("Mode", 1);
            // A later value replaces the earlier one even when its type differs.
            Settings.SetSetting("Mode", "two");
            Assert.Equal("two", Settings.GetSetting("Mode"));
        }

        [Fact]
        public void HeartbeatRoundTrips()
        {
            var beat = new Heartbeat("Studio", 70000, 81) { ServerGuid = Guid.NewGuid(), TCPPorts = { 9001, 9002 } };
            var read = Heartbeat.Deserialize(beat.toSerializedData());
            // listenPort is a ushort, so 70000 comes back as 70000 − 65536 = 4464.
            Assert.Equal(new object[] { beat.ServerGuid, "Studio", (ushort)4464, (ushort)81, beat.ipAddress }, new object[] { read.ServerGuid, read.ServerName, read.listenPort, read.httpPort, read.ipAddress });
            Assert.Equal(new ushort[] { 9001, 9002 }, read.TCPPorts);
            // Compared in UTC within 1 ms, so a change of DateTime kind or sub-millisecond
            // rounding does not fail the test.
            Assert.Equal(beat.TimeSent.ToUniversalTime(), read.TimeSent.ToUniversalTime(), TimeSpan.FromMilliseconds(1));
        }

        [Fact]
        public void DevicesOfferPresetsLogsContentAndPluginData()
        {
            var device = new SampleDevice { DeviceType = "SampleModule.SampleDevice" };
            var first = new IOPreset("Wide", device);
            device.AddPreset(first);
            // A second preset with the same name is accepted; lookup by name returns the first one
            // added.
            device.AddPreset(new IOPreset("Wide"));
            Assert.Same(first, device.GetPreset(first.guid.ToString()));
            // A string that is not a guid gives null, not an exception.
            Assert.Null(device.GetPreset("not a guid"));
            Assert.Same(first, device.GetPresetByName("Wide"));
            Assert.Null(device.GetPresetByName("Close"));

            int updates = 0;
            device.DeviceUpdated = d => updates++;
            device.AddLog("started");
            // AddLog appends CRLF and raises DeviceUpdated twice, which is why two updates are
            // expected.
            Assert.Equal("started\r\n", device.DeviceLog);
            Assert.Equal(2, updates);

            // Content files are read from the module assembly's folder, and <%=deviceGuid%> is
            // replaced by the device guid.
            string content = Path.Combine(Path.GetDirectoryName(typeof(SampleDevice).Assembly.Location), "sample-content.html");
            File.WriteAllText(content, "<div id=\"<%=deviceGuid%>\"></div>");
            Assert.Equal("<div id=\"" + device.guid + "\"></div>", device.GetContentText("sample-content.html"));
            File.Delete(content);
            // A missing content file gives an empty string.
            Assert.Equal("", device.GetContentText("sample-content.html"));

            // A second connection named "In" is keyed as "In (1)" in connections_json.
            device.Connections.Add(new IOConnection(device, ConnectionType.Collector, typeof(AudioFrame)) { Name = "In" });
            var data = device.GetPluginData();
            // package_url is the module name with ".hector" added.
            Assert.Equal(new[] { "SampleDevice", "SampleModule.SampleDevice", "SampleModule.hector" }, new[] { data.name, data.fullname, data.package_url });
            Assert.Equal("float", data.options_json["Level"]["Type"]);
            Assert.Equal("AudioFrame", data.connections_json["In (1)"]["DataType"]);
        }

        [Fact]
        public void DeviceEventsRunInTheServersLoop()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = IODevice.AllDevices[client.Call("addDeviceToRack", "SampleModule.SampleDevice").Guid()];
                int once = 0, looped = 0;
                // AddEvent runs once; AddEventLoop runs on every pass of the server loop.
                device.AddEvent(() => once++);
                device.AddEventLoop(() => looped++);
                // After more than five passes the one-off event must still have run only once.
                Servers.Until(() => looped > 5);
                Assert.Equal(1, once);
            }
        }

        [Fact]
        public void DevicesServeTheirOwnCommandsSideBySide()
        {
            var first = new SampleDevice();
            var second = new SampleDevice { Name = "Second" };
            first.EnableWebService();
            second.EnableWebService();
            // Both devices share port 1001; the path with the guid selects which device answers.
            using (var one = new Client(1001, "/" + first.guid))
            using (var two = new Client(1001, "/" + second.guid))
            {
                Assert.Equal("Sample:a", (string)one.Call("echo", "a"));
                Assert.Equal("Second:b", (string)two.Call("echo", "b"));
            }
        }

        [Fact]
        public void BadCommandsGetAnErrorLineAndTheServerGoesOn()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                Assert.Contains("Unknown command", (string)client.Answer("noSuchCommand")["error"]);
                // An unknown name and a wrong argument count get the same error.
                Assert.Contains("Unknown command", (string)client.Answer("getDeviceNames", "extra")["error"]);
                Assert.NotNull(client.Answer("continueFileUpload", "0", "x", "f.txt", "not base64")["error"]);
                Assert.NotNull(client.Answer("setTransportPosition", "not a number")["error"]);
                // After the bad commands the server must still answer.
                Assert.NotEmpty(client.Call("getDeviceNames"));
            }
        }

        [Fact]
        public void PageBuilderFillsEveryFieldKindAndMarkup()
        {
            // Version 2.0.5 comes from major 2, the default minor 0 and revision 5.
            var data = new SampleDevice { DeviceType = "SampleModule.SampleDevice", VersionMajor = 2, VersionRevision = 5, ShortDescription = "[b]Big[/b] [i]small[/i] <x>" }.GetPluginData();
            var builder = new PageBuilder();
            builder.AddModifier("b", (key, text) => "<b>" + text + "</b>");
            // "*" catches every tag without its own modifier and receives the tag as key, so [i]
            // becomes <ix>.
            builder.AddModifier("*", (key, text) => "<" + key + "x>" + text + "</" + key + "x>");
            string page = builder.BuildWebPage(data, "ModulePageBuilder/Content/PluginData.html");
            Assert.Contains("<title>SampleDevice</title>", page);
            Assert.Contains("version 2.0.5", page);
            Assert.Contains("<p><b>Big</b> <ix>small</ix> &lt;x&gt;</p>", page);
            Assert.Contains("<li>video</li>", page);
            Assert.Contains("<dt>1.0</dt><dd>First &lt;release&gt;</dd>", page);
            Assert.Contains("<td>Out</td><td>Generator</td><td>VideoFrame</td><td>Video out</td>", page);
            Assert.Contains("<p></p>", page);

            data.short_description = "[b]plain[/b]";
            // Without modifiers the tags are stripped and only their text is kept.
            Assert.Contains("<p>plain</p>", new PageBuilder().BuildWebPage(data, "ModulePageBuilder/Content/PluginData.html"));
            // A missing template gives an empty page.
            Assert.Equal("", new PageBuilder().GetPage("ModulePageBuilder/Content/Missing.html"));
        }

        [Fact]
        public void SimpleHashVerifiesOnlyTheRightText()
        {
            // Algorithm names are matched regardless of case, and null is accepted.
            foreach (var algorithm in new[] { "MD5", "sha1", "SHA256", "SHA384", "SHA512", null })
            {
                string hash = SimpleHash.ComputeHash("secret", algorithm, null);
                Assert.True(SimpleHash.VerifyHash("secret", algorithm, hash));
                Assert.False(SimpleHash.VerifyHash("Secret", algorithm, hash));
            }
            // An unknown algorithm name hashes the same as MD5 with the same salt.
            Assert.Equal(SimpleHash.ComputeHash("a", "MD5", new byte[] { 1, 2, 3, 4 }), SimpleHash.ComputeHash("a", "other", new byte[] { 1, 2, 3, 4 }));
            // A value too short to hold a SHA512 hash fails verification instead of throwing.
            Assert.False(SimpleHash.VerifyHash("a", "SHA512", Convert.ToBase64String(new byte[8])));
        }

        [Fact]
        public void ClientsReadDevicesIntoDummyIODevice()
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = client.Call("addDeviceToRack", "SampleModule.SampleDevice").ToObject<DummyIODevice>();
                Assert.Equal("Sample", device.Name);
                Assert.Equal("0", device.Options["Level"].GetValue());
                Assert.Equal(typeof(VideoFrame), device.Connections.Single(c => c.Name == "In").FrameType);

                var server = client.Call("getServerDevices").First(d => (string)d["Name"] == "A").ToObject<DummyIODevice>();
                var scratch = server.Options["Scratch"];
                scratch.Value = "1";
                // Value is an index into Data; an index out of range, including −1, gives an empty
                // string.
                Assert.Equal(scratch.Data[1], scratch.GetValue());
                scratch.Value = "99";
                Assert.Equal("", scratch.GetValue());
                scratch.Value = "-1";
                Assert.Equal("", scratch.GetValue());
            }
        }
    }
}
